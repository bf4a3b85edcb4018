/*
 * Subscribes counting listeners to the weak and strong refresh events of the shared TextService
 * instance. Each listener should count only the Refresh raised before it was removed.
 */
using System;
using Galbemex.UI.WPF.Localization;
using Xunit;

namespace Galbemex.UI.WPF.Tests
{
  public class TextServiceTests
  {
    private class Listener
    {
      public int Count;
      public void OnRefresh(object sender, EventArgs e) { Count++; }
    }

    [Fact]
    public void Refresh_ReachesWeakAndStrongHandlers_UntilRemoved()
    {
      var weak = new Listener();
      var strong = new Listener();
      TextService.Instance.OnRefreshTextsWeak += weak.OnRefresh;
      TextService.Instance.OnRefreshTextsStrong += strong.OnRefresh;

      TextService.Instance.Refresh();
      // After removal, the second Refresh must reach neither listener, keeping both counts at one.
      TextService.Instance.OnRefreshTextsWeak -= weak.OnRefresh;
      TextService.Instance.OnRefreshTextsStrong -= strong.OnRefresh;
      TextService.Instance.Refresh();

      Assert.Equal(1, weak.Count);
      Assert.Equal(1, strong.Count);
    }
  }
}
