/*
 * Computes one summary figure for the grid's current cell selection and shows it as this control's
 * Content. RefreshSummationInfo runs on Loaded and when ParentGrid changes. It finds the grid
 * through the enclosing ContextMenu's PlacementTarget and switches on SummationInfo. Every amount
 * figure comes from GetAmountValues. That method compiles one decimal? selector per visible
 * floating-point column in the selected column regions and applies each selector to every item in
 * the selected row regions. It then stores the resulting array on the enclosing
 * DataGridContextMenu, so other entries in the same menu reuse it instead of recomputing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Globalization;
using System.Windows.Markup;
using Galbemex.UI.WPF.Extensions;
using Galbemex.UI.WPF.Scripting;
using Galbemex.UI.WPF.Utils;
using Expression = System.Linq.Expressions.Expression;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Displays summarization information about selected cells in a DataGrid.
    /// Use the SummationInfo property to pick info to display. Summation info
    /// can be displayed in DataGrid's ContextMenu.
    /// </summary>
    public class DataGridSummationInfo : HeaderedContentControl
    {
        /// <summary>
        /// This property has no change callback, so setting it alone does not update Content; the
        /// figure is recomputed only on Loaded or when ParentGrid changes.
        /// </summary>
        public static readonly DependencyProperty SummationInfoProperty = DependencyProperty.Register("SummationInfo", typeof(SummationInfoType), typeof(DataGridSummationInfo));

        /// <summary>
        /// The callback only triggers a refresh. The grid used for the figures still comes from
        /// OwnerGrid, not from this value.
        /// </summary>
        public static readonly DependencyProperty ParentGridProperty =
            DependencyProperty.Register("ParentGrid", typeof(ExtendedDataGrid), typeof(DataGridSummationInfo),
                new FrameworkPropertyMetadata(OnParentGridChanged));

        private ExtendedDataGrid _ownerGrid;

        public DataGridSummationInfo() : base()
        {
            // Computes the figure when the menu entry is loaded, so it reflects the selection at
            // that moment.
            Loaded += new RoutedEventHandler(HandleLoaded);
        }

        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            RefreshSummationInfo();
        }

        /// <summary>
        /// If no grid is found, Content keeps its previous value. Any SummationInfo value not
        /// handled in the switch shows "-". SetCurrentValue changes the effective value without
        /// replacing a binding or local value on Content.
        /// </summary>
        internal void RefreshSummationInfo()
        {
            SummationInfoType info = SummationInfo;
            var grid = OwnerGrid;
            if (grid == null) { return; }

            string summationContent = "-";
            switch (info)
            {
                case SummationInfoType.CellsCount:
                    // Counts selected cells in visible columns without reading their values, so
                    // text cells count too. The count is formatted with the invariant culture.
                    summationContent = grid.SelectedCells.Count(c => c.IsValid && c.Column.Visibility == Visibility.Visible).ToString(CultureInfo.InvariantCulture);
                    break;

                case SummationInfoType.AmountCellsCount:
                    summationContent = GetAmountCellsCount(grid);
                    break;

                case SummationInfoType.AmountTotal:
                    summationContent = GetAmountTotal(grid);
                    break;

                case SummationInfoType.AmountMaximum:
                    summationContent = GetAmountMaximum(grid);
                    break;

                case SummationInfoType.AmountMinimum:
                    summationContent = GetAmountMinimum(grid);
                    break;

                case SummationInfoType.AmountAverage:
                    summationContent = GetAmountAverage(grid);
                    break;
            }

            SetCurrentValue(ContentProperty, summationContent);
        }

        /// <summary>
        /// Resolved on every access from the nearest ContextMenu ancestor's PlacementTarget. The
        /// result is null outside a context menu or when the menu was opened on something other than
        /// an ExtendedDataGrid, and RefreshSummationInfo then leaves Content unchanged.
        /// </summary>
        protected ExtendedDataGrid OwnerGrid
        {
            get
            {
                var contextMenu = TreeHelper.FindVisualParent<ContextMenu>(this, true);
                return contextMenu?.PlacementTarget as ExtendedDataGrid;
            }
        }



        /// <summary>
        /// SummationInfoType to display.
        /// </summary>
        public SummationInfoType SummationInfo
        {
            get { return (SummationInfoType)GetValue(SummationInfoProperty); }
            set { SetValue(SummationInfoProperty, value); }
        }



        /// <summary>
        /// Gets or sets the ParentGrid property.
        /// </summary>
        public ExtendedDataGrid ParentGrid
        {
            get { return (ExtendedDataGrid)GetValue(DataGridSummationInfo.ParentGridProperty); }
            set { SetValue(DataGridSummationInfo.ParentGridProperty, value); }
        }

        /// <summary>
        /// ParentGridProperty property changed handler.
        /// </summary>
        /// <param name="d">DataGridSummationInfo that changed its ParentGrid.</param>
        /// <param name="e">DependencyPropertyChangedEventArgs.</param>
        private static void OnParentGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGridSummationInfo target = (DataGridSummationInfo)d;

            target.RefreshSummationInfo();
        }

        /// <summary>
        /// "N2" formats with the current culture and rounds to two decimals. For example, amounts
        /// {1.5, 2.25} average 1.875, which shows as "1.88" in en-US. An empty selection shows "-".
        /// The Min, Max and Sum variants below follow the same pattern.
        /// </summary>
        private string GetAmountAverage(ExtendedDataGrid dataGrid)
        {
            var amounts = GetAmountValues(dataGrid);
            return (amounts.Length > 0 ? amounts.Average().ToString("N2") : "-");
        }

        private string GetAmountMinimum(ExtendedDataGrid dataGrid)
        {
            var amounts = GetAmountValues(dataGrid);
            return (amounts.Length > 0 ? amounts.Min().ToString("N2") : "-");
        }

        private string GetAmountMaximum(ExtendedDataGrid dataGrid)
        {
            var amounts = GetAmountValues(dataGrid);
            return (amounts.Length > 0 ? amounts.Max().ToString("N2") : "-");
        }

        private string GetAmountTotal(ExtendedDataGrid dataGrid)
        {
            var amounts = GetAmountValues(dataGrid);
            return (amounts.Length > 0 ? amounts.Sum().ToString("N2") : "-");
        }

        /// <summary>
        /// Unlike the other amount figures, an empty selection yields "0" rather than "-".
        /// </summary>
        private string GetAmountCellsCount(ExtendedDataGrid dataGrid)
        {
            var amounts = GetAmountValues(dataGrid);
            return amounts.Length.ToString();
        }

        // Select only valid numeric cells (in a rectangular selection) delegating calculation to the linq functions.
        // Cell values are read through compiled expressions built from the property name (or path).
        private decimal[] GetAmountValues(ExtendedDataGrid dataGrid)
        {
            // The enclosing menu holds the cached array. A non-null cache is returned as is,
            // without checking whether the selection changed since it was filled.
            var dataGridDataModel = TreeHelper.FindVisualParent<DataGridContextMenu>(this, true);

            if (dataGridDataModel.SelectedAmountValues != null)
                return dataGridDataModel.SelectedAmountValues;

            decimal[] amountValues = {};
            // Items are described by the collection behind the grid's integrated filter, while the
            // values are later read from dataGrid.Items.
            System.ComponentModel.ICollectionView dataSource = (dataGrid.GetDataGridFilter() as DataGridIntegratedFilter).DataSource;
            Type itemType = dataSource.GetItemType(true);
            // This early return skips the cache write at the end, so the type lookup repeats on
            // every call while it stays null.
            if (itemType == null)
                return amountValues; // empty resultset

            // Virtualized collection may provide better type information
            if (dataSource is Galbemex.UI.Data.IVirtualizedCollection)
            {
                Type virtualizedItemType = (dataSource as Galbemex.UI.Data.IVirtualizedCollection).ItemType;
                // The virtualized collection's type replaces the detected type only when that type
                // is plain object.
                if (itemType == typeof(Object))
                    itemType = virtualizedItemType;
            }

            // Collect the item properties known to the collection.
            ReadOnlyCollection<ItemPropertyInfo> itemProperties = null;
            // When the collection exposes item properties, they are passed to the parser to help
            // resolve property names.
            IItemProperties dataModelItemProperties = dataSource as IItemProperties;
            if (dataModelItemProperties != null)
                itemProperties = dataModelItemProperties.ItemProperties;
            var parameter = Expression.Parameter(itemType);
            var highestPropertyExpressions = new List<Expression>();
            foreach (var cr in dataGrid.GetSelectedColumnsRegions())
            {
                // Each column region is a start display index (Item1) and a column count (Item2).
                // For example, (2, 3) visits display indices 2, 3 and 4.
                for (int i = 0; i < cr.Item2; i++)
                {
                    System.Windows.Controls.DataGridColumn column = dataGrid.ColumnFromDisplayIndex(i + cr.Item1);

                    // NOTE: do not use HintProperty, we must check All data, not just sample
                    string propertyName = DataGridColumnExtensions.GetAmountProperty(column);
                    if (string.IsNullOrEmpty(propertyName))
                    {
                        propertyName = DataGridColumnExtensions.ClipboardPropertyPath(column);
                        if (string.IsNullOrEmpty(propertyName))
                            propertyName = DataGridColumnExtensions.PropertyName(column);
                    }
                    // Hidden columns and columns with no resolvable name contribute nothing.
                    if (column.Visibility == Visibility.Visible && !string.IsNullOrEmpty(propertyName))
                    {
                        // propertyname might be a path ending with a functioncall, just skip those
                        Expression highestPropertyExpression = ExpressionParser.GenerateProperty(parameter, propertyName, itemProperties, false);

                        // A null expression means the name could not be turned into a property
                        // access, and the column is skipped.
                        if (highestPropertyExpression != null)
                        {
                            // Columns whose resolved type IsFloatingPointType rejects, such as
                            // text columns, add no selector.
                            if (ExpressionParser.IsFloatingPointType(highestPropertyExpression.Type))
                            {
                                // Promote to nullable decimal
                                highestPropertyExpression = ExpressionParser.PromoteExpression(highestPropertyExpression, typeof(decimal?), false, null);
                                if (highestPropertyExpression != null)
                                    highestPropertyExpressions.Add(highestPropertyExpression);
                            }
                        }
                    }
                }
            }
            if (highestPropertyExpressions.Count > 0)
            {
                var valueSelectors = new List<Func<object, decimal?>>();
                // Each lambda takes an untyped item, casts it to itemType into the block-scoped
                // parameter variable, and then evaluates the property expression against it.
                var dataItemsParameter = Expression.Parameter(typeof(object));
                foreach (Expression exp in highestPropertyExpressions)
                {
                    var lambda = Expression.Lambda<Func<object, decimal?>>(
                    Expression.Block(new[] { parameter }, Expression.Assign(parameter, Expression.Convert(dataItemsParameter, itemType)), exp), dataItemsParameter);
                    // Compilation happens once per cache miss, not once per row.
                    valueSelectors.Add(lambda.Compile());
                }

                // Each row region is a start index into dataGrid.Items (Item1) and a row count
                // (Item2).
                IList<Tuple<int, int>> selectedItemRegions = dataGrid.GetSelectedItemsRegions();
                List<decimal> decimalValues = new List<decimal>();
                foreach (var ir in selectedItemRegions)
                {
                    for (int rowIndex = 0; rowIndex < ir.Item2; rowIndex++)
                    {
                        int itemIndex = (ir.Item1 + rowIndex);
                        object record = dataGrid.Items[itemIndex];
                        foreach (var valueSelector in valueSelectors)
                        {
                            // One entry is produced per row and qualifying column. For example,
                            // two selected rows over one double column give two amounts, or one
                            // amount if a row holds null.
                            decimal? value = valueSelector(record);
                            // Null amounts are left out, so they affect neither the count nor the
                            // average.
                            if (value != null)
                                decimalValues.Add((decimal)value);
                        }
                    }
                }
                amountValues = decimalValues.ToArray();
            }

            // An empty array is cached too. Later calls return it without rescanning the
            // selection, because only a null cache triggers recomputation.
            dataGridDataModel.SelectedAmountValues = amountValues;

            return amountValues;
        }
    }
}
