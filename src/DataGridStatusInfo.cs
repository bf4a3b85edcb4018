/*
 * Shows a status line for the enclosing DataGrid that gives how many rows are displayed out of the
 * source total and how many are selected. On load it hooks selection changes and binds the grid's
 * Items.Count into a proxy property. A load, a selection change or any proxy change rebuilds the
 * text. The first non-null items source is checked a single time, and if it is virtualized,
 * bindings to its virtual counts replace the Items.Count binding.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Galbemex.UI.Data;
using Galbemex.UI.WPF.Localization;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class DataGridStatusInfo : TextBlock
    {
        private DataGrid _dataGrid;
        /// <summary>
        /// The proxy properties exist only so that bindings can signal count changes; all three
        /// share one callback that rebuilds the text, and their values are never read.
        /// </summary>
        public static readonly DependencyProperty ItemsCountProxyProperty = DependencyProperty.Register(
            "ItemsCountProxy", typeof(int), typeof(DataGridStatusInfo),
            new FrameworkPropertyMetadata(OnItemsCountProxyChanged));

        public static readonly DependencyProperty VirtualCountProxyProperty = DependencyProperty.Register(
            "VirtualCountProxy", typeof(int), typeof(DataGridStatusInfo),
            new FrameworkPropertyMetadata(OnItemsCountProxyChanged));

        public static readonly DependencyProperty VirtualSourceCountProxyProperty = DependencyProperty.Register(
            "VirtualSourceCountProxy", typeof(int), typeof(DataGridStatusInfo),
            new FrameworkPropertyMetadata(OnItemsCountProxyChanged));

        /// <summary>
        /// Set once a non-null items source has been seen, so the virtual bindings are considered
        /// for that source only.
        /// </summary>
        private bool _bindingsChecked;

        public DataGridStatusInfo()
        {
            Loaded += HandleLoaded;
            Unloaded += HandleUnloaded;
        }

        public int ItemsCountProxy
        {
            get => (int) GetValue(ItemsCountProxyProperty);
            set => SetValue(ItemsCountProxyProperty, value);
        }

        public int VirtualCountProxy
        {
            get => (int) GetValue(VirtualCountProxyProperty);
            set => SetValue(VirtualCountProxyProperty, value);
        }

        public int VirtualSourceCountProxy
        {
            get => (int) GetValue(VirtualSourceCountProxyProperty);
            set => SetValue(VirtualSourceCountProxyProperty, value);
        }

        private static void OnItemsCountProxyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataGridStatusInfo) d).RefreshStatusInfo();
        }

        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            // The owner grid is looked up on each load and kept in a field so the unload handler
            // unhooks the same instance.
            _dataGrid = OwnerGrid;

            _dataGrid.SelectionChanged += HandleSelectionChanged;

            var itemsCountBinding = new Binding("Items.Count");
            itemsCountBinding.Source = _dataGrid;
            BindingOperations.SetBinding(this, ItemsCountProxyProperty, itemsCountBinding);

            RefreshStatusInfo();
        }

        private void HandleSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshStatusInfo();
        }

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            _dataGrid.SelectionChanged -= HandleSelectionChanged;

            BindingOperations.ClearBinding(this, ItemsCountProxyProperty);
        }

        private void RefreshStatusInfo()
        {
            // Runs before counting so that a virtualized source gets bound on the first refresh
            // that sees it.
            CheckVirtualSourceBindings();

            // Gets the source total: a virtualized collection reports VirtualSourceCount, any
            // other ICollection reports its Count, and anything else gives -1 for unknown.
            var sourceCount = new System.Func<object, int>(it =>
                it is IVirtualizedCollection virtualizedCollection
                    ? virtualizedCollection.VirtualSourceCount
                    : it is System.Collections.ICollection collection
                        ? collection.Count
                        : -1)(_dataGrid.ItemsSource);

            // When the source itself gave no count and is a CollectionView, its SourceCollection
            // is tried with the same rules.
            if (sourceCount == -1 && _dataGrid.ItemsSource is CollectionView collectionView)
            {
                sourceCount = new System.Func<object, int>(it =>
                    it is IVirtualizedCollection virtualizedCollection
                        ? virtualizedCollection.VirtualSourceCount
                        : it is System.Collections.ICollection collection
                            ? collection.Count
                            : -1)(collectionView.SourceCollection);
            }

            if (sourceCount > -1)
            {
                // Only counts above 1 take the plural text, so 0 and 1 both use the singular
                // forms.
                var displaysText =
                    LocalizedText.Get(sourceCount > 1 ? TextId.DisplaysXofXPlural : TextId.DisplaysXofXSingular);
                var selectedText =
                    LocalizedText.Get(_dataGrid.SelectedItems.Count > 1
                        ? TextId.SelectedMultipleItems
                        : TextId.SelectedSingleItem);

                // The displayed count is the grid's item count, or VirtualCount for a virtualized
                // source; for example, 20 shown of 500 with 3 selected fills the two localized
                // texts and joins them with ". ".
                var displayCount = _dataGrid.Items.Count;
                if (_dataGrid.ItemsSource is IVirtualizedCollection)
                {
                    displayCount = ((IVirtualizedCollection) _dataGrid.ItemsSource).VirtualCount;
                }

                var statusText = string.Format(displaysText, displayCount, sourceCount) + ". " +
                                 string.Format(selectedText, _dataGrid.SelectedItems.Count);

                Text = statusText;
            }
            else
            {
                // With no countable source, the status line is left blank.
                Text = string.Empty;
            }
        }

        private void CheckVirtualSourceBindings()
        {
            // Skipped until the grid has a source, so a source assigned after loading is still
            // checked once.
            if (_bindingsChecked || _dataGrid.ItemsSource == null)
            {
                return;
            }

            _bindingsChecked = true;

            if (!(_dataGrid.ItemsSource is IVirtualizedCollection))
            {
                return;
            }

            // Binding both virtual counts makes any change to them refresh the text.
            var bindingVirtualCount = new Binding("VirtualCount");
            bindingVirtualCount.Source = _dataGrid.ItemsSource;
            BindingOperations.SetBinding(this, VirtualCountProxyProperty, bindingVirtualCount);

            var bindingVirtualSourceCount = new Binding("VirtualSourceCount");
            bindingVirtualSourceCount.Source = _dataGrid.ItemsSource;
            BindingOperations.SetBinding(this, VirtualSourceCountProxyProperty,
                bindingVirtualSourceCount);

            // The Items.Count binding is then dropped, so for a virtualized source only its
            // virtual counts trigger refreshes.
            BindingOperations.ClearBinding(this, ItemsCountProxyProperty);
        }

        /// <summary>
        /// Walks up the visual tree on every access.
        /// </summary>
        protected DataGrid OwnerGrid => TreeHelper.FindVisualParent<DataGrid>(this, true);
    }
}
