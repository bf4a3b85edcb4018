/*
 * Routed event data for a row's state change, carrying the affected item plus the previous and new
 * DataGridRowState values.
 */
using System.Windows;

namespace Galbemex.UI.WPF
{
    public class DataGridRowStateEventArgs : ItemActionEventArgs
    {
        public DataGridRowStateEventArgs(RoutedEvent routedEvent, object item)
            : base(routedEvent, item)
        {
        }

        public DataGridRowState OldValue { get; set; }
        public DataGridRowState NewValue { get; set; }
    }
}
