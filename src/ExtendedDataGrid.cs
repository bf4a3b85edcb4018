using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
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
        /// a count.
        /// </summary>
        public IList<Tuple<int, int>> GetSelectedItemsRegions()
        {
            return GetRegions(SelectedCells.Select(c => Items.IndexOf(c.Item)));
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
            var sortDescriptions = TryPersistSorting ? Items.SortDescriptions.ToList() : new List<SortDescription>();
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
    }
}
