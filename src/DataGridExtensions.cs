/*
 * Static extension methods and attached properties that add lookup, filter, layout, row numbering,
 * column sizing, grouping and distinct-value support to a WPF DataGrid. Per-grid state lives in
 * attached properties. GetFilterCriteria and GetDataGridFilter create the filter criteria
 * dictionary and the integrated filter on first access, and every later caller then shares them;
 * setting Settings creates a settings manager the same way. Filters and layouts are saved and
 * restored by matching column names through FindColumn. Row numbers come from LoadingRow and
 * UnloadingRow handlers that OnRowIndexTypeChanged attaches. Column widening is queued on the
 * dispatcher so it runs after layout, and distinct filter values are computed from the integrated
 * filter's data source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Galbemex.UI.WPF.Extensions;
using Galbemex.UI.WPF.Scripting;
using Galbemex.UI.WPF.Utils;
using Galbemex.UI.Data;
using System.ComponentModel;
using System.Text;

namespace Galbemex.UI.WPF
{
    public static class DataGridExtensions
    {
        /// <summary>
        /// Finds a cell by getting the row through GetRow and then asking that row's
        /// DataGridCellsPresenter for the container at column. Returns null when the row or its
        /// presenter can't be found. column serves both as the container index in the presenter and
        /// as the index into Columns, and it isn't range-checked here, so it must be a valid index.
        /// </summary>
        public static DataGridCell GetCell(this DataGrid dataGrid, int row, int column)
        {
            DataGridRow itemRow = dataGrid.GetRow(row);
            if (itemRow != null)
            {
                // A row can exist before its cells presenter is found in its visual tree; in that
                // case the method returns null instead of retrying.
                DataGridCellsPresenter cellsPresenter = TreeHelper.GetVisualChild<DataGridCellsPresenter>(itemRow);
                if (cellsPresenter == null)
                {
                    return null;
                }

                DataGridCell dataGridCell = (DataGridCell)cellsPresenter.ItemContainerGenerator.ContainerFromIndex(column);

                // A null container means the cell hasn't been generated, which can happen when it
                // lies outside the horizontally virtualized area. Scrolling both row and column
                // into view lets it be generated before the second lookup, and null is returned if
                // it still isn't there.
                if (dataGridCell == null)
                {
                    dataGrid.ScrollIntoView(itemRow, dataGrid.Columns[column]);

                    dataGridCell = (DataGridCell)cellsPresenter.ItemContainerGenerator.ContainerFromIndex(column);
                }

                return dataGridCell;
            }

            return null;
        }

        /// <summary>
        /// Looks up the row container for the item at index. With row virtualization, rows outside
        /// the view have no container, so the item is scrolled into view and the lookup repeated.
        /// Items[index] throws for an index outside Items, so index must be in range. The result
        /// can still be null when the row isn't generated after scrolling.
        /// </summary>
        public static DataGridRow GetRow(this DataGrid dataGrid, int index)
        {
            DataGridRow row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                dataGrid.ScrollIntoView(dataGrid.Items[index]);

                row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromIndex(index);
            }

            return row;
        }

        /// <summary>
        /// Item-based counterpart of the index overload: the row comes from GetRow(object), and a
        /// column at or beyond Columns.Count yields null instead of failing.
        /// </summary>
        public static DataGridCell GetCell(this DataGrid dataGrid, object item, int column)
        {
            DataGridRow itemRow = dataGrid.GetRow(item);

            if (itemRow != null
                && column < dataGrid.Columns.Count)
            {
                DataGridCellsPresenter cellsPresenter = TreeHelper.GetVisualChild<DataGridCellsPresenter>(itemRow);
                if (cellsPresenter == null)
                {
                    return null;
                }

                DataGridCell dataGridCell = (DataGridCell)cellsPresenter.ItemContainerGenerator.ContainerFromIndex(column);

                if (dataGridCell == null)
                {
                    dataGrid.ScrollIntoView(itemRow, dataGrid.Columns[column]);

                    dataGridCell = (DataGridCell)cellsPresenter.ItemContainerGenerator.ContainerFromIndex(column);
                }

                return dataGridCell;
            }

            return null;
        }

        /// <summary>
        /// Uses the same scroll-and-retry lookup as the index overload, keyed by the data item
        /// itself instead of its position.
        /// </summary>
        public static DataGridRow GetRow(this DataGrid dataGrid, object item)
        {
            DataGridRow row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromItem(item);
            if (row == null)
            {
                dataGrid.ScrollIntoView(item);

                row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromItem(item);
            }

            return row;
        }

        /// <summary>
        /// Reads DataGrid's non-public DisplayIndexMap property through reflection; the result is
        /// null when the value isn't a List&lt;int&gt;. As GetColumnFromDisplayIndex uses it, each
        /// position in the map is a display index and each value is an index into Columns.
        /// </summary>
        public static List<int> GetDisplayIndexMap(this DataGrid dataGrid)
        {
            var part = typeof(DataGrid).GetProperty(
              "DisplayIndexMap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return part.GetValue(dataGrid, null) as List<int>;
        }

        /// <summary>
        /// Starting at displayIndex, walks the display order backward or forward and returns the
        /// first column that is visible and not read-only, or null when none is left. Each display
        /// position is turned into a Columns index through displayIndexMap. The start itself is
        /// tested, so it must be a valid position in the map. Example: map [2, 0, 1], displayIndex
        /// 1, forward: Columns[0] is checked first; if it is read-only, displayIndex 2 gives
        /// Columns[1].
        /// </summary>
        public static DataGridColumn GetColumnFromDisplayIndex(this DataGrid dataGrid, List<int> displayIndexMap, int displayIndex, bool searchBackward = false)
        {
            DataGridColumn column = null;
            int columnCount = dataGrid.Columns.Count;

            if (searchBackward)
            {
                // The backward search ends after testing display index 0.
                for (; displayIndex > -1; displayIndex--)
                {
                    var index = displayIndexMap[displayIndex];
                    var c = dataGrid.Columns[index];

                    if (c.Visibility == Visibility.Visible && !c.IsReadOnly)
                    {
                        column = c;
                        break;
                    }
                }
            }
            else
            {
                // The forward search ends after the last display position, Columns.Count - 1.
                while (displayIndex < columnCount)
                {
                    var index = displayIndexMap[displayIndex];
                    var c = dataGrid.Columns[index];

                    if (c.Visibility == Visibility.Visible && !c.IsReadOnly)
                    {
                        column = c;
                        break;
                    }

                    displayIndex += 1;
                }
            }

            return column;
        }

        /// <summary>
        /// Collects the grid's filter criteria as ColumnFilter entries holding each criterion's
        /// Save() result. A criterion whose key matches no column through FindColumn, or whose
        /// column isn't visible, is left out, so filters on hidden columns aren't saved. The order
        /// follows the dictionary's enumeration.
        /// </summary>
        public static List<ColumnFilter> GetCurrentColumnFilters(this DataGrid dataGrid)
        {
            Dictionary<string, IFilterCriterion> filterCriteria = GetFilterCriteria(dataGrid);
            List<ColumnFilter> columnFilters = new List<ColumnFilter>();
            foreach (KeyValuePair<string, IFilterCriterion> kvp in filterCriteria)
            {
                string columnName = kvp.Key;
                IFilterCriterion filterCriterion = kvp.Value;
                DataGridColumn column = FindColumn(dataGrid, columnName);
                if (column != null && column.Visibility == Visibility.Visible)
                {
                    columnFilters.Add(new ColumnFilter { ColumnName = columnName, Filter = filterCriterion.Save() });
                }
            }

            return columnFilters;
        }

        /// <summary>
        /// Replaces the grid's filters with the given set. The ClearAllFiltersCommand attached to
        /// the grid, if there is one, runs first so earlier criteria are reset. Each saved filter
        /// is then loaded into the criterion already registered under its column name, or into a
        /// new PendingFilterCriterion stored under that name. If the list names a column twice, the
        /// later entry is loaded last into the same criterion.
        /// </summary>
        public static void LoadFilters(this DataGrid dataGrid, List<ColumnFilter> columnFilters)
        {
            Dictionary<string, IFilterCriterion> filterCriteria = GetFilterCriteria(dataGrid);
            var integratedFilter = GetClearAllFiltersCommand(dataGrid);
            if (integratedFilter != null)
            {
                integratedFilter.Execute(null);
            }

            foreach (ColumnFilter columnFilter in columnFilters)
            {
                string columnName = columnFilter.ColumnName;
                IFilterCriterion filterCriterion = null;

                // Lookup is by exact key. A dictionary created by GetFilterCriteria uses the
                // default case-sensitive string comparer, unlike FindColumn's case-insensitive
                // match.
                if (!filterCriteria.TryGetValue(columnName, out filterCriterion))
                {
                    // Keeps the loaded filter in the shared dictionary even when nothing has
                    // registered a criterion for this column yet.
                    filterCriterion = new PendingFilterCriterion();
                    filterCriteria[columnName] = filterCriterion;
                }

                filterCriterion.Load(columnFilter.Filter);
            }
        }

        /// <summary>
        /// Loads one filter without clearing the others first, using the same get-or-create rule as
        /// LoadFilters.
        /// </summary>
        public static void LoadFilter(this DataGrid dataGrid, string columnName, string filter)
        {
            Dictionary<string, IFilterCriterion> filterCriteria = GetFilterCriteria(dataGrid);
            IFilterCriterion filterCriterion = null;

            if (!filterCriteria.TryGetValue(columnName, out filterCriterion))
            {
                filterCriterion = new PendingFilterCriterion();
                filterCriteria[columnName] = filterCriterion;
            }

            filterCriterion.Load(filter);
        }

        /// <summary>
        /// Snapshots every column, hidden ones included, into a ColumnLayout through
        /// PersistFromColumn, in Columns order.
        /// </summary>
        public static List<ColumnLayout> GetCurrentColumnLayout(this DataGrid dataGrid)
        {
            List<ColumnLayout> columnLayouts = new List<ColumnLayout>();
            foreach (DataGridColumn column in dataGrid.Columns)
            {
                ColumnLayout layout = new ColumnLayout();
                layout.PersistFromColumn(column);
                columnLayouts.Add(layout);
            }

            return columnLayouts;
        }

        /// <summary>
        /// Applies saved layouts to the columns they match by name and skips entries that match no
        /// column. Entries are applied in ascending DisplayIndex order: in WPF, moving a column to
        /// an index shifts only columns at or after that position, so columns placed earlier stay
        /// put. A DisplayIndex at or past the column count is clamped to the last index, which
        /// changes the passed ColumnLayout object itself. Example: with 4 columns, a saved
        /// DisplayIndex of 6 becomes 3.
        /// </summary>
        public static void LoadColumnLayout(this DataGrid dataGrid, IEnumerable<ColumnLayout> columnLayouts)
        {
            int columnsCount = dataGrid.Columns.Count;
            columnLayouts = columnLayouts.OrderBy(c => c.DisplayIndex);

            foreach (ColumnLayout columnLayout in columnLayouts)
            {
                DataGridColumn column = FindColumn(dataGrid, columnLayout.ColumnName);
                if (column != null)
                {
                    if (columnLayout.DisplayIndex >= columnsCount)
                    {
                        columnLayout.DisplayIndex = columnsCount - 1;
                    }
                    columnLayout.ApplyTo(column);
                }
            }
        }

        /// <summary>
        /// Returns the first column whose ColumnName() equals columnName under an ordinal,
        /// case-insensitive comparison. A null or empty name, or no match, returns null. Filter
        /// saving and layout loading both use it, so they identify columns the same way.
        /// </summary>
        public static DataGridColumn FindColumn(this DataGrid dataGrid, string columnName)
        {
            if (!string.IsNullOrEmpty(columnName))
            {
                foreach (DataGridColumn c in dataGrid.Columns)
                {
                    if (string.Compare(c.ColumnName(), columnName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Settings drives a DataGridSettingsManager, which is kept in the SettingsManager attached
        /// property.
        /// </summary>
        public static readonly DependencyProperty SettingsProperty = DependencyProperty.RegisterAttached("Settings", typeof(DataGridSettings), typeof(DataGridExtensions), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnSettingsChanged)));
        public static readonly DependencyProperty SettingsManagerProperty = DependencyProperty.RegisterAttached("SettingsManager", typeof(DataGridSettingsManager), typeof(DataGridExtensions), new FrameworkPropertyMetadata(null));

        public static DataGridSettings GetSettings(DependencyObject obj)
        {
            return (DataGridSettings)obj.GetValue(SettingsProperty);
        }

        public static void SetSettings(DependencyObject obj, DataGridSettings value)
        {
            obj.SetValue(SettingsProperty, value);
        }

        /// <summary>
        /// Creates the manager the first time non-null settings are set on a DataGrid and stores it
        /// on the grid so later changes reuse it. It then passes the new settings to the manager.
        /// Targets that aren't DataGrids are ignored.
        /// </summary>
        private static void OnSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGridSettings newSettings = (DataGridSettings)e.NewValue;

            DataGrid dataGrid = d as DataGrid;
            if (dataGrid == null)
            {
                return;
            }

            DataGridSettingsManager manager = GetSettingsManager(d);
            if (newSettings != null && manager == null)
            {
                manager = new DataGridSettingsManager(dataGrid);
                SetSettingsManager(d, manager);
            }
            manager.SetCurrentSettings(newSettings);
        }

        public static DataGridSettingsManager GetSettingsManager(DependencyObject obj)
        {
            return (DataGridSettingsManager)obj.GetValue(SettingsManagerProperty);
        }

        public static void SetSettingsManager(DependencyObject obj, DataGridSettingsManager value)
        {
            obj.SetValue(SettingsManagerProperty, value);
        }

        // Saved filters
        /////////////////

        public static readonly DependencyProperty SavedFiltersProperty = DependencyProperty.RegisterAttached("SavedFilters", typeof(ObservableCollection<DataGridFilter>), typeof(DataGridExtensions));

        public static ObservableCollection<DataGridFilter> GetSavedFilters(DependencyObject target)
        {
            return (ObservableCollection<DataGridFilter>)target.GetValue(SavedFiltersProperty);
        }

        public static void SetSavedFilters(DependencyObject target, ObservableCollection<DataGridFilter> value)
        {
            target.SetValue(SavedFiltersProperty, value);
        }

        // Saved Layouts
        /////////////////

        public static readonly DependencyProperty SavedLayoutsProperty = DependencyProperty.RegisterAttached("SavedLayouts", typeof(ObservableCollection<DataGridLayout>), typeof(DataGridExtensions));

        public static ObservableCollection<DataGridLayout> GetSavedLayouts(DependencyObject target)
        {
            return (ObservableCollection<DataGridLayout>)target.GetValue(SavedLayoutsProperty);
        }

        public static void SetSavedLayouts(DependencyObject target, ObservableCollection<DataGridLayout> value)
        {
            target.SetValue(SavedLayoutsProperty, value);
        }

        // StandardLayout
        /////////////////

        public static readonly DependencyProperty StandardLayoutProperty = DependencyProperty.RegisterAttached("StandardLayout", typeof(List<ColumnLayout>), typeof(DataGridExtensions));

        public static List<ColumnLayout> GetStandardLayout(DependencyObject target)
        {
            return (List<ColumnLayout>)target.GetValue(StandardLayoutProperty);
        }

        public static void SetStandardLayout(DependencyObject target, List<ColumnLayout> value)
        {
            target.SetValue(StandardLayoutProperty, value);
        }

        /// <summary>
        /// Setting CurrentLayout applies the list to the grid at once through LayoutChanged. WPF
        /// only raises the callback when the value changes, so reapplying a layout needs a new list
        /// instance rather than the same one.
        /// </summary>
        public static readonly DependencyProperty CurrentLayoutProperty = DependencyProperty.RegisterAttached("CurrentLayout", typeof(List<ColumnLayout>), typeof(DataGridExtensions), new FrameworkPropertyMetadata(new PropertyChangedCallback(LayoutChanged)));

        /// <summary>
        /// Forwards the new layout to LoadColumnLayout, for DataGrid targets only; a cleared layout
        /// leaves the columns as they are.
        /// </summary>
        public static void LayoutChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            DataGrid dataGrid = dependencyObject as DataGrid;
            if (dataGrid == null || dependencyPropertyChangedEventArgs.NewValue == null)
            {
                return;
            }

            dataGrid.LoadColumnLayout(dependencyPropertyChangedEventArgs.NewValue as IEnumerable<ColumnLayout>);
        }

        public static List<ColumnLayout> GetCurrentLayout(DependencyObject obj)
        {
            return (List<ColumnLayout>)obj.GetValue(CurrentLayoutProperty);
        }

        public static void SetCurrentLayout(DependencyObject obj, List<ColumnLayout> value)
        {
            obj.SetValue(CurrentLayoutProperty, value);
        }

        /// <summary>
        /// LoadFilters runs this command to reset criteria before loading saved ones. When no
        /// command is attached, saved filters are loaded over the existing criteria.
        /// </summary>
        public static readonly DependencyProperty ClearAllFiltersCommandProperty = DependencyProperty.RegisterAttached("ClearAllFiltersCommand", typeof(ClearAllFiltersCommand), typeof(DataGridExtensions));

        public static ClearAllFiltersCommand GetClearAllFiltersCommand(this DependencyObject target)
        {
            return (ClearAllFiltersCommand)target.GetValue(ClearAllFiltersCommandProperty);
        }

        public static void SetClearAllFiltersCommand(this DependencyObject target, ClearAllFiltersCommand value)
        {
            target.SetValue(ClearAllFiltersCommandProperty, value);
        }

        /// <summary>
        /// The filter row defaults to off, 23 units high and collapsed.
        /// </summary>
        public static readonly DependencyProperty UseFilterRowProperty = DependencyProperty.RegisterAttached("UseFilterRow", typeof(bool), typeof(DataGridExtensions), new PropertyMetadata(false));
        public static readonly DependencyProperty FilterRowHeightProperty = DependencyProperty.RegisterAttached("FilterRowHeight", typeof(double), typeof(DataGridExtensions), new PropertyMetadata(23d));
        public static readonly DependencyProperty FilterRowVisibilityProperty = DependencyProperty.RegisterAttached("FilterRowVisibility", typeof(Visibility), typeof(DataGridExtensions), new PropertyMetadata(Visibility.Collapsed));

        public static bool GetUseFilterRow(DependencyObject target)
        {
            return (bool)target.GetValue(UseFilterRowProperty);
        }

        public static void SetUseFilterRow(DependencyObject target, bool value)
        {
            target.SetValue(UseFilterRowProperty, value);
        }

        public static double GetFilterRowHeight(DependencyObject target)
        {
            return (double)target.GetValue(FilterRowHeightProperty);
        }

        public static void SetFilterRowHeight(DependencyObject target, double value)
        {
            target.SetValue(FilterRowHeightProperty, value);
        }

        public static Visibility GetFilterRowVisibility(this DependencyObject target)
        {
            return (Visibility)target.GetValue(FilterRowVisibilityProperty);
        }

        public static void SetFilterRowVisibility(this DependencyObject target, Visibility value)
        {
            target.SetValue(FilterRowVisibilityProperty, value);
        }

        /// <summary>
        /// Turning UseIntegratedFilter off drops the stored integrated filter. Turning it on
        /// creates nothing, because GetDataGridFilter creates a filter on first use.
        /// </summary>
        public static readonly DependencyProperty UseIntegratedFilterProperty = DependencyProperty.RegisterAttached("UseIntegratedFilter", typeof(bool), typeof(DataGridExtensions), new FrameworkPropertyMetadata(false, OnUseIntegratedFilterChanged));

        public static bool GetUseIntegratedFilter(DependencyObject obj)
        {
            return (bool)obj.GetValue(UseIntegratedFilterProperty);
        }

        public static void SetUseIntegratedFilter(DependencyObject obj, bool value)
        {
            obj.SetValue(UseIntegratedFilterProperty, value);
        }

        private static void OnUseIntegratedFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool useIntegratedFilter = (bool)e.NewValue;
            DataGrid dataGrid = d as DataGrid;
            if (dataGrid == null)
            {
                return;
            }

            if (!useIntegratedFilter)
            {
                SetIntegratedFilter(dataGrid, null);
            }
        }

        /// <summary>
        /// Returns the grid's filter, creating a DataGridIntegratedFilter and storing it on the
        /// first call, so repeated calls share one instance. This happens whether or not
        /// UseIntegratedFilter is set. Storing the filter runs OnIntegratedFilterChanged, which
        /// binds it to this grid.
        /// </summary>
        public static IDataGridFilter GetDataGridFilter(this DataGrid dataGrid)
        {
            IDataGridFilter filter = GetIntegratedFilter(dataGrid);

            if (filter == null)
            {
                filter = new DataGridIntegratedFilter(dataGrid);
                SetIntegratedFilter(dataGrid, filter);
            }

            return filter;
        }

        public static readonly DependencyProperty IntegratedFilterProperty = DependencyProperty.RegisterAttached("IntegratedFilter", typeof(IDataGridFilter), typeof(DataGridExtensions), new FrameworkPropertyMetadata(OnIntegratedFilterChanged));

        public static IDataGridFilter GetIntegratedFilter(DependencyObject obj)
        {
            return (IDataGridFilter)obj.GetValue(IntegratedFilterProperty);
        }

        public static void SetIntegratedFilter(DependencyObject obj, IDataGridFilter value)
        {
            obj.SetValue(IntegratedFilterProperty, value);
        }

        /// <summary>
        /// Any DataGridIntegratedFilter assigned to a DataGrid, whether by GetDataGridFilter or
        /// from outside, is bound through SetDataGrid. Other IDataGridFilter implementations and a
        /// null value are left alone.
        /// </summary>
        private static void OnIntegratedFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGrid dataGrid = d as DataGrid;
            DataGridIntegratedFilter filter = e.NewValue as DataGridIntegratedFilter;

            if (dataGrid != null && filter != null)
            {
                filter.SetDataGrid(dataGrid);
            }
        }

        // StatusBarVisibility
        public static readonly DependencyProperty StatusBarVisibilityProperty = DependencyProperty.RegisterAttached("StatusBarVisibility", typeof(Visibility), typeof(DataGridExtensions), new PropertyMetadata(Visibility.Collapsed));

        public static Visibility GetStatusBarVisibility(DependencyObject target)
        {
            return (Visibility)target.GetValue(StatusBarVisibilityProperty);
        }

        public static void SetStatusBarVisibility(DependencyObject target, Visibility value)
        {
            target.SetValue(StatusBarVisibilityProperty, value);
        }

        // SettingsButton Visibility
        public static readonly DependencyProperty SettingsButtonVisibilityProperty = DependencyProperty.RegisterAttached("SettingsButtonVisibility", typeof(Visibility), typeof(DataGridExtensions), new PropertyMetadata(Visibility.Visible));

        public static Visibility GetSettingsButtonVisibility(DependencyObject target)
        {
            return (Visibility)target.GetValue(SettingsButtonVisibilityProperty);
        }

        public static void SetSettingsButtonVisibility(DependencyObject target, Visibility value)
        {
            target.SetValue(SettingsButtonVisibilityProperty, value);
        }

        // SelectAllButton Visibility
        public static readonly DependencyProperty SelectAllButtonVisibilityProperty = DependencyProperty.RegisterAttached("SelectAllButtonVisibility", typeof(Visibility), typeof(DataGridExtensions), new PropertyMetadata(Visibility.Visible));

        public static Visibility GetSelectAllButtonVisibility(DependencyObject target)
        {
            return (Visibility)target.GetValue(SelectAllButtonVisibilityProperty);
        }

        public static void SetSelectAllButtonVisibility(DependencyObject target, Visibility value)
        {
            target.SetValue(SelectAllButtonVisibilityProperty, value);
        }

        // RowIndex properties
        public static readonly DependencyProperty GlobalIndexProperty = DependencyProperty.RegisterAttached("GlobalIndex", typeof(int), typeof(DataGridExtensions), new UIPropertyMetadata(-1));
        /// <summary>
        /// ShowRowIndex is a switch over RowIndexType: true selects ascending numbering and false
        /// turns numbering off. The row handlers themselves are wired in OnRowIndexTypeChanged.
        /// </summary>
        public static readonly DependencyProperty ShowRowIndexProperty = DependencyProperty.RegisterAttached("ShowRowIndex", typeof(bool), typeof(DataGridExtensions), new PropertyMetadata(false, ShowRowIndexChanged));

        public static int GetGlobalIndex(DependencyObject obj)
        {
            return (int)obj.GetValue(GlobalIndexProperty);
        }

        public static void SetGlobalIndex(DependencyObject obj, int value)
        {
            obj.SetValue(GlobalIndexProperty, value);
        }


        public static bool GetShowRowIndex(DependencyObject target)
        {
            return (bool)target.GetValue(ShowRowIndexProperty);
        }

        public static void SetShowRowIndex(DependencyObject target, bool value)
        {
            target.SetValue(ShowRowIndexProperty, value);
        }

        private static void ShowRowIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DataGrid)
            {
                var showIndex = (bool)e.NewValue;
                SetRowIndexType(d, showIndex ? RowIndexType.Ascending : RowIndexType.None);
            }
        }

        /// <summary>
        /// When true, ExtendColumns stretches columns even for grids that are editable or have no
        /// items.
        /// </summary>
        public static readonly DependencyProperty OverrideAutoColumnWidthProperty = DependencyProperty.RegisterAttached("OverrideAutoColumnWidth", typeof(bool), typeof(DataGridExtensions));
        public static readonly DependencyProperty SetMinWidthToAutoProperty =
           DependencyProperty.RegisterAttached("SetMinWidthToAuto", typeof(bool), typeof(DataGridExtensions), new PropertyMetadata(false, SetMinWidthToAutoChanged));

        public static bool GetOverrideAutoColumnWidth(DependencyObject obj)
        {
            return (bool)obj.GetValue(OverrideAutoColumnWidthProperty);
        }

        public static void SetOverrideAutoColumnWidth(DependencyObject obj, bool value)
        {
            obj.SetValue(OverrideAutoColumnWidthProperty, value);
        }

        public static bool GetSetMinWidthToAuto(this DependencyObject target)
        {
            return (bool)target.GetValue(SetMinWidthToAutoProperty);
        }

        public static void SetSetMinWidthToAuto(DependencyObject target, bool value)
        {
            target.SetValue(SetMinWidthToAutoProperty, value);
        }

        /// <summary>
        /// Subscribes or unsubscribes the static Loaded handler. Removal works because delegates
        /// over the same static method compare equal. The callback only fires on a real change of
        /// value, so setting true twice doesn't subscribe twice.
        /// </summary>
        private static void SetMinWidthToAutoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DataGrid)
            {
                DataGrid dg = (DataGrid)d;
                if ((bool)e.NewValue)
                {
                    dg.Loaded += new RoutedEventHandler(dataGrid_Loaded);
                }
                else
                {
                    dg.Loaded -= new RoutedEventHandler(dataGrid_Loaded);
                }
            }
        }

        /// <summary>
        /// Runs on every Loaded event, which a grid can raise more than once, for example when it
        /// is removed from and re-added to the visual tree.
        /// </summary>
        private static void dataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            TryExtendColumns((DataGrid)sender);
        }

        /// <summary>
        /// Queues ExtendColumns at Background priority so it runs after pending layout work and
        /// reads settled ActualWidth values.
        /// </summary>
        public static void TryExtendColumns(this DataGrid dataGrid)
        {
            dataGrid.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<DataGrid>(ExtendColumns), dataGrid);
        }
        /// <summary>
        /// Fills spare horizontal space by scaling columns, or otherwise resets them to Auto. The
        /// total width counts visible columns only. Scaling happens when the viewport is wider than
        /// that total, the total is positive, and either the grid has items and is read-only or
        /// OverrideAutoColumnWidth is set. factor = (viewport - row header width) / total. Example:
        /// viewport 800, row header 20 and total 390 give a factor of 2, so a column 100 wide
        /// becomes 200.
        /// </summary>
        private static void ExtendColumns(DataGrid dataGrid)
        {
            var columnsTotalWidth = dataGrid.Columns.Where(c => c.Visibility == Visibility.Visible).Sum(column => column.ActualWidth);

            var scrollViewer = TreeHelper.GetVisualChild<ScrollViewer>(dataGrid);
            if (scrollViewer == null)
            {
                return;
            }

            // An infinite ViewportWidth is replaced by the grid's ActualWidth.
            var viewportWidth = double.IsInfinity(scrollViewer.ViewportWidth) ? dataGrid.ActualWidth : scrollViewer.ViewportWidth;
            // The check that the total is positive also keeps the factor from dividing by zero.
            if (viewportWidth > columnsTotalWidth && columnsTotalWidth > 0
                && ((dataGrid.HasItems && dataGrid.IsReadOnly) || GetOverrideAutoColumnWidth(dataGrid)))
            {
                var factor = (viewportWidth - dataGrid.RowHeaderActualWidth) / columnsTotalWidth;
                foreach (var column in dataGrid.Columns)
                {
                    // Each width becomes a fixed pixel value, so the column no longer sizes itself
                    // until it is reset to Auto.
                    column.Width = column.ActualWidth * factor;
                }
            }
            else
            {
                foreach (var column in dataGrid.Columns)
                {
                    column.Width = new DataGridLength(1.0, DataGridLengthUnitType.Auto);
                }
            }
        }

        /// <summary>
        /// Resets every column, hidden ones included, to Auto width, the same reset ExtendColumns
        /// makes when it doesn't stretch.
        /// </summary>
        public static void SetColumnsAuto(DataGrid dataGrid)
        {
            foreach (var column in dataGrid.Columns)
            {
                column.Width = new DataGridLength(1.0, DataGridLengthUnitType.Auto);
            }
        }

        /// <summary>
        /// Gives all spare width to the last visible column in display order. It runs at once
        /// rather than through the dispatcher, so it uses the current ActualWidth values, and it
        /// has no read-only or item condition. Example: viewport 800, row header 20 and visible
        /// total 700 give a basicWidth of 780, so a last column 100 wide becomes 180. A layout pass
        /// is then queued at Background priority.
        /// </summary>
        public static void TryExtendLastColumn(this DataGrid dataGrid)
        {
            var columnsTotalWidth = dataGrid.Columns.Where(c => c.Visibility == Visibility.Visible).Sum(column => column.ActualWidth);

            var scrollViewer = TreeHelper.GetVisualChild<ScrollViewer>(dataGrid);
            if (scrollViewer == null)
            {
                return;
            }

            var viewportWidth = double.IsInfinity(scrollViewer.ViewportWidth) ? dataGrid.ActualWidth : scrollViewer.ViewportWidth;
            if (viewportWidth > columnsTotalWidth && columnsTotalWidth > 0)
            {
                var basicWidth = viewportWidth - dataGrid.RowHeaderActualWidth;
                // Walks display indexes from the right so hidden trailing columns are skipped;
                // ColumnFromDisplayIndex maps each display position to its column.
                for (int i = dataGrid.Columns.Count - 1; i >= 0; i--)
                {
                    var column = dataGrid.ColumnFromDisplayIndex(i);
                    if (column.Visibility == Visibility.Visible)
                    {
                        column.Width = column.ActualWidth + basicWidth - columnsTotalWidth;
                        break;
                    }
                }
                dataGrid.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(dataGrid.UpdateLayout));
            }
        }

        /// <summary>
        /// RowIndex holds the number shown for a row and stays -1 until numbering sets it.
        /// IsLastRow marks the row holding the last item, which is numbered Items.Count when
        /// ascending and 1 when descending.
        /// </summary>
        public static readonly DependencyProperty IsLastRowProperty = DependencyProperty.RegisterAttached("IsLastRow", typeof(bool), typeof(DataGridExtensions), new UIPropertyMetadata(false));
        public static readonly DependencyProperty RowIndexProperty = DependencyProperty.RegisterAttached("RowIndex", typeof(int), typeof(DataGridExtensions), new UIPropertyMetadata(-1));
        public static readonly DependencyProperty RowIndexTypeProperty = DependencyProperty.RegisterAttached("RowIndexType", typeof(RowIndexType), typeof(DataGridExtensions), new UIPropertyMetadata(RowIndexType.None, OnRowIndexTypeChanged));

        public static bool GetIsLastRow(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsLastRowProperty);
        }

        public static void SetIsLastRow(DependencyObject obj, bool value)
        {
            obj.SetValue(IsLastRowProperty, value);
        }

        public static int GetRowIndex(DependencyObject obj)
        {
            return (int)obj.GetValue(RowIndexProperty);
        }

        public static void SetRowIndex(DependencyObject obj, int value)
        {
            obj.SetValue(RowIndexProperty, value);
        }

        public static RowIndexType GetRowIndexType(DependencyObject obj)
        {
            return (RowIndexType)obj.GetValue(RowIndexTypeProperty);
        }

        public static void SetRowIndexType(DependencyObject obj, RowIndexType value)
        {
            obj.SetValue(RowIndexTypeProperty, value);
        }

        /// <summary>
        /// Wires the LoadingRow and UnloadingRow handler pair for the chosen order, after removing
        /// the other order's pair. Switching to None removes the pair that matches the old value;
        /// any old value other than Ascending is treated as Descending.
        /// </summary>
        private static void OnRowIndexTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DataGrid)
            {
                var dataGrid = (DataGrid)d;
                var newValue = (RowIndexType)e.NewValue;
                if (newValue == RowIndexType.None)
                {
                    if ((RowIndexType)e.OldValue == RowIndexType.Ascending)
                    {
                        dataGrid.LoadingRow -= ShowAscendingRowIndex;
                        dataGrid.UnloadingRow -= RefreshAscendingRowIndex;
                    }
                    else
                    {
                        dataGrid.LoadingRow -= ShowDescendingRowIndex;
                        dataGrid.UnloadingRow -= RefreshDescendingRowIndex;
                    }
                }
                else if (newValue == RowIndexType.Ascending)
                {
                    dataGrid.LoadingRow -= ShowDescendingRowIndex;
                    dataGrid.UnloadingRow -= RefreshDescendingRowIndex;
                    dataGrid.LoadingRow += ShowAscendingRowIndex;
                    dataGrid.UnloadingRow += RefreshAscendingRowIndex;
                }
                else
                {
                    dataGrid.LoadingRow -= ShowAscendingRowIndex;
                    dataGrid.UnloadingRow -= RefreshAscendingRowIndex;
                    dataGrid.LoadingRow += ShowDescendingRowIndex;
                    dataGrid.UnloadingRow += RefreshDescendingRowIndex;
                }
            }
        }

        /// <summary>
        /// Renumbers every realized row, not only e.Row, because loading or unloading one row can
        /// shift the positions of the others. Descending numbers count down as Items.Count - index.
        /// Example: with 5 items, the row at index 0 shows 5, and the row at index 4 shows 1 and is
        /// marked last.
        /// </summary>
        private static void RefreshDescendingRowIndex(object sender, DataGridRowEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            var rowsCount = dataGrid.Items.Count;
            // The rows panel comes from ExtendedDataGrid.GetRowsPresenter when the grid is one,
            // otherwise from the first DataGridRowsPresenter found below the grid. If both fail,
            // the VirtualizingStackPanel above the event's row is used.
            Panel rowsPresenter = sender is ExtendedDataGrid ? ((ExtendedDataGrid)sender).GetRowsPresenter() : TreeHelper.GetVisualChild<DataGridRowsPresenter>(sender as UIElement);
            if (rowsPresenter == null)
            {
                rowsPresenter = TreeHelper.FindVisualParent<VirtualizingStackPanel>(e.Row, true);
            }

            if (rowsPresenter != null)
            {
                for (int i = 0; i < rowsPresenter.Children.Count; i++)
                {
                    var row = rowsPresenter.Children[i] as DataGridRow;
                    if (row != null)
                    {
                        var newIndex = rowsCount - GetIndex(row);
                        var currentIndex = GetRowIndex(row);
                        // The number is written only when it differs from the one the row already
                        // has.
                        if (newIndex != currentIndex)
                        {
                            SetRowIndex(row, newIndex);
                        }

                        SetIsLastRow(row, newIndex == 1);
                    }
                }
            }
        }

        /// <summary>
        /// The LoadingRow counterpart of the descending refresh applies the same rule, so a newly
        /// realized row and its neighbours get consistent numbers.
        /// </summary>
        private static void ShowDescendingRowIndex(object sender, DataGridRowEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            var rowsCount = dataGrid.Items.Count;
            Panel rowsPresenter = sender is ExtendedDataGrid ? ((ExtendedDataGrid)sender).GetRowsPresenter() : TreeHelper.GetVisualChild<DataGridRowsPresenter>(sender as UIElement);

            if (rowsPresenter == null)
            {
                rowsPresenter = TreeHelper.FindVisualParent<VirtualizingStackPanel>(e.Row, true);
            }

            if (rowsPresenter != null)
            {
                for (int i = 0; i < rowsPresenter.Children.Count; i++)
                {
                    var row = rowsPresenter.Children[i] as DataGridRow;
                    if (row != null)
                    {
                        var newIndex = rowsCount - GetIndex(row);
                        var currentIndex = GetRowIndex(row);
                        if (newIndex != currentIndex)
                        {
                            SetRowIndex(row, newIndex);
                        }

                        SetIsLastRow(row, newIndex == 1);
                    }
                }
            }
        }
        /// <summary>
        /// Ascending numbers start at 1 and are computed as index + 1. Example: with 5 items, index
        /// 0 shows 1, and index 4 shows 5 and is marked last. The child count is read once before
        /// the loop, and every realized row in the panel is renumbered.
        /// </summary>
        private static void RefreshAscendingRowIndex(object sender, DataGridRowEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            var rowsCount = dataGrid.Items.Count;
            Panel rowsPresenter = sender is ExtendedDataGrid ? ((ExtendedDataGrid)sender).GetRowsPresenter() : TreeHelper.GetVisualChild<DataGridRowsPresenter>(sender as UIElement);

            if (rowsPresenter == null)
            {
                rowsPresenter = TreeHelper.FindVisualParent<VirtualizingStackPanel>(e.Row, true);
            }

            if (rowsPresenter != null)
            {
                var count = rowsPresenter.Children.Count;
                for (int i = 0; i < count; i++)
                {
                    var row = rowsPresenter.Children[i] as DataGridRow;
                    if (row != null)
                    {
                        var newIndex = GetIndex(row) + 1;
                        var currentIndex = GetRowIndex(row);
                        if (newIndex != currentIndex)
                        {
                            SetRowIndex(row, newIndex);
                        }

                        SetIsLastRow(row, newIndex == rowsCount);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other three handlers, this one finds the rows panel by walking up from the
        /// loading row to its DataGridRowsPresenter, with a VirtualizingStackPanel ancestor as the
        /// fallback.
        /// </summary>
        private static void ShowAscendingRowIndex(object sender, DataGridRowEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            var rowsCount = dataGrid.Items.Count;
            Panel rowsPresenter = TreeHelper.FindVisualParent<DataGridRowsPresenter>(e.Row, true);
            if (rowsPresenter == null)
            {
                rowsPresenter = TreeHelper.FindVisualParent<VirtualizingStackPanel>(e.Row, true);
            }
            if (rowsPresenter != null)
            {
                var count = rowsPresenter.Children.Count;
                for (int i = 0; i < count; i++)
                {
                    var row = rowsPresenter.Children[i] as DataGridRow;
                    if (row != null)
                    {
                        var newIndex = GetIndex(row) + 1;
                        var currentIndex = GetRowIndex(row);
                        if (newIndex != currentIndex)
                        {
                            SetRowIndex(row, newIndex);
                        }

                        SetIsLastRow(row, newIndex == rowsCount);
                    }
                }
            }
        }

        /// <summary>
        /// Gives the position used for numbering. A GlobalIndex set on the row takes priority over
        /// the row's place in the grid, and the default of -1 falls back to DataGridRow.GetIndex().
        /// </summary>
        private static int GetIndex(DataGridRow row)
        {
            var index = GetGlobalIndex(row);
            if (index == -1)
            {
                index = row.GetIndex();
            }

            return index;
        }

        public static DataTemplate GetFooterTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(FooterTemplateProperty);
        }

        public static void SetFooterTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(FooterTemplateProperty, value);
        }

        public static readonly DependencyProperty FooterTemplateProperty = DependencyProperty.RegisterAttached("FooterTemplate", typeof(DataTemplate), typeof(DataGridExtensions), new UIPropertyMetadata(null));

        public static object GetFooter(DependencyObject obj)
        {
            return obj.GetValue(FooterProperty);
        }

        public static void SetFooter(DependencyObject obj, object value)
        {
            obj.SetValue(FooterProperty, value);
        }

        public static readonly DependencyProperty FooterProperty = DependencyProperty.RegisterAttached("Footer", typeof(object), typeof(DataGridExtensions), new UIPropertyMetadata(null));


        // FilterCriteria
        public static readonly DependencyProperty FilterCriteriaProperty = DependencyProperty.RegisterAttached("FilterCriteria", typeof(Dictionary<string, IFilterCriterion>), typeof(DataGridExtensions));

        /// <summary>
        /// Returns the grid's criteria dictionary, creating and storing an empty one on first
        /// access. It therefore never returns null, and every caller edits the same instance. Keys
        /// are column names, and a dictionary created here compares them case-sensitively.
        /// </summary>
        public static Dictionary<string, IFilterCriterion> GetFilterCriteria(this DependencyObject obj)
        {
            Dictionary<string, IFilterCriterion> filterCriteria = (Dictionary<string, IFilterCriterion>)obj.GetValue(FilterCriteriaProperty);

            if (filterCriteria == null)
            {
                filterCriteria = new Dictionary<string, IFilterCriterion>();
                SetFilterCriteria(obj, filterCriteria);
            }

            return filterCriteria;
        }

        public static void SetFilterCriteria(DependencyObject obj, Dictionary<string, IFilterCriterion> value)
        {
            obj.SetValue(FilterCriteriaProperty, value);
        }

        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.RegisterAttached("SelectedItems",
                typeof(IList),
                typeof(DataGridExtensions),
                new UIPropertyMetadata(new PropertyChangedCallback(OnSelectedItemsPropertyChanged)));

        public static void SetSelectedItems(MultiSelector depObj, IList value)
        {
            depObj.SetValue(SelectedItemsProperty, value);
        }

        public static IList GetSelectedItems(MultiSelector depObj)
        {
            return depObj.GetValue(SelectedItemsProperty) as IList;
        }

        // One shared instance, so the removal below matches an earlier subscription.
        private static readonly DataGridEventHandlers SelectedItemsEventHandlers = new DataGridEventHandlers();

        /// <summary>
        /// When a non-null list is set, SelectionChanged is hooked to
        /// DataGridEventHandlers.UpdateSelectedItems; a null value changes no subscription.
        /// </summary>
        private static void OnSelectedItemsPropertyChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            MultiSelector msel = depObj as MultiSelector;

            if (e.NewValue != null)
            {
                msel.SelectionChanged -= SelectedItemsEventHandlers.UpdateSelectedItems;
                msel.SelectionChanged += SelectedItemsEventHandlers.UpdateSelectedItems;
            }
        }

        /// <summary>
        /// Inherits makes the row adorner templates flow down the element tree, so elements inside
        /// the grid read the value set on the grid.
        /// </summary>
        public static readonly DependencyProperty RowAdornerTemplateProperty = DependencyProperty.RegisterAttached("RowAdornerTemplate", typeof(DataTemplate), typeof(DataGridExtensions), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static DataTemplate GetRowAdornerTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(RowAdornerTemplateProperty);
        }

        public static void SetRowAdornerTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(RowAdornerTemplateProperty, value);
        }

        public static readonly DependencyProperty RowAdornerDetailsTemplateProperty = DependencyProperty.RegisterAttached("RowAdornerDetailsTemplate", typeof(DataTemplate), typeof(DataGridExtensions), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static DataTemplate GetRowAdornerDetailsTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(RowAdornerDetailsTemplateProperty);
        }

        public static void SetRowAdornerDetailsTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(RowAdornerDetailsTemplateProperty, value);
        }

        public static readonly DependencyProperty RowAdornerWidthProperty = DependencyProperty.RegisterAttached("RowAdornerWidth", typeof(double), typeof(DataGridExtensions));

        public static double GetRowAdornerWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(RowAdornerWidthProperty);
        }

        public static void SetRowAdornerWidth(DependencyObject obj, double value)
        {
            obj.SetValue(RowAdornerWidthProperty, value);
        }

        public static readonly DependencyProperty AttachDataContextProperty = DependencyProperty.RegisterAttached("AttachDataContext", typeof(bool), typeof(DataGridExtensions), new UIPropertyMetadata(OnAttachDataContextChanged));

        public static bool GetAttachDataContext(DependencyObject obj)
        {
            return (bool)obj.GetValue(AttachDataContextProperty);
        }

        public static void SetAttachDataContext(DependencyObject obj, bool value)
        {
            obj.SetValue(AttachDataContextProperty, value);
        }

        private static void OnAttachDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            new DataGridColumnContext();
        }

        public static readonly DependencyProperty RowStateProperty = DependencyProperty.RegisterAttached("RowState", typeof(DataGridRowState), typeof(DataGridExtensions), new UIPropertyMetadata(DataGridRowState.Normal));

        public static DataGridRowState GetRowState(this DependencyObject obj)
        {
            return (DataGridRowState)obj.GetValue(RowStateProperty);
        }

        public static void SetRowState(this DependencyObject obj, DataGridRowState value)
        {
            obj.SetValue(RowStateProperty, value);
        }

        /// <summary>
        /// Holds the name of a property, "IsStriked" unless set otherwise.
        /// </summary>
        public static readonly DependencyProperty IsStrikedPropertyProperty =
          DependencyProperty.RegisterAttached("IsStrikedProperty", typeof(string), typeof(DataGridExtensions),
            new PropertyMetadata("IsStriked"));

        public static string GetIsStrikedProperty(this DependencyObject obj)
        {
            return (string)obj.GetValue(IsStrikedPropertyProperty);
        }

        public static void SetIsStrikedProperty(DependencyObject obj, string value)
        {
            obj.SetValue(IsStrikedPropertyProperty, value);
        }

        public static readonly DependencyProperty SelectedCellPositionProperty =
            DependencyProperty.RegisterAttached("SelectedCellPosition", typeof(SelectedCellBorder), typeof(DataGridExtensions));

        public static SelectedCellBorder GetSelectedCellPosition(DependencyObject obj)
        {
            return (SelectedCellBorder)obj.GetValue(SelectedCellPositionProperty);
        }

        public static void SetSelectedCellPosition(DependencyObject obj, SelectedCellBorder value)
        {
            obj.SetValue(SelectedCellPositionProperty, value);
        }

        public static readonly DependencyProperty IsGroupHeaderProperty = DependencyProperty.RegisterAttached("IsGroupHeader", typeof(bool), typeof(DataGridExtensions));

        public static bool GetIsGroupHeader(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsGroupHeaderProperty);
        }

        public static void SetIsGroupHeader(DependencyObject obj, bool value)
        {
            obj.SetValue(IsGroupHeaderProperty, value);
        }

        /// <summary>
        /// Refreshes distinct-value lists only for criteria that implement IFilterValues and have
        /// already computed them, so lists that were never requested stay uncomputed. Calling this
        /// method creates the integrated filter if the grid doesn't have one yet.
        /// </summary>
        public static void UpdateDistinctValues(this DataGrid dataGrid)
        {
            var filterCriteria = GetFilterCriteria(dataGrid);
            var dataGridFilter = GetDataGridFilter(dataGrid);
            if (filterCriteria == null || dataGridFilter == null)
            {
                return;
            }

            foreach (var filterCriterion in filterCriteria)
            {
                var filterValues = filterCriterion.Value as IFilterValues;
                if (filterValues != null && filterValues.AreDistinctValuesComputed)
                {
                    filterValues.RefreshValues();
                }
            }
        }

        /// <summary>
        /// Builds the list of distinct values offered for one filter's property and hands it to
        /// filterValues, which must also be an IFilterCriterion. A criterion without a PropertyName
        /// is skipped. The where clause from GetDistinctValuesFilterExpression limits which items
        /// are considered; it is requested with true on the virtualized path and with false
        /// otherwise.
        /// </summary>
        internal static void UpdateDistinctValues(IDataGridFilter integratedFilter, IFilterValues filterValues)
        {
            var dataSource = integratedFilter.DataSource;
            string propertyName = (filterValues as IFilterCriterion).PropertyName;
            if (string.IsNullOrEmpty(propertyName))
            {
                return;
            }

            LambdaExpression whereClause = null;
            IEnumerable<object> distinctValues = null;

            var propertyType = integratedFilter.GetPropertyType(propertyName);

            // A virtualized source computes the distinct values itself from the property name and
            // where clause, without items being enumerated here.
            if (dataSource is IVirtualizedCollection)
            {
                whereClause = integratedFilter.GetDistinctValuesFilterExpression(true, propertyName);
                distinctValues = (dataSource as IVirtualizedCollection).GetDistinctValues(propertyName, whereClause);
            }
            else
            {
                // The in-memory path compiles the where clause, or lets every item through when
                // there is none. It reads each item's property as a string through a parsed getter
                // and keeps the distinct strings. Items come from SourceCollection, the view's
                // underlying collection, so only the where clause filters them, not the view's own
                // filter or sort.
                whereClause = integratedFilter.GetDistinctValuesFilterExpression(false, propertyName);

                ReadOnlyCollection<ItemPropertyInfo> itemProperties = null;
                var inputCollection = dataSource as IItemProperties;
                if (inputCollection != null)
                {
                    itemProperties = inputCollection.ItemProperties;
                }

                LambdaExpression property = DynamicExpressionHelper.ParsePropertyGet(dataSource.GetItemType(true), typeof(string), propertyName, itemProperties);
                var whereFunction = whereClause != null ? whereClause.Compile() as Func<object, bool> : o => true;

                // OrderBy(v => v) uses the default string comparer, which is culture-sensitive.
                // The whole query runs lazily, when the foreach below enumerates it.
                distinctValues = dataSource.SourceCollection.Cast<object>()
                                                 .Where(whereFunction)
                                                 .Select(property.Compile() as Func<object, string>)
                                                 .Distinct()
                                                 .OrderBy(v => v);
            }

            if (distinctValues != null)
            {
                ObservableCollection<FilterValue> filterValuesCollection = new ObservableCollection<FilterValue>();
                // Both DateTime and DateTime? count as dates, because the nullable wrapper is
                // stripped first.
                var isDateTime = ExpressionParser.GetNonNullableType(propertyType) == typeof(DateTime);
                foreach (var value in distinctValues)
                {
                    // A null value becomes an empty-string entry.
                    var filterValue = String.Empty;

                    if (value != null)
                    {
                        filterValue = value.ToString();
                        if (isDateTime)
                        {
                            // {0:d} writes a DateTime value with the current culture's short date
                            // pattern, without the time.
                            filterValue = string.Format("{0:d}", value);
                        }
                    }

                    filterValuesCollection.Add(new FilterValue(filterValue));
                }

                filterValues.UpdateDistinctValues(filterValuesCollection);
            }
        }

        /// <summary>
        /// Returns the item type of the integrated filter's data source. When the view reports only
        /// object and the source is an IVirtualizedCollection, the collection's own ItemType is
        /// used instead.
        /// </summary>
        public static Type GetItemType(this DataGrid dataGrid)
        {
            ICollectionView sourceCollection = (GetDataGridFilter(dataGrid) as DataGridIntegratedFilter).DataSource;
            Type itemType = sourceCollection.GetItemType(true);

            if (sourceCollection is IVirtualizedCollection)
            {
                Type type = (sourceCollection as IVirtualizedCollection).ItemType;
                if (itemType == typeof(object))
                {
                    itemType = type;
                }
            }

            return itemType;
        }

        /// <summary>
        /// Builds one getter per selected column that takes an item as object and returns the
        /// column's value. The path is ClipboardPropertyPath, or PropertyName when that is empty.
        /// With skipHiddenColumns, hidden columns add nothing; every other column adds a lambda, or
        /// null when it has no path or the path can't be resolved, so the list lines up with the
        /// columns that were kept. A non-null resultType is passed to
        /// ExpressionParser.PromoteExpression for each value.
        /// </summary>
        public static List<LambdaExpression> GetPropertyGetExpressions(this DataGrid dataGrid, List<DataGridColumn> selectedColumns, Type resultType, bool skipHiddenColumns = true)
        {
            // Prepare the data source
            ICollectionView dataSource = (GetDataGridFilter(dataGrid) as DataGridIntegratedFilter).DataSource;
            Type itemType = dataSource.GetItemType(true);
            if (dataSource is IVirtualizedCollection)
            {
                Type type = (dataSource as IVirtualizedCollection).ItemType;
                if (itemType == typeof(object))
                {
                    itemType = type;
                }
            }

            ReadOnlyCollection<ItemPropertyInfo> propertiesInfos = null;
            IItemProperties inputCollection = dataSource as IItemProperties;
            if (inputCollection != null)
            {
                propertiesInfos = inputCollection.ItemProperties;
            }

            // A single parameter of the item type serves as the block variable in every lambda,
            // and each lambda declares it in its own block.
            var it = System.Linq.Expressions.Expression.Parameter(itemType);

            var expressions = new List<LambdaExpression>();
            foreach (DataGridColumn column in selectedColumns)
            {
                var columnPath = column.ClipboardPropertyPath();
                if (string.IsNullOrEmpty(columnPath))
                {
                    columnPath = column.PropertyName();
                }

                if (!(skipHiddenColumns && column.Visibility != Visibility.Visible))
                {
                    if (!string.IsNullOrEmpty(columnPath))
                    {
                        // convert the string expression into a linq expression tree
                        var resolvedProperty = ExpressionParser.GenerateProperty(it, columnPath, propertiesInfos, false);
                        if (resolvedProperty != null)
                        {
                            if (resultType != null)
                            {
                                resolvedProperty = ExpressionParser.PromoteExpression(resolvedProperty, resultType, true, null);
                            }

                            var p = System.Linq.Expressions.Expression.Parameter(typeof(object));

                            // The block casts the object argument to the item type, stores it in
                            // the variable and then evaluates the property expression, which
                            // becomes the block's value. Example: for item type T and path Amount,
                            // the lambda behaves like (object p) => { T it = (T)p; return
                            // it.Amount; }. Passing an object that isn't a T throws
                            // InvalidCastException.
                            BlockExpression lambdaBody = System.Linq.Expressions.Expression.Block(new[] { it }, System.Linq.Expressions.Expression.Assign(it, System.Linq.Expressions.Expression.Convert(p, itemType)), resolvedProperty);
                            expressions.Add(System.Linq.Expressions.Expression.Lambda(lambdaBody, p));
                        }
                        else
                        {
                            expressions.Add(null);
                        }
                    }
                    else
                    {
                        expressions.Add(null);
                    }
                }
            }

            return expressions;
        }

        /// <summary>
        /// Turns grouping by the column's property on or off in the default view of ItemsSource and
        /// returns the new state. It returns false when column or view is null or the view can't
        /// group, which a caller can't tell apart from grouping having been removed. The column's
        /// IsGroupedBy flag decides which way to toggle, so it must agree with the view's
        /// GroupDescriptions.
        /// </summary>
        public static bool ToggleGroupedByColumn(this DataGrid dataGrid, DataGridColumn column)
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
            if (column != null && view != null && view.CanGroup)
            {
                var columnPropertyName = column.PropertyName();
                var groupedStatus = column.GetIsGroupedBy();
                if (groupedStatus)
                {
                    // Ungrouping first clears the collected values of the group statistics of
                    // every column that has a formula, not only this column's.
                    foreach (var col in dataGrid.Columns)
                    {
                        var statOption = col.GetGroupStatistics();
                        if (statOption != null && statOption.Formula != null)
                        {
                            statOption.Values.Clear();
                        }
                    }

                    // Only the first PropertyGroupDescription for this property is removed. If
                    // none matches, the view is left as it is, but the flag is still flipped
                    // below.
                    var groupDescription = view.GroupDescriptions.OfType<PropertyGroupDescription>()
                                                .FirstOrDefault(d => d.PropertyName == columnPropertyName);

                    if (groupDescription != null)
                    {
                        view.GroupDescriptions.Remove(groupDescription);
                    }
                }
                else
                {
                    // A new grouping is appended to GroupDescriptions, so it nests inside any
                    // existing grouping levels.
                    var groupDescription = new PropertyGroupDescription(columnPropertyName);

                    view.GroupDescriptions.Add(groupDescription);
                }

                var newGroupingStatus = !groupedStatus;
                column.SetIsGroupedBy(newGroupingStatus);

                return newGroupingStatus;
            }

            return false;
        }

        public static readonly DependencyProperty SingleClickActionEnabledProperty = DependencyProperty.RegisterAttached("SingleClickActionEnabled", typeof(bool), typeof(DataGridExtensions));

        public static bool GetSingleClickActionEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(SingleClickActionEnabledProperty);
        }

        public static void SetSingleClickActionEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(SingleClickActionEnabledProperty, value);
        }

        public static readonly DependencyProperty IsGroupExpandedProperty = DependencyProperty.RegisterAttached("IsGroupExpanded", typeof(GroupsStatus), typeof(DataGridExtensions), new FrameworkPropertyMetadata(GroupsStatus.None, FrameworkPropertyMetadataOptions.AffectsMeasure, OnIsGroupExpandedChanged));

        public static GroupsStatus GetIsGroupExpanded(DependencyObject obj)
        {
            return (GroupsStatus)obj.GetValue(IsGroupExpandedProperty);
        }

        public static void SetIsGroupExpanded(DependencyObject obj, GroupsStatus value)
        {
            obj.SetValue(IsGroupExpandedProperty, value);
        }

        /// <summary>
        /// Acts on Expander targets only. Expanded opens the expander, any other status except None
        /// closes it, and None leaves it as it is.
        /// </summary>
        private static void OnIsGroupExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Expander expander = d as Expander;
            var prop = (GroupsStatus)e.NewValue;
            if (expander != null && prop != GroupsStatus.None)
            {
                expander.IsExpanded = prop == GroupsStatus.Expanded;
            }
        }
    }
}
