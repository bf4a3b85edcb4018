/*
 * Provides per-row Add and Delete routed commands for an items control whose ItemsSource is an
 * IList, and steers keyboard focus inside the owning DataGrid. Class-level command bindings route
 * both commands to virtual handlers that subclasses can override. The row acted on is the
 * DataContext of the element that raised the command. The owning grid is looked up on the first
 * read of OwnerGrid, and that read also subscribes to the grid's new-item, row-loading and focus
 * events, so those handlers only run after something has read OwnerGrid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class RowCommandsPanel : ItemsControl
    {
        public static readonly RoutedCommand DeleteRowCommand = new RoutedCommand("DeleteRow", typeof (RowCommandsPanel));
        public static readonly RoutedCommand AddRowCommand = new RoutedCommand("AddRow", typeof (RowCommandsPanel));
        private DataGrid _ownerGrid;
        private object _item;

        /// <summary>
        /// Registering the bindings once per class lets every instance handle both commands without
        /// its own CommandBindings.
        /// </summary>
        static RowCommandsPanel()
        {
            var t = typeof (RowCommandsPanel);

            CommandManager.RegisterClassCommandBinding(
                t,
                new CommandBinding(DeleteRowCommand, OnExecutedDeleteRow, OnCanExecuteDeleteRow));

            CommandManager.RegisterClassCommandBinding(
                t,
                new CommandBinding(AddRowCommand, OnExecutedAddRow, OnCanExecuteAddRow));
        }

        private static void OnCanExecuteAddRow(object sender, CanExecuteRoutedEventArgs e)
        {
            ((RowCommandsPanel) sender).OnCanExecuteAddRow(e);
        }

        private static void OnExecutedAddRow(object sender, ExecutedRoutedEventArgs e)
        {
            ((RowCommandsPanel) sender).OnExecutedAddRow(e);
        }

        protected virtual void OnCanExecuteAddRow(CanExecuteRoutedEventArgs e)
        {
            // Add is allowed only while the grid is editable. Reading OwnerGrid here can be what
            // first hooks the grid's events.
            e.CanExecute = !OwnerGrid.IsReadOnly;
            e.Handled = true;
        }

        protected virtual void OnExecutedAddRow(ExecutedRoutedEventArgs e)
        {
            // AddNew on the default view appends a new item to the source list. The item is then
            // moved to just below the row whose button raised the command. For example, with rows
            // [a, b, c] and the command raised from b (index 1), the new item is inserted at index
            // 2, giving [a, b, new, c]. If the view is not an IEditableCollectionView, nothing is
            // added.
            var collectionView = CollectionViewSource.GetDefaultView(ItemsSource);
            var collection = ItemsSource as IList;
            var editable = collectionView as IEditableCollectionView;

            var fe = e.OriginalSource as FrameworkElement;
            var item = fe.DataContext;
            var index = collection.IndexOf(item);

            if (editable != null)
            {
                var itemAdded = editable.AddNew();
                // Requires ItemsSource to be an IList that contains the row the command came from.
                collection.Remove(itemAdded);
                collection.Insert(index + 1, itemAdded);
            }
        }

        private static void OnCanExecuteDeleteRow(object sender, CanExecuteRoutedEventArgs e)
        {
            ((RowCommandsPanel) sender).OnCanExecuteDeleteRow(e);
        }

        private static void OnExecutedDeleteRow(object sender, ExecutedRoutedEventArgs e)
        {
            ((RowCommandsPanel) sender).OnExecutedDeleteRow(e);
        }

        protected virtual void OnCanExecuteDeleteRow(CanExecuteRoutedEventArgs e)
        {
            // Delete is offered only while more than one item remains.
            e.CanExecute = Items.Count > 1;
        }

        protected virtual void OnExecutedDeleteRow(ExecutedRoutedEventArgs e)
        {
            var fe = e.OriginalSource as FrameworkElement;
            // Removes the item by reference from the source list, without going through the
            // collection view.
            var item = fe.DataContext;
            (ItemsSource as IList).Remove(item);
        }

        public DataGrid OwnerGrid
        {
            get
            {
                if (_ownerGrid == null)
                {
                    _ownerGrid = TreeHelper.FindVisualParent<DataGrid>(this, true);
                    _ownerGrid.InitializingNewItem += _ownerGrid_InitializingNewItem;
                    _ownerGrid.LoadingRow += _ownerGrid_LoadingRow;
                    _ownerGrid.PreviewLostKeyboardFocus += _ownerGrid_PreviewLostKeyboardFocus;
                    _ownerGrid.GotKeyboardFocus += _ownerGrid_GotKeyboardFocus;
                }

                return _ownerGrid;
            }
        }

        private void _ownerGrid_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // A newly focused cell is put into edit mode. Dispatcher.Invoke then waits until the
            // queued call runs at SystemIdle priority, after higher-priority work, and that call
            // moves focus onward from the cell.
            if (e.NewFocus is DataGridCell)
            {
                ((DataGridCell) e.NewFocus).IsEditing = true;
                Dispatcher.Invoke(new DispatcherOperationCallback(FocusCellEditingElement), DispatcherPriority.SystemIdle, e.NewFocus as DataGridCell);
            }
        }

        private object FocusCellEditingElement(object arg)
        {
            (arg as DataGridCell).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            return null;
        }

        private void _ownerGrid_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus is DataGridCell)
            {
                var newDataGridCell = e.NewFocus as DataGridCell;
                bool oldFocusCellIsFromGrid = TreeHelper.FindVisualParent<DataGridCell>(e.OldFocus as UIElement, true) !=
                                              null;
                // When focus jumps to a cell of a different item than the grid's current cell, and
                // the old focus was inside a grid cell, the move is cancelled. Focus then moves on
                // from the container this panel generated for the current item.
                if (newDataGridCell.DataContext != _ownerGrid.CurrentCell.Item && oldFocusCellIsFromGrid)
                {
                    ((FrameworkElement) ItemContainerGenerator.ContainerFromItem(_ownerGrid.CurrentCell.Item)).
                        MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                }
            }
        }

        private void _ownerGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // This handler and the new-item handler both write _item, so it holds whichever ran
            // last: a row container or a new data item.
            _item = e.Row;
        }

        private void _ownerGrid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            _item = e.NewItem;
            _ownerGrid.SelectedItem = _item;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);

            var oldElement = e.OldFocus as FrameworkElement;
            var newElement = e.NewFocus as FrameworkElement;
            var oldRow = oldElement?.DataContext;
            var row = newElement?.DataContext;

            // When focus leaves the panel for an element bound to a different item, focus goes to
            // the cell that GetCell returns for that item at index 0, if there is one.
            if (newElement != null && oldRow != row)
            {
                var dataGridCell = OwnerGrid.GetCell(row, 0);

                if (dataGridCell != null)
                    dataGridCell.Focus();
            }
        }
    }
}
