/*
 * Routed event data carrying the item an action targets, with a cancel flag.
 */
using System.Windows;

namespace Galbemex.UI.WPF
{
    public class ItemActionEventArgs : RoutedEventArgs
    {
        public object Item { get; private set; }

        public ItemActionEventArgs(RoutedEvent routedEvent, object item) : base(routedEvent)
        {
            this.Item = item;
        }

        /// <summary>
        /// Set by a handler to veto the action.
        /// </summary>
        public bool Cancel { get; set; }
    }
}
