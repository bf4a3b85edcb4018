/*
 * Hosts a filter criterion as the content of a DataGrid column header cell and connects it to the
 * grid. When the cell loads, it finds its header and grid in the visual tree and joins the grid's
 * shared clear-all command. It then picks a criterion from the column's attached
 * FilterCriterionType and passes it to SetFilterCriterion. SetFilterCriterion wires the criterion
 * to the grid's filter, carries over saved state and records it in the grid's per-column criteria
 * dictionary. The routed apply and clear commands and the drop-down open state are forwarded to
 * the current criterion, and its FilterApplied event closes the drop-down. Unloaded undoes the
 * registrations and clears the criterion while the grid itself is still loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Galbemex.UI.WPF.Utils;
using System.ComponentModel;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// An interface implemented by classes used as filter criteria,
    /// used to avoid static dependencies to subclases of <see cref="FilterCriterion"/>
    /// </summary>
    public interface IFilterCriterion
    {
        /// <summary>
        /// Clears the filter criterion.
        /// </summary>
        void Clear();

        /// <summary>
        /// Applies the filter expression.
        /// </summary>
        void ApplyFilter();

        /// <summary>
        /// Gets whether the filter contains something.
        /// </summary>
        bool IsActive();

        /// <summary>
        /// Gets ot sets the targeted property.
        /// </summary>
        string PropertyName { get; set; }

        /// <summary>
        /// Sets up the filter criterion.
        /// </summary>
        void SetDataGridFilter(IDataGridFilter value, string propertyName, DataGridColumn column);

        /// <summary>
        /// Occurs after the filter criterion has been applied.
        /// </summary>
        event EventHandler FilterApplied;

        /// <summary>
        /// Loads
        /// </summary>
        void Load(string filterInfo);

        /// <summary>
        /// Saves
        /// </summary>
        string Save();
    }

    /// <summary>
    /// A <see cref="Control"/> that shows a cell in a <see cref="DataGrid"/> that
    /// can be used to filter the shown rows.
    /// </summary>
    public class FilterCell : ContentControl
    {
        /// <summary>
        /// The class binding registered in the static constructor runs this command on the cell,
        /// which calls ApplyFilter on its current criterion if there is one.
        /// </summary>
        public static RoutedUICommand ApplyFilterCommand = new RoutedUICommand();
        /// <summary>
        /// This command is enabled only while the cell has a criterion whose IsActive returns true.
        /// </summary>
        public static RoutedUICommand ClearFilterCommand = new RoutedUICommand();

        /// <summary>
        /// Identifies the <see cref="FilterCriterionTypeProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty FilterCriterionTypeProperty =
            DependencyProperty.RegisterAttached("FilterCriterionType", typeof(FilterCriterionType), typeof(FilterCell), new FrameworkPropertyMetadata(FilterCriterionType.Expression));

        /// <summary>
        /// Identifies the <see cref="FilterCriterionProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty FilterCriterionProperty =
            DependencyProperty.RegisterAttached("FilterCriterion", typeof(IFilterCriterion), typeof(FilterCell));

        /// <summary>
        /// Identifies the <see cref="CustomFilterCriterionProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty CustomFilterCriterionProperty =
            DependencyProperty.Register("CustomFilterCriterion", typeof(object), typeof(FilterCell),
                new FrameworkPropertyMetadata(OnCustomFilterCriterionChanged));

        /// <summary>
        /// Identifies the <see cref="IsFilterExpressionConvertedProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsFilterExpressionConvertedProperty =
            DependencyProperty.RegisterAttached("IsFilterExpressionConverted", typeof(bool), typeof(FilterCell));

        /// <summary>
        /// An attached string-to-string dictionary that can be placed on any DependencyObject; in
        /// this class it is only registered and exposed through its getter and setter.
        /// </summary>
        public static readonly DependencyProperty TranslationDictionaryProperty =
            DependencyProperty.RegisterAttached("TranslationDictionary", typeof(Dictionary<string, string>), typeof(FilterCell));

        /// <summary>
        /// Identifies the <see cref="IsDropDownOpen"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register("IsDropDownOpen",
                typeof(bool), typeof(FilterCell), new FrameworkPropertyMetadata(OnIsDropDownOpenChanged));

        /// <summary>
        /// Class-level bindings make every FilterCell handle both commands with itself as sender,
        /// so the static handlers can cast sender to FilterCell.
        /// </summary>
        static FilterCell()
        {
            CommandManager.RegisterClassCommandBinding(typeof(FilterCell), new CommandBinding(ApplyFilterCommand, OnExecutedApplyFilter));
            CommandManager.RegisterClassCommandBinding(typeof(FilterCell), new CommandBinding(ClearFilterCommand, OnExecutedClearFilter, OnCanExecuteClearFilter));
        }

        /// <summary>
        /// Setup waits for Loaded because the header and grid are found by walking the visual tree,
        /// which exists only once the cell is loaded; Unloaded tears that setup down again.
        /// </summary>
        public FilterCell()
        {
            this.Loaded += HandleFilterCellLoaded;
            this.Unloaded += HandleFilterCellUnloaded;
        }

        /// <summary>
        /// GetColumnFilterCriterion reads this from the column, not from the cell, and gets
        /// Expression when the column never set it.
        /// </summary>
        public static FilterCriterionType GetFilterCriterionType(DependencyObject obj)
        {
            return (FilterCriterionType)obj.GetValue(FilterCriterionTypeProperty);
        }

        public static void SetFilterCriterionType(DependencyObject obj, FilterCriterionType value)
        {
            obj.SetValue(FilterCriterionTypeProperty, value);
        }

        /// <summary>
        /// For the Custom type, the column's attached value is the criterion the cell uses, and
        /// CustomFilterCriterion is bound to it so later assignments reach the cell.
        /// </summary>
        public static IFilterCriterion GetFilterCriterion(DependencyObject obj)
        {
            return (IFilterCriterion)obj.GetValue(FilterCriterionProperty);
        }

        public static void SetFilterCriterion(DependencyObject obj, IFilterCriterion value)
        {
            obj.SetValue(FilterCriterionProperty, value);
        }

        /// <summary>
        /// Gets or sets the CustomFilterCriterion property. This dependency property
        /// holds a custom filter criterion shown in the cell.
        /// </summary>
        public object CustomFilterCriterion
        {
            get { return GetValue(CustomFilterCriterionProperty); }
            set { SetValue(CustomFilterCriterionProperty, value); }
        }

        /// <summary>
        /// Handles changes to the CustomFilterCriterion property.
        /// </summary>
        private static void OnCustomFilterCriterionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FilterCell)d).SetFilterCriterion(e.NewValue);
        }

        /// <summary>
        /// When true on a bound column, FilterCriterion.SetColumn copies the column binding's
        /// converter, parameter and culture into the criterion.
        /// </summary>
        public static bool GetIsFilterExpressionConverted(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsFilterExpressionConvertedProperty);
        }

        public static void SetIsFilterExpressionConverted(DependencyObject obj, bool value)
        {
            obj.SetValue(IsFilterExpressionConvertedProperty, value);
        }

        public static Dictionary<string, string> GetTranslationDictionary(DependencyObject obj)
        {
            return (Dictionary<string, string>)obj.GetValue(TranslationDictionaryProperty);
        }

        public static void SetTranslationDictionary(DependencyObject obj, Dictionary<string, string> value)
        {
            obj.SetValue(TranslationDictionaryProperty, value);
        }

        /// <summary>
        /// Gets or sets the IsDropDownOpen property. This dependency property
        /// indicates if the filter criterion dropdown is open.
        /// </summary>
        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        /// <summary>
        /// Handles changes to the IsDropDownOpen property.
        /// </summary>
        private static void OnIsDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FilterCell)d).OnIsDropDownChanged((bool)e.NewValue);
        }

        /// <summary>
        /// Opening calls Activate and closing calls Deactivate, but only when the current criterion
        /// implements IActivate or IDeactivate; any other criterion is left untouched.
        /// </summary>
        private void OnIsDropDownChanged(bool isDropDownOpen)
        {
            if (!isDropDownOpen)
            {
                var deactivate = _filterCriterion as IDeactivate;

                if (deactivate != null)
                    deactivate.Deactivate();
            }
            else
            {
                var activate = _filterCriterion as IActivate;

                if (activate != null)
                    activate.Activate();
            }
        }

        /// <summary>
        /// Set only through SetFilterCriterion, so this is null before Loaded, and also when the
        /// chosen object does not implement IFilterCriterion.
        /// </summary>
        public IFilterCriterion FilterCriterion
        {
            get
            {
                return _filterCriterion;
            }
        }

        private static void OnExecutedApplyFilter(object sender, ExecutedRoutedEventArgs e)
        {
            var filterCell = (FilterCell)sender;
            filterCell.OnExecutedApplyFilter();
        }

        private static void OnExecutedClearFilter(object sender, ExecutedRoutedEventArgs e)
        {
            var filterCell = (FilterCell)sender;
            filterCell.OnExecutedClearFilter();
        }

        private static void OnCanExecuteClearFilter(object sender, CanExecuteRoutedEventArgs e)
        {
            var filterCell = (FilterCell)sender;
            e.CanExecute = filterCell.CanExecuteClearFilter();
        }

        /// <summary>
        /// Drives the enabled state of ClearFilterCommand: it returns false when there is no
        /// criterion or when the criterion reports nothing to clear.
        /// </summary>
        private bool CanExecuteClearFilter()
        {
            return _filterCriterion != null && _filterCriterion.IsActive();
        }

        private void OnExecutedClearFilter()
        {
            if (_filterCriterion != null)
            {
                _filterCriterion.Clear();
            }
        }

        /// <summary>
        /// This calls ApplyFilter directly, so FilterApplied fires only if the criterion raises it
        /// itself; FilterCriterion raises it from OnApplyFilter, not from ApplyFilter.
        /// </summary>
        private void OnExecutedApplyFilter()
        { 
            if (_filterCriterion != null)
            {
                _filterCriterion.ApplyFilter();
            }
        }

        /// <summary>
        /// Looks up the nearest DataGridColumnHeader ancestor once and caches it. A null result is
        /// not cached, so the lookup repeats, and Unloaded resets the cache so a reload finds the
        /// current parent.
        /// </summary>
        public DataGridColumnHeader AssignedDataGridColumnHeader
        {
            get
            {
                return (_assignedDataGridColumnHeader
                    ?? (_assignedDataGridColumnHeader = TreeHelper.FindVisualParent<DataGridColumnHeader>(this, true)));
            }
        }

        /// <summary>
        /// Uses the same lazy ancestor lookup and cache as the header, and Unloaded resets it as
        /// well.
        /// </summary>
        protected DataGrid AssignedDataGrid
        {
            get
            {
                return (_assignedDataGrid
                    ?? (_assignedDataGrid = TreeHelper.FindVisualParent<DataGrid>(this, true)));
            }
        }

        /// <summary>
        /// Handles mouse down inputs to prevent clicks from activating sort on column.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            // Marking the event handled stops the click from reaching the column header, where it
            // would start a sort.
            e.Handled = true;
        }

        private void HandleFilterCellLoaded(object sender, RoutedEventArgs e)
        {
            // _isLoaded stops handlers from being attached twice if Loaded fires again before
            // Unloaded. Nothing is set up in the designer.
            if (_isLoaded || DesignerProperties.GetIsInDesignMode(this))
                return;

            // Without a header ancestor nothing is set up and _isLoaded stays false, so a later
            // Loaded event tries again.
            if (AssignedDataGridColumnHeader != null)
            {
                AssignedDataGridColumnHeader.IsVisibleChanged += AssignedDataGridColumnHeader_IsVisibleChanged;

                _isLoaded = true;

                //Make the DataGrid clear filters
                var command = AssignedDataGrid.GetClearAllFiltersCommand();
                // The first cell loaded in a grid creates the shared command with its own
                // handlers, and each later cell appends its own, so clear-all reaches every loaded
                // cell of that grid.
                if (command == null)
                {
                    command = new ClearAllFiltersCommand(ClearFilter, ClearFilterCanExecute);
                    AssignedDataGrid.SetClearAllFiltersCommand(command);
                }
                else
                {
                    command.AddHandler(ClearFilter);
                    command.AddCanExecuteHandler(ClearFilterCanExecute);
                }

                // The column name keys the grid's criteria dictionary and must be set before
                // SetFilterCriterion, which skips all dictionary work when it is null or empty.
                _columnName = AssignedDataGridColumnHeader.Column.ColumnName();
                var criterion = GetColumnFilterCriterion();
                SetFilterCriterion(criterion);
            }
        }

        ///<summary>
        /// Can execute the clear filter. Used for external clearing.
        ///</summary>
        ///<returns></returns>
        private bool ClearFilterCanExecute()
        {
            // This is registered on the grid's shared clear-all command and uses the same
            // condition as CanExecuteClearFilter.
            return _filterCriterion != null && _filterCriterion.IsActive();
        }

        ///<summary>
        ///Clear the filter. Used for external clearing.
        ///</summary>
        private void ClearFilter(object obj)
        {
            // This is the handler for the grid's clear-all command, and its parameter is ignored.
            if (_filterCriterion != null)
            {
                _filterCriterion.Clear();
            }
        }

        private object GetColumnFilterCriterion()
        {
            // The criterion depends on the column's type. Combined gets a new
            // CombinedFilterCriterion with distinct values computed. Custom returns whatever is
            // attached to the column. Any value not listed returns null, which leaves the cell
            // with no criterion and no content.
            switch (GetFilterCriterionType(AssignedDataGridColumnHeader.Column))
            {
                case FilterCriterionType.Expression:
                    return new ExpressionFilterCriterion();
                case FilterCriterionType.Auto:
                    return new AutoFilterCriterion();
                case FilterCriterionType.Combined:
                    return new CombinedFilterCriterion() { AreDistinctValuesComputed = true };
                case FilterCriterionType.Custom:
                    var existingCriterion = GetFilterCriterion(AssignedDataGridColumnHeader.Column);
                    // When nothing is attached yet, null is returned for now, and the binding
                    // delivers the criterion later through OnCustomFilterCriterionChanged.
                    if (existingCriterion == null)
                    {
                        Binding binding = new Binding();
                        binding.Path = new PropertyPath(FilterCriterionProperty);
                        binding.Source = AssignedDataGridColumnHeader.Column;
                        BindingOperations.SetBinding(this, FilterCell.CustomFilterCriterionProperty, binding);
                    }
                    return existingCriterion;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Replaces the hosted criterion, so it runs at load time and whenever
        /// CustomFilterCriterion changes.
        /// </summary>
        private void SetFilterCriterion(object criterion)
        {
            var previousCriterion = _filterCriterion;
            // The old criterion is unhooked first so it can no longer close this cell's drop-down.
            if (previousCriterion != null)
                previousCriterion.FilterApplied -= HandleFilterApplied;
            _filterCriterion = (criterion as IFilterCriterion);

            // Without a grid, the object is still shown as content, but it is not wired to a
            // filter, not registered and not subscribed.
            if (_filterCriterion != null && AssignedDataGrid != null)
            {
                var filter = AssignedDataGrid.GetDataGridFilter();
                var propName = AssignedDataGridColumnHeader.Column.PropertyName();

                // The criterion is given its filter, property name and column before any saved
                // state is loaded into it.
                _filterCriterion.SetDataGridFilter(filter, propName, AssignedDataGridColumnHeader.Column);

                if (previousCriterion != null)
                {
                    var previousFilterInfo = previousCriterion.Save();
                    // Null or empty saved state from the previous criterion is not loaded, so an
                    // empty previous criterion does not reset the new one.
                    if (!String.IsNullOrEmpty(previousFilterInfo))
                        _filterCriterion.Load(previousFilterInfo);
                }

                var criteria = AssignedDataGrid.GetFilterCriteria();

                if (!String.IsNullOrEmpty(_columnName))
                {
                    IFilterCriterion previousCriterionFromDictionary = null;
                    // The grid's stored criterion for the same column name is loaded after the
                    // previous one, so its state wins. Unlike the step above, this loads even
                    // empty state.
                    if (criteria.TryGetValue(_columnName, out previousCriterionFromDictionary))
                    {
                        var previousFilterInfo = previousCriterionFromDictionary.Save();
                        _filterCriterion.Load(previousFilterInfo);
                    }

                    // The indexer overwrites, which keeps one criterion per column name in each
                    // grid.
                    criteria[_columnName] = _filterCriterion;
                }

                _filterCriterion.FilterApplied += HandleFilterApplied;
            }

            // Content is set even when the object is null or not an IFilterCriterion, so the cell
            // always displays what it was given.
            Content = criterion;
        }

        private void HandleFilterApplied(object sender, EventArgs e)
        {
            // SetCurrentValue closes the drop-down without replacing any binding on
            // IsDropDownOpen. The change then calls Deactivate through OnIsDropDownChanged.
            this.SetCurrentValue(IsDropDownOpenProperty, false);
        }

        private void AssignedDataGridColumnHeader_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            // A hidden column's criterion is cleared only while the grid is visible, so hiding the
            // whole grid keeps its filters.
            if (!AssignedDataGridColumnHeader.IsVisible && _filterCriterion != null && AssignedDataGrid.IsVisible)
            {
                // Clears the filter when the column is hidden, if the parent datagrid isn't hidden
                _filterCriterion.Clear();
            }
        }

        private void HandleFilterCellUnloaded(object sender, RoutedEventArgs e)
        {
            // Resetting this lets the next Loaded event run the full setup again.
            _isLoaded = false;

            if (AssignedDataGrid == null)
                return;

            var criteria = AssignedDataGrid.GetFilterCriteria();

            // The entry is removed so that a cell loaded later for the same column name does not
            // take over this criterion's state.
            if (!String.IsNullOrEmpty(_columnName))
                criteria.Remove(_columnName);

            if (_filterCriterion != null)
            {
                // The criterion is cleared only if the grid itself is still loaded, so unloading
                // the whole grid leaves the criterion's state in place.
                if (AssignedDataGrid.IsLoaded)
                    _filterCriterion.Clear();
                _filterCriterion.FilterApplied -= HandleFilterApplied;
            }

            if (AssignedDataGridColumnHeader != null)
            {
                AssignedDataGridColumnHeader.IsVisibleChanged -= AssignedDataGridColumnHeader_IsVisibleChanged;
                // Dropping the cached header makes the next lookup find the current parent.
                _assignedDataGridColumnHeader = null;
            }

            var command = AssignedDataGrid.GetClearAllFiltersCommand();
            if (command != null)
            {
                // This cell's handlers are removed so the grid's clear-all command stops calling a
                // detached cell.
                command.RemoveHandler(ClearFilter);
                command.RemoveCanExecuteHandler(ClearFilterCanExecute);
            }
            // The grid cache is reset last because the steps above still read it through
            // AssignedDataGrid.
            _assignedDataGrid = null;
        }

        private DataGrid _assignedDataGrid;
        private DataGridColumnHeader _assignedDataGridColumnHeader;
        /// <summary>
        /// The criterion every command, drop-down change and clear-all call is forwarded to.
        /// </summary>
        private IFilterCriterion _filterCriterion;
        private bool _isLoaded;
        /// <summary>
        /// Taken from the column when the cell loads; when it is null or empty, the cell does not
        /// use the grid's criteria dictionary.
        /// </summary>
        private string _columnName;
    }
}
