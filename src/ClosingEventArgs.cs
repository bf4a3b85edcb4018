/*
 * Routed event data for a close attempt that handlers can cancel.
 */
using System.Windows;

namespace Galbemex.UI.WPF
{
    public class ClosingEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }

        public ClosingEventArgs(RoutedEvent routedEvent) : base(routedEvent)
        {
        }
    }
}
