using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Holds one item once for each column of a grid, and follows the changes of the columns.
    /// </summary>
    public class MultipleCopiesCollection : ObservableCollection<object>
    {
        private readonly object _item;

        public MultipleCopiesCollection(object item, int count)
        {
            _item = item;
            for (var i = 0; i < count; i++)
            {
                Add(item);
            }
        }

        public void MirrorCollectionChange(NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    for (var i = 0; i < e.NewItems.Count; i++)
                    {
                        Insert(e.NewStartingIndex + i, _item);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    for (var i = 0; i < e.OldItems.Count; i++)
                    {
                        RemoveAt(e.OldStartingIndex);
                    }
                    break;
                case NotifyCollectionChangedAction.Move:
                    Move(e.OldStartingIndex, e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    Clear();
                    break;
            }
        }
    }
}
