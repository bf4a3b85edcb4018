/*
 * Shows one summary cell per column of the owning DataGrid beneath a bottom-level row group. When
 * Item is set to a group, each column's GroupStatisticOption formula runs over the group's rows,
 * and the result passes through the column binding's converter. That converted result is cached in
 * the option for that group, and one DataGridStatistics entry per column becomes the ItemsSource.
 * The entries act as their own containers inside a DataGridStatisticsPanel, and after the template
 * is applied a callback placed on the rows presenter lets it force that panel to re-layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections;
using System.Windows.Media;
using System.Windows.Data;
using System.Collections.Specialized;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Presents the group statistics of a GroupItem.
    /// </summary>
    public class DataGridStatisticsPresenter : ItemsControl
    {
        /// <summary>
        /// Setting Item rebuilds the statistics row; a null value leaves the current ItemsSource
        /// unchanged.
        /// </summary>
        public static readonly DependencyProperty ItemProperty =
            DependencyProperty.Register("Item", typeof(object), typeof(DataGridStatisticsPresenter), new FrameworkPropertyMetadata(null, OnItemChanged));
        public object Item
        {
            get
            {
                return GetValue(ItemProperty);
            }
            set
            {
                SetValue(ItemProperty, value);
            }
        }

        private object _item;

        private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGridStatisticsPresenter presenter = (DataGridStatisticsPresenter)d;
            presenter.HandleOnItemChanged(e.OldValue, e.NewValue);
        }
        /// <summary>
        /// Runs only once the owning DataGrid is found and the new item is a bottom-level group, so
        /// parent groups get no figures. Every column yields one entry, even without a formula, so
        /// entry i lines up with column i. Values is keyed by the group object, so showing the same
        /// group again reuses the stored figure instead of rerunning the formula.
        /// </summary>
        protected virtual void HandleOnItemChanged(object oldItem, object newItem)
        {
            if (Columns != null && newItem != null)
            {
                List<DataGridStatistics> statistics = new List<DataGridStatistics>();
                CollectionViewGroup group = newItem as CollectionViewGroup;

                if (group == null || !group.IsBottomLevel)
                    return;

                foreach (DataGridColumn column in this.Columns)
                {
                    DataGridStatistics statistic = new DataGridStatistics();
                    statistic.Column = column;
                    GroupStatisticOption option = column.GetGroupStatistics();
                    if (option != null && option.Formula != null)
                    {
                        object value;
                        NameValue nameValue;
                        if (!option.Values.TryGetValue(newItem, out value))
                        {
                            // The group is used directly when it is enumerable; otherwise its
                            // Items collection feeds the formula.
                            IEnumerable collection = group as IEnumerable;
                            if (collection == null) collection = group.Items;
                            value = option.GroupStatisticsFormula(collection);


                            // The converter runs before caching with string as the target type, so
                            // the cache holds the display value; without a converter the raw
                            // formula result is cached.
                            Binding bind = GetBinding(column);
                            if (bind != null && bind.Converter != null)
                            {
                                value = bind.Converter.Convert(value, typeof(string), bind.ConverterParameter, bind.ConverterCulture);
                            }
                            
                            option.Values[newItem] = value;
                        }
                        // A new NameValue is built on every call, so the option's current
                        // DisplayName is shown even when the value comes from the cache.
                        nameValue = new NameValue();
                        nameValue.Value = value;
                        nameValue.Name = option.DisplayName;
                        statistic.Content = nameValue;
                    }
                    statistics.Add(statistic);
                }
                this.ItemsSource = statistics;
            }
        }

        /// <summary>
        /// Bound columns give their Binding and other columns fall back to ClipboardContentBinding;
        /// a MultiBinding or other non-Binding yields null, so no converter is applied.
        /// </summary>
        private System.Windows.Data.Binding GetBinding(DataGridColumn column)
        {
            DataGridBoundColumn boundColumn = column as DataGridBoundColumn;
            if (boundColumn != null)
            {
                return boundColumn.Binding as System.Windows.Data.Binding;
            }
            return column.ClipboardContentBinding as System.Windows.Data.Binding;

        }

        public UIElement RowsPresenter
        {
            get { return (UIElement)GetValue(RowsPresenterProperty); }
            set { SetValue(RowsPresenterProperty, value); }
        }

        public static readonly DependencyProperty RowsPresenterProperty =
            DependencyProperty.Register("RowsPresenter", typeof(UIElement), typeof(DataGridStatisticsPresenter));

        /// <summary>
        /// Attached property holding the callback that AddResizer places on the rows presenter so
        /// it can ask this presenter to re-layout its cells.
        /// </summary>
        public static readonly DependencyProperty ResizerElementProperty =
            DependencyProperty.RegisterAttached("ResizerElement", typeof(Action), typeof(DataGridStatisticsPresenter));
        public static Action GetResizerElement(DependencyObject obj)
        {
            return (Action)obj.GetValue(ResizerElementProperty);
        }
        public static void SetResizerElement(DependencyObject obj, Action value)
        {
            obj.SetValue(ResizerElementProperty, value);
        }

        /// <summary>
        /// Every instance lays entries out with DataGridStatisticsPanel, takes no keyboard focus
        /// and recycles containers when virtualizing.
        /// </summary>
        static DataGridStatisticsPresenter()
        {
            ItemsPanelProperty.OverrideMetadata(typeof(DataGridStatisticsPresenter), new FrameworkPropertyMetadata(new ItemsPanelTemplate(new FrameworkElementFactory(typeof(DataGridStatisticsPanel)))));
            FocusableProperty.OverrideMetadata(typeof(DataGridStatisticsPresenter), new FrameworkPropertyMetadata(false));
            VirtualizingStackPanel.VirtualizationModeProperty.OverrideMetadata(typeof(DataGridStatisticsPresenter), new FrameworkPropertyMetadata(VirtualizationMode.Recycling));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.AddResizer();
        }

        private static object OnCoerceHeight(DependencyObject d, object baseValue)
        {
            return baseValue;
        }
        private static object OnCoerceMinHeight(DependencyObject d, object baseValue)
        {
            return baseValue;
        }
        /// <summary>
        /// Entries built in HandleOnItemChanged serve as their own containers; any other item gets
        /// a new DataGridStatistics wrapper.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is DataGridStatistics;
        }

        internal bool IsItemItsOwnContainerInternal(object item)
        {
            return this.IsItemItsOwnContainerOverride(item);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataGridStatistics();
        }

        /// <summary>
        /// RowsPresenter must be set before the template is applied, otherwise no presenter is
        /// found and no callback is attached.
        /// </summary>
        private void AddResizer()
        {
            var header = TreeHelper.FindChild<CustomDataGridRowsPresenter>(RowsPresenter, null);
            if (header != null)
            {
                SetResizerElement(header, new Action(() => { InvalidateDataGridCellsPanelMeasureAndArrange(); }));
            }
        }
        /// <summary>
        /// Column changes are passed on only when ItemsSource is a MultipleCopiesCollection; for
        /// any other source nothing happens.
        /// </summary>
        protected internal virtual void OnColumnsChanged(ObservableCollection<DataGridColumn> columns, NotifyCollectionChangedEventArgs e)
        {
            MultipleCopiesCollection copies = ItemsSource as MultipleCopiesCollection;
            if (copies != null)
            {
                copies.MirrorCollectionChange(e);
            }
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
        }
        /// <summary>
        /// Reading InternalItemsHost resolves and caches the panel, so the field is non-null when
        /// used on the next lines.
        /// </summary>
        internal void InvalidateDataGridCellsPanelMeasureAndArrange()
        {
            if (InternalItemsHost != null)
            {
                this._internalItemsHost.InvalidateMeasure();
                this._internalItemsHost.InvalidateArrange();
            }
        }

        /// <summary>
        /// Invalidates only when the flag matches this presenter's IsVirtualizing setting.
        /// </summary>
        private void InvalidateDataGridCellsPanelMeasureAndArrange(bool withColumnVirtualization)
        {
            if (withColumnVirtualization == VirtualizingPanel.GetIsVirtualizing(this))
            {
                this.InvalidateDataGridCellsPanelMeasureAndArrange();
            }
        }
        /// <summary>
        /// Finds the DataGridStatisticsPanel in the visual tree on first use and caches it; while
        /// none is found, every read searches again.
        /// </summary>
        internal Panel InternalItemsHost
        {
            get { return _internalItemsHost ?? (_internalItemsHost = TreeHelper.GetVisualChild<DataGridStatisticsPanel>(this)); }
            set { _internalItemsHost = value; }
        }
        private Panel _internalItemsHost;

        internal void ScrollCellIntoView(int index)
        {
            var panel = InternalItemsHost as DataGridCellsPanel;
        }
        /// <summary>
        /// Found among the visual ancestors and cached once found; while no DataGrid ancestor
        /// exists it stays null and is searched again next time.
        /// </summary>
        DataGrid DataGridOwner
        {
            get
            {
                if (_dataGridOwner == null)
                {
                    _dataGridOwner = Utils.TreeHelper.FindVisualParent<DataGrid>(this, true);
                }
                return _dataGridOwner;
            }
        }
        private DataGrid _dataGridOwner;
        /// <summary>
        /// Null when no owning DataGrid is found, which makes HandleOnItemChanged do nothing.
        /// </summary>
        ObservableCollection<DataGridColumn> Columns
        {
            get
            {
                DataGrid dataGrid = DataGridOwner;
                if (dataGrid == null)
                {
                    return null;
                }
                return dataGrid.Columns;
            }
        }
    }
}
