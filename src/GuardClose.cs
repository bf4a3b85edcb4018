/*
 * Declares one shared routed command for requesting a close.
 */
using System.Windows.Input;

namespace Galbemex.UI.WPF
{
    public static class GuardClose
    {
        public static RoutedCommand TryCloseCommand = new RoutedCommand();
    }
}
