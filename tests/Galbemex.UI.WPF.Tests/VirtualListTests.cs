/*
 * Tests VirtualList paging over a filtered, descending query by supplying its counting and loading
 * callbacks and then filling pages by hand.
 */
using System.Collections.Generic;
using System.Linq;
using Galbemex.UI.Data;
using Galbemex.UI.Utils;
using Xunit;

namespace Galbemex.UI.Data
{
  // VirtualList only holds its provider; the library's IDataProvider takes WPF group types, so the
  // tests declare it empty.
  public interface IDataProvider
  {
  }
}

namespace Galbemex.UI.WPF.Tests
{
  public class VirtualListTests
  {
    private class Provider : IDataProvider
    {
    }

    [Fact]
    public void VirtualListServesPagesOfAFilteredSortedQuery()
    {
      // The query yields the 300 even numbers from 598 down to 0, so index i holds 598 - 2i: index
      // 5 is 588 and index 299 is 0.
      IQueryable query = Enumerable.Range(0, 600).AsQueryable().Where(i => i % 2 == 0).OrderByDescending(i => i);
      var loads = new List<(int Start, int Count)>();
      var list = new VirtualList(new Provider())
      {
        CountFunc = query.Count,
        LoadItems = (start, count) => loads.Add((start, count)),
        ItemRequested = index => { }
      };

      // By now exactly one load has been requested: the first 128-item page.
      Assert.Equal(300, list.Count);
      Assert.Equal((0, 128), loads.Single());
      // An index that is not loaded yet reads as an EmptyDataItem placeholder and marks the list
      // as needing a refresh.
      Assert.IsType<EmptyDataItem>(list[5]);
      Assert.True(list.NeedsRefresh);

      list.FillItems(0, query.Slice(0, 128).Cast<object>().ToArray());
      Assert.Equal(588, list[5]);

      // Index 299 falls in the page that starts at 256 (299 / 128 = 2), which is cut to the 44
      // items left of 300.
      Assert.IsType<EmptyDataItem>(list[299]);
      Assert.Equal((256, 44), loads.Last());
      list.FillItems(256, query.Slice(256, 44).Cast<object>().ToArray());
      Assert.Equal(0, list[299]);
      // IndexOf finds the filled value 588 back at index 5.
      Assert.Equal(5, list.IndexOf(list[5]));
    }
  }
}
