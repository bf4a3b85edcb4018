/*
 * Adds insert, remove and strike row commands to a DataGrid through attached properties and routed
 * events. Setting Enabled on a grid adds three static CommandBindings, and the same instances are
 * shared by every enabled grid. Each handler climbs the visual tree from the command's original
 * source to find the grid and, where it needs one, the row. Insert and remove change the grid's
 * ItemsSource as an IList, after raising a bubbling RowInserting or RowRemoving event whose
 * handlers may cancel. Ctrl+minus either sets one row's state after a cancellable RowStriking
 * event, or acts on the selected items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Galbemex.UI.WPF.Utils;
using Galbemex.UI.WPF.Extensions;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Override standard commands for adding and removing rows in DataGrid.
    /// </summary>
    public class DataGridRowCustomCommands
    {

        #region Enabled attached property

        /// <summary>
        /// Its change callback adds or removes the command bindings; a value set on anything other
        /// than a DataGrid is ignored.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DataGridRowCustomCommands),
            new FrameworkPropertyMetadata(OnEnabledChanged));

        public static bool GetEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnabledProperty);
        }

        public static void SetEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(EnabledProperty, value);
        }
        #endregion

        #region UseShortcutToRemoveRow attached property

        /// <summary>
        /// Read on the grid by StrikeRowCommandExecuted: when true, the strike shortcut removes the
        /// selected items instead of toggling their flag.
        /// </summary>
        public static readonly DependencyProperty UseShortcutToRemoveRowProperty =
            DependencyProperty.RegisterAttached("UseShortcutToRemoveRow", typeof(bool), typeof(DataGridRowCustomCommands));

        public static bool GetUseShortcutToRemoveRow(DependencyObject obj)
        {
            return (bool)obj.GetValue(UseShortcutToRemoveRowProperty);
        }

        public static void SetUseShortcutToRemoveRow(DependencyObject obj, bool value)
        {
            obj.SetValue(UseShortcutToRemoveRowProperty, value);
        }
        #endregion

        #region Routed events

        /// <summary>
        /// All three bubble, so a handler on the grid or on any ancestor receives them. The
        /// Add/Remove*Handler pairs below follow the pattern WPF uses for attached events in XAML.
        /// </summary>
        public static readonly RoutedEvent RowInsertingEvent = EventManager.RegisterRoutedEvent("RowInserting", RoutingStrategy.Bubble, typeof(ItemActionEventHandler), typeof(DataGridRowCustomCommands));
        public static readonly RoutedEvent RowRemovingEvent = EventManager.RegisterRoutedEvent("RowRemoving", RoutingStrategy.Bubble, typeof(ItemActionEventHandler), typeof(DataGridRowCustomCommands));
        public static readonly RoutedEvent RowStrikingEvent = EventManager.RegisterRoutedEvent("RowStriking", RoutingStrategy.Bubble, typeof(DataGridRowStateEventHandler), typeof(DataGridRowCustomCommands));

        public static void AddRowInsertingHandler(DependencyObject d, ItemActionEventHandler handler)
        {
            UIElement uie = d as UIElement;
            uie.AddHandler(DataGridRowCustomCommands.RowInsertingEvent, handler);
        }

        public static void RemoveRowInsertingHandler(DependencyObject d, ItemActionEventHandler handler)
        {
            UIElement uie = d as UIElement;
            uie.RemoveHandler(DataGridRowCustomCommands.RowInsertingEvent, handler);
        }

        public static void AddRowRemovingHandler(DependencyObject d, ItemActionEventHandler handler)
        {
            UIElement uie = d as UIElement;
            uie.AddHandler(DataGridRowCustomCommands.RowRemovingEvent, handler);
        }

        public static void RemoveRowRemovingHandler(DependencyObject d, ItemActionEventHandler handler)
        {
            UIElement uie = d as UIElement;
            uie.RemoveHandler(DataGridRowCustomCommands.RowRemovingEvent, handler);
        }

        public static void AddRowStrikingHandler(DependencyObject d, DataGridRowStateEventHandler handler)
        {
            UIElement uie = d as UIElement;
            uie.AddHandler(DataGridRowCustomCommands.RowStrikingEvent, handler);
        }

        public static void RemoveRowStrikingHandler(DependencyObject d, DataGridRowStateEventHandler handler)
        {
            UIElement uie = d as UIElement;
            uie.RemoveHandler(DataGridRowCustomCommands.RowStrikingEvent, handler);
        }
        #endregion

        #region Routed commands

        public static readonly RoutedCommand InsertRowCommand = new RoutedCommand("InsertRow", typeof(DataGridRowCustomCommands));
        /// <summary>
        /// These binding objects are static, so one instance sits in the CommandBindings of every
        /// enabled grid, and Remove takes out that same instance.
        /// </summary>
        public static CommandBinding InsertRowCommandBinding = new CommandBinding(InsertRowCommand, InsertRowCommandExecuted, CanExecuteInsertRow);

        public static readonly RoutedCommand RemoveRowCommand = new RoutedCommand("RemoveRow", typeof(DataGridRowCustomCommands));
        public static CommandBinding RemoveRowCommandBinding = new CommandBinding(RemoveRowCommand, RemoveRowCommandExecuted, CanExecuteRemoveRow);

        /// <summary>
        /// Ctrl with either the numeric-keypad minus or the main-keyboard minus triggers the
        /// command; both gestures show the same text.
        /// </summary>
        public static readonly RoutedCommand StrikeRowCommand = new RoutedCommand("StrikeRow", typeof(DataGridRowCustomCommands),
            new InputGestureCollection()
            {
                    new KeyGesture(Key.Subtract, ModifierKeys.Control, "Ctrl+-"),
                    new KeyGesture(Key.OemMinus, ModifierKeys.Control, "Ctrl+-")
            });

        public static CommandBinding StrikeRowCommandBinding = new CommandBinding(StrikeRowCommand, StrikeRowCommandExecuted, CanExecuteStrikeRow);

        #endregion

        #region Attached properties for enabling and disabling custom commands

        public static readonly DependencyProperty AddRowCommandEnabledProperty =
            DependencyProperty.RegisterAttached("AddRowCommandEnabled", typeof(bool), typeof(DataGridRowCustomCommands), new UIPropertyMetadata(true));

        public static bool GetAddRowCommandEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(AddRowCommandEnabledProperty);
        }

        public static void SetAddRowCommandEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(AddRowCommandEnabledProperty, value);
        }


        public static readonly DependencyProperty RemoveRowCommandEnabledProperty =
            DependencyProperty.RegisterAttached("RemoveRowCommandEnabled", typeof(bool), typeof(DataGridRowCustomCommands), new UIPropertyMetadata(true));

        public static bool GetRemoveRowCommandEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(RemoveRowCommandEnabledProperty);
        }

        public static void SetRemoveRowCommandEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(RemoveRowCommandEnabledProperty, value);
        }

        public static readonly DependencyProperty StrikeRowCommandEnabledProperty =
            DependencyProperty.RegisterAttached("StrikeRowCommandEnabled", typeof(bool), typeof(DataGridRowCustomCommands), new UIPropertyMetadata(true));

        public static bool GetStrikeRowCommandEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(StrikeRowCommandEnabledProperty);
        }

        public static void SetStrikeRowCommandEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(StrikeRowCommandEnabledProperty, value);
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Called only when the value actually changes. Once the bindings are on the grid, commands
        /// raised from its cells reach the handlers below.
        /// </summary>
        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool enabled = (bool)e.NewValue;
            var grid = d as DataGrid;
            if (grid == null)
            {
                return;
            }

            if (enabled)
            {
                grid.CommandBindings.Add(InsertRowCommandBinding);
                grid.CommandBindings.Add(RemoveRowCommandBinding);
                grid.CommandBindings.Add(StrikeRowCommandBinding);
            }
            else
            {
                grid.CommandBindings.Remove(InsertRowCommandBinding);
                grid.CommandBindings.Remove(RemoveRowCommandBinding);
                grid.CommandBindings.Remove(StrikeRowCommandBinding);
            }
        }

        private static void CanExecuteInsertRow(object sender, CanExecuteRoutedEventArgs e)
        {
            DataGrid grid = TreeHelper.FindVisualParent<DataGrid>(e.OriginalSource as UIElement, true);
            // Insertion is allowed only in a grid that is not read-only and has an ItemsSource.
            e.CanExecute = !grid.IsReadOnly && grid.ItemsSource != null;
        }

        private static void InsertRowCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            DataGrid grid = TreeHelper.FindVisualParent<DataGrid>(e.OriginalSource as UIElement, true);
            ICollectionView view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
            IList sourceList = grid.ItemsSource as IList;
            // Nothing happens unless the default view is an IEditableCollectionView; the insert
            // itself also needs the source to be an IList.
            if (view is IEditableCollectionView)
            {
                DataGridRow row = TreeHelper.FindVisualParent<DataGridRow>(e.OriginalSource as UIElement, true);

                // Index of the row the command came from; the new item goes just below it.
                int rowIndex = row.GetIndex();
                var newItem = view.CreateNewItem();
                // If no item could be created, no event is raised and nothing is inserted.
                if (newItem == null) { return; }

                ItemActionEventArgs args = new ItemActionEventArgs(RowInsertingEvent, newItem);

                // Handlers receive the new item before it is added and can stop the insert by
                // setting Cancel.
                grid.RaiseEvent(args);

                if (!args.Cancel && sourceList != null)
                {
                    // Ends any pending cell edit before the list changes under the grid.
                    grid.CommitEdit();
                    // Clear sorting in order to be able to put the new row into its correct place
                    if (view.SortDescriptions.Count > 0)
                    {
                        view.SortDescriptions.Clear();
                    }
                    // Example: from row 2 of 5 the item goes to index 3; from the last row, index
                    // 4, it goes to index 5, the end of the list.
                    if (rowIndex < sourceList.Count)
                    {
                        sourceList.Insert(rowIndex + 1, newItem);
                    }
                    else
                    {
                        sourceList.Add(newItem);
                    }

                    // Deferred to Background priority so the grid has created the new row before
                    // it is scrolled to and made current in the first displayed column.
                    grid.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            var map = DataGridExtensions.GetDisplayIndexMap(grid);
                            var column = grid.GetColumnFromDisplayIndex(map, 0);
                            grid.ScrollIntoView(newItem, column);
                            grid.CurrentCell = new DataGridCellInfo(newItem, column);
                        }));
                }
            }
        }

        private static void CanExecuteRemoveRow(object sender, CanExecuteRoutedEventArgs e)
        {
            DataGrid grid = TreeHelper.FindVisualParent<DataGrid>(e.OriginalSource as UIElement, true);
            // Removal is allowed only while the grid holds more than one item, so this command
            // can't remove the last one.
            e.CanExecute = grid.Items.Count > 1;
        }

        private static void RemoveRowCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            DataGrid grid = TreeHelper.FindVisualParent<DataGrid>(e.OriginalSource as UIElement, true);
            DataGridRow row = TreeHelper.FindVisualParent<DataGridRow>(e.OriginalSource as UIElement, true);
            // The row's DataContext is the bound item, and that item is what gets removed from the
            // source list.
            object currentItem = row.DataContext;
            RemoveItem(currentItem, grid);
        }


        private static void FocusFirstCellLastRow(DataGrid dataGrid)
        {
            if (dataGrid.Items.Count > 0)
            {
                object obj = dataGrid.Items[dataGrid.Items.Count - 1];
                var map = DataGridExtensions.GetDisplayIndexMap(dataGrid);
                var column = dataGrid.GetColumnFromDisplayIndex(map, 0);
                dataGrid.CurrentCell = new DataGridCellInfo(obj, column);
            }
        }

        private static void RemoveItem(object currentItem, DataGrid dataGrid)
        {
            // Raised on the grid so handlers can cancel; a source that isn't an IList is left
            // unchanged.
            ItemActionEventArgs args = new ItemActionEventArgs(RowRemovingEvent, currentItem);
            dataGrid.RaiseEvent(args);
            if (!args.Cancel)
            {
                IList sourceList = dataGrid.ItemsSource as IList;
                if (sourceList != null)
                {
                    sourceList.Remove(currentItem);
                }
            }
        }

        private static void CanExecuteStrikeRow(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled; the handler decides whether anything happens.
            e.CanExecute = true;
        }

        private static void StrikeRowCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            DataGrid dataGrid = TreeHelper.FindVisualParent<DataGrid>(e.OriginalSource as UIElement, true);
            DataGridRow dataGridRow = TreeHelper.FindVisualParent<DataGridRow>(e.OriginalSource as UIElement, true);

            // Row-state path: it needs both a row around the source and a DataGridRowState command
            // parameter.
            if (dataGridRow != null && e.Parameter is DataGridRowState)
            {
                DataGridRowState rowState = (DataGridRowState)e.Parameter;

                object rowItem = dataGridRow.DataContext;

                DataGridRowState originalRowState = dataGridRow.GetRowState();

                // Handlers see the old and new states and may cancel, in which case the row keeps
                // its current state.
                var args = new DataGridRowStateEventArgs(RowStrikingEvent, rowItem);
                args.OldValue = originalRowState;
                args.NewValue = rowState;

                dataGrid.RaiseEvent(args);

                if (args.Cancel)
                {
                    return;
                }

                dataGridRow.SetRowState(rowState);
            }
            else
            {
                // Otherwise the command acts on the selected items and does nothing when none are
                // selected.
                if (dataGrid.SelectedItems.Count > 0)
                {
                    if (GetUseShortcutToRemoveRow(dataGrid))
                    {
                        // Iterates over a copy, because removing items changes SelectedItems
                        // during the loop.
                        foreach (var item in dataGrid.SelectedItems.Cast<object>().ToList())
                        {
                            RemoveItem(item, dataGrid);
                        }
                    }
                    else
                    {
                        // Strike the row
                        var itemType = dataGrid.SelectedItems[0].GetType();

                        // The property name comes from the grid and is looked up on the first
                        // selected item's type, then used for every selected item; if that type
                        // lacks the property, nothing is toggled.
                        var propName = dataGrid.GetIsStrikedProperty();
                        PropertyInfo propInfo = itemType.GetProperty(propName);
                        if (propInfo != null)
                        {
                            foreach (var item in dataGrid.SelectedItems.Cast<object>().ToList())
                            {
                                // Each item's flag is inverted on its own, so with one struck and
                                // one unstruck item selected, the two swap states.
                                var v = (bool)propInfo.GetValue(item);
                                propInfo.SetValue(item, !v);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
