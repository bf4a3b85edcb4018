using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// A DataGrid that batches selection updates, reports its selected cells as regions, keeps its
    /// sorting when the items source changes and gives new groups a default expand state.
    /// </summary>
    public class ExtendedDataGrid : DataGrid
    {
        public static readonly DependencyProperty TryPersistSortingProperty = DependencyProperty.Register("TryPersistSorting", typeof(bool), typeof(ExtendedDataGrid), new FrameworkPropertyMetadata(false));

        static ExtendedDataGrid()
        {
            // DataGrid's coercion of ItemsSource clears the sort of the view that is left, so the
            // sort to keep is taken before it.
            var clearSort = ItemsSourceProperty.GetMetadata(typeof(DataGrid)).CoerceValueCallback;
            ItemsSourceProperty.OverrideMetadata(typeof(ExtendedDataGrid), new FrameworkPropertyMetadata(null, (d, value) =>
            {
                var grid = (ExtendedDataGrid)d;
                grid._persistedSort = grid.TryPersistSorting ? grid.Items.SortDescriptions.ToList() : null;
                return clearSort == null ? value : clearSort(d, value);
            }));
        }

        public ExtendedDataGrid()
        {
            ItemContainerGenerator.StatusChanged += (s, e) => ApplyGroupsExpandedDefault(false);
        }

        /// <summary>
        /// Setting it expands or collapses the groups shown now; groups shown later start so.
        /// </summary>
        public GroupsStatus AreGroupsExpandedDefault
        {
            get { return _areGroupsExpandedDefault; }
            set
            {
                _areGroupsExpandedDefault = value;
                ApplyGroupsExpandedDefault(true);
            }
        }

        public bool TryPersistSorting
        {
            get { return (bool)GetValue(TryPersistSortingProperty); }
            set { SetValue(TryPersistSortingProperty, value); }
        }

        public void BeginUpdateSelection()
        {
            BeginUpdateSelectedItems();
        }

        public void EndUpdateSelection()
        {
            EndUpdateSelectedItems();
        }

        public Panel GetRowsPresenter()
        {
            return TreeHelper.GetVisualChild<DataGridRowsPresenter>(this);
        }

        /// <summary>
        /// The display indices of the columns that hold selected cells, as runs of a start index
        /// and a count.
        /// </summary>
        public IList<Tuple<int, int>> GetSelectedColumnsRegions()
        {
            return GetRegions(SelectedCells.Select(c => c.Column.DisplayIndex));
        }

        /// <summary>
        /// The indices in Items of the rows that hold selected cells, as runs of a start index and
        /// a count; the new-item placeholder is left out.
        /// </summary>
        public IList<Tuple<int, int>> GetSelectedItemsRegions()
        {
            var items = SelectedCells.Select(c => c.Item).Where(i => i != CollectionView.NewItemPlaceholder).Distinct();
            return GetRegions(items.Select(i => Items.IndexOf(i)));
        }

        private static IList<Tuple<int, int>> GetRegions(IEnumerable<int> indices)
        {
            var regions = new List<Tuple<int, int>>();
            foreach (var index in indices.Where(i => i >= 0).Distinct().OrderBy(i => i))
            {
                var last = regions.Count - 1;
                if (last >= 0 && regions[last].Item1 + regions[last].Item2 == index)
                {
                    regions[last] = Tuple.Create(regions[last].Item1, regions[last].Item2 + 1);
                }
                else
                {
                    regions.Add(Tuple.Create(index, 1));
                }
            }

            return regions;
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            var sortDescriptions = _persistedSort ?? new List<SortDescription>();
            _persistedSort = null;
            base.OnItemsSourceChanged(oldValue, newValue);

            if (sortDescriptions.Count > 0 && Items.SortDescriptions.Count == 0)
            {
                sortDescriptions.ForEach(sd => Items.SortDescriptions.Add(sd));
            }
        }

        private void ApplyGroupsExpandedDefault(bool allGroups)
        {
            if (AreGroupsExpandedDefault == GroupsStatus.None || Items.Groups == null)
            {
                return;
            }

            foreach (var group in Items.Groups)
            {
                var container = ItemContainerGenerator.ContainerFromItem(group) as GroupItem;
                if (container != null)
                {
                    container.ApplyTemplate();
                    var expander = TreeHelper.GetVisualChild<Expander>(container);
                    if (expander != null && (allGroups || DataGridExtensions.GetIsGroupExpanded(expander) == GroupsStatus.None))
                    {
                        expander.SetValue(DataGridExtensions.IsGroupExpandedProperty, AreGroupsExpandedDefault);
                        expander.SetCurrentValue(Expander.IsExpandedProperty, AreGroupsExpandedDefault == GroupsStatus.Expanded);
                    }
                }
            }
        }

        private GroupsStatus _areGroupsExpandedDefault;
        private List<SortDescription> _persistedSort;
    }
}
