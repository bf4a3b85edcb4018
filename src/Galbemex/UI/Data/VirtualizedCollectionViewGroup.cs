/*
 * Builds a tree of group nodes for a virtualized collection view and loads their contents only
 * when first needed. The root has no parent. Inner nodes hold subgroups built for the next group
 * description, and bottom-level nodes hold a VirtualList whose pages are fetched on demand. The
 * collection view and the data provider are found by walking up to the root. Page requests from
 * the VirtualList enter QueryItems, become queued AsyncQueryInfo objects, and finish through the
 * AsyncOn callbacks, which fill the list and report to the view only while the tree is still
 * connected. Two index spaces are mapped: global indexes count only data items, while linear
 * indexes count display rows, including one header row per non-root group and only the contents of
 * expanded groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows;

namespace Galbemex.UI.Data
{
    public abstract class VirtualizedCollectionViewGroup : NewCollectionViewGroupInternal, IEnumerable
    {
        private VirtualizedCollectionViewGroup _parent;
        /// <summary>
        /// Global index of this group's first item; it is added to local positions to turn them
        /// into global ones.
        /// </summary>
        private int _startGlobalIndex;

        private VirtualizedCollectionViewBase _collectionView;
        private int _level;
        private bool _isBottomLevel;
        private int _virtualItemCount;
        /// <summary>
        /// Created lazily. For bottom-level groups it is the VirtualList placed inside the base
        /// ProtectedItems; for other groups it is ProtectedItems itself, filled with subgroups.
        /// </summary>
        private IList _protectedVirtualItems;
        private IList _virtualItems;
        /// <summary>
        /// Queries queued but not yet finished. They are used to skip a duplicate request for the
        /// same start index and to abort pages the list no longer needs.
        /// </summary>
        private List<AsyncQueryInfo> _pendingQueries = new List<AsyncQueryInfo>();
        private AsyncQueryInfo _currentQuery;
        private bool _isExpanded;

        internal abstract int QueryItemCount();

        /// <summary>
        /// Cached count of display rows; -1 marks it stale, and LinearCount then recalculates it.
        /// </summary>
        int _linearCount;
        bool _needsRefresh;

        protected VirtualizedCollectionViewGroup(object name, int initialItemsCount, int startGlobalIndex, VirtualizedCollectionViewGroup parent, int level, bool isBottomLevel) : base(name)
        {
            _startGlobalIndex = startGlobalIndex;
            _parent = parent;
            _level = level;
            _isBottomLevel = isBottomLevel;
            _virtualItemCount = initialItemsCount;
            _linearCount = -1;

            // Only non-root groups take the view-wide expansion default. When AllGroupsExpanded is
            // null each group starts collapsed. Setting it to true here also loads the group's
            // children at once, because the setter calls EnsureProtectedVirtualItems.
            if (parent != null)
            {
                if (parent.CollectionView.AllGroupsExpanded != null)
                {
                    IsExpanded = parent.CollectionView.AllGroupsExpanded.Value;
                }
            }
        }

        public int ItemCount => VirtualItemCount;

        public ReadOnlyObservableCollection<object> Items
        {
            get
            {
                if (_virtualItems == null)
                {
                    EnsureProtectedVirtualItems();
                    // Shares the _virtualItems cache with VirtualItems; here the base Items
                    // wrapper is stored, which reads through ProtectedItems and so sees the
                    // swapped-in VirtualList or the subgroups.
                    _virtualItems = base.Items;
                }

                return (ReadOnlyObservableCollection<object>)_virtualItems;
            }
        }

        public int VirtualItemCount
        {
            get => _virtualItemCount;
            protected set
            {
                _virtualItemCount = value;

                // Only bottom-level groups keep their count in a VirtualList. If the list does not
                // exist yet, it is created now and picks up the new count from _virtualItemCount,
                // which was assigned first.
                if (_isBottomLevel)
                {
                    if (_protectedVirtualItems == null)
                    {
                        EnsureProtectedVirtualItems();
                    }
                    else
                    {
                        ((VirtualList)_protectedVirtualItems).SetVirtualCount(value);
                    }
                }
            }
        }

        public int LinearCount
        {
            get
            {
                if (_linearCount == -1)
                {
                    //if the group is expanded, then its items are displayed
                    //if it is not expanded, then no further items are shown from it
                    int localCount = _parent == null ? 0 : 1;

                    if (_isExpanded)
                    {
                        if (_isBottomLevel)
                        {
                            localCount += VirtualItemCount;
                        }
                        else
                        {
                            // Reading VirtualItems here may load the subgroups first.
                            foreach (VirtualizedCollectionViewGroup cvg in VirtualItems)
                            {
                                //add the count of its sub-items
                                localCount += cvg.LinearCount;
                            }
                        }
                    }

                    // Stays cached until ResetLinearCount marks it stale.
                    _linearCount = localCount;
                }

                return _linearCount;
            }
        }

        public override bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                //RootGroup.IsExpanded is never changed
                if (_parent != null)
                {
                    if (value != _isExpanded)
                    {
                        _isExpanded = value;

                        // Loads the children the first time the group is toggled, so the group can
                        // then answer counts and index lookups.
                        EnsureProtectedVirtualItems();

                        OnPropertyChanged(new PropertyChangedEventArgs("IsExpanded"));
                    }
                }
            }
        }

        public IList VirtualItems
        {
            get
            {
                if (_virtualItems == null)
                {
                    EnsureProtectedVirtualItems();

                    // A subgroup list that is an ObservableCollection<object> is wrapped
                    // read-only; any other list is returned as it is.
                    _virtualItems = _protectedVirtualItems is ObservableCollection<object> observable ?
                        (IList)new ReadOnlyObservableCollection<object>(observable) :
                        _protectedVirtualItems;
                }

                return _virtualItems;
            }
        }

        public override bool IsBottomLevel => _isBottomLevel;

        internal bool IsConnected => GetIsConnected();

        /// <summary>
        /// A non-root group is connected only if every ancestor is; the chain ends at the root,
        /// whose override decides.
        /// </summary>
        protected virtual bool GetIsConnected()
        {
            return _parent != null && _parent.GetIsConnected();
        }

        internal void ResetLinearCount()
        {
            // Each parent sums its children's linear counts, so every ancestor's cache must be
            // cleared as well; the chain stops at the root.
            _linearCount = -1;

            //chain the reset
            if (_parent != null)
            {
                _parent.ResetLinearCount();
            }
        }

        /// <summary>
        /// Creates the children once, on first use; later calls return at once.
        /// </summary>
        private void EnsureProtectedVirtualItems()
        {
            if (_protectedVirtualItems != null)
            {
                return;
            }

            if (_isBottomLevel)
            {
                // The VirtualList replaces the storage of the base ProtectedItems, so that the
                // base Items and ItemCount see the virtual entries.
                _protectedVirtualItems = CreateNewVirtualList();
                SetVirtualizedList((IList<object>)_protectedVirtualItems);
                return;
            }

            // Example: with two group descriptions, the root (level -1) builds level 0 subgroups,
            // which are not bottom level, and each level 0 group builds level 1 subgroups, which
            // are bottom level. At least nextLevel + 1 group descriptions must exist.
            int totalLevelsCount = CollectionView.GroupDescriptions.Count;
            int nextLevel = _level + 1;
            GroupDescription subGroupBy = CollectionView.GroupDescriptions[nextLevel];
            bool nextLevelIsBottom = nextLevel == (totalLevelsCount - 1);

            QuerySubCollectionViewGroupList(ProtectedItems, subGroupBy, nextLevel, nextLevelIsBottom);

            _protectedVirtualItems = ProtectedItems;
        }

        protected abstract void QuerySubCollectionViewGroupList(IList list, GroupDescription subGroupBy, int nextLevel, bool nextLevelIsBottom);

        private void SetVirtualizedList(IList<object> list)
        {
            // Since the List description don't allow to change the collection or entries in the most recent releases, we cannot
            // implement a set method for the entries in the ProtectedItems collection. So one option is to use introspection and replace the "items" list.
            // It's not bullet proof since it could depend on the .NET Framework implementation - this works in the current version of .NET.
            // Another alternative is to create a new ProtectedItems collection, fill it with the vitualized entries and clear the original collection.
            
            var itemsField = typeof(Collection<object>).GetField("items", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (itemsField != null)
                itemsField.SetValue(ProtectedItems, list);

            // Keeps the base group's item count equal to the list's count, since swapping the
            // field raises no change notification.
            ProtectedItemCount = list.Count;
        }

        private VirtualList CreateNewVirtualList()
        {
            // The provider is always taken from the root group, and the list calls back into this
            // group for counts, page loads and item requests.
            var databaseProvider = CollectionView.RootGroup.GetDataProvider();
            return new VirtualList(databaseProvider, _virtualItemCount)
            {
                CountFunc = QueryItemCount,
                LoadItems = QueryItems,
                ItemRequested = OnItemRequested
            };
        }

        private void OnItemRequested(int index)
        {
            // Converts the local index to a global one; for example, local 5 in a group starting
            // at 120 becomes 125.
            CollectionView.LastRequiredIndex = index + StartGlobalIndex;
        }

        protected virtual void QueryItems(int startIndex, int length)
        {
            IDataProvider databaseProvider = GetDataProvider();

            // A live pending query with the same start index means this page is already being
            // fetched, so no second query is made.
            bool isNewQuery = true;
            foreach (AsyncQueryInfo q in _pendingQueries)
            {
                if (!q.ShouldAbort && q.StartIndex == startIndex)
                {
                    isNewQuery = false;
                    break;
                }
            }

            if (databaseProvider != null && isNewQuery)
            {
                var vl = (VirtualList)_protectedVirtualItems;

                //let's cache the new query
                var groupInfo = new AsyncQueryInfo(CollectionView.Dispatcher,
                    AsyncOnBeginQuery,
                    AsyncOnAbortQuery,
                    AsyncOnEndQuery,
                    AsyncOnQueryError,
                    AsyncOnAborted,
                    startIndex,
                    length);


                //let's abort all other queries for the same group
                //whose pages are no longer needed
                var currentQueries = new List<AsyncQueryInfo>(_pendingQueries);

                // Iterates over a copy, so the loop is unaffected if abort callbacks remove
                // entries from _pendingQueries.
                foreach (var q in currentQueries)
                {
                    if (!q.ShouldAbort)
                    {
                        // Queries whose pages the VirtualList no longer needs are aborted before
                        // the new query is added.
                        if (!vl.IsPageNeeded(q.StartIndex))
                        {
                            q.AbortQuery();
                        }
                    }
                }

                _pendingQueries.Add(groupInfo);

                //notify for GUI
                if (IsConnected)
                {
                    // The flag tells the view whether the list still has a pending page.
                    CollectionView.OnQueryBegin(vl.PendingPageIndex > -1);
                }

                // The flag passed is false while the view is selecting all items.
                groupInfo.QueueQuery(!CollectionView.IsSelectingAll);
            }
        }

        /// <summary>
        /// Aborted, aborting and failed queries all end the same way: the query is disposed,
        /// dropped from the pending list, and a connected view is told that the query ended without
        /// data.
        /// </summary>
        protected virtual void AsyncOnAborted(AsyncQueryInfo obj)
        {
            obj.Dispose();
            _pendingQueries.Remove(obj);

            if (IsConnected)
            {
                CollectionView.OnQueryEnd(false);
            }
        }

        protected virtual void AsyncOnQueryError(AsyncQueryInfo obj)
        {
            obj.Dispose();
            _pendingQueries.Remove(obj);

            if (IsConnected)
            {
                CollectionView.OnQueryEnd(false);
            }
        }

        protected virtual void AsyncOnEndQuery(AsyncQueryInfo arg1, object[] arg2)
        {
            // The loaded items are written into the VirtualList at the query's StartIndex even
            // when the tree is disconnected. Only a connected group clears NeedsRefresh and
            // reports success to the view.
            _pendingQueries.Remove(arg1);

            var vList = (VirtualList)_protectedVirtualItems;
            vList.FillItems(arg1.StartIndex, arg2);

            if (IsConnected)
            {
                vList.NeedsRefresh = false;

                CollectionView.OnQueryEnd(true);
            }
        }

        protected virtual void AsyncOnAbortQuery(AsyncQueryInfo obj)
        {
            obj.Dispose();
            _pendingQueries.Remove(obj);

            if (IsConnected)
            {
                CollectionView.OnQueryEnd(false);
            }
        }

        protected virtual void AsyncOnBeginQuery(AsyncQueryInfo obj)
        {
            // A query that starts after the tree was replaced requests nothing from the provider.
            // Otherwise the list's NeedsRefresh flag is copied into _needsRefresh before the fetch
            // begins.
            if (IsConnected)
            {
                var vList = (VirtualList)_protectedVirtualItems;
                if (vList != null) if (vList.NeedsRefresh) _needsRefresh = true;

                GetDataProvider().OnQueryData(this, obj);
            }
        }

        protected virtual IDataProvider GetDataProvider()
        {
            // Walks up to the root, which overrides this method to return its own provider.
            return _parent.GetDataProvider();
        }

        public IEnumerator GetLeafEnumerator()
        {
            return null;
        }

        internal int Level => _level;

        internal VirtualizedCollectionViewBase CollectionView
        {
            get
            {
                // Cached on first use and resolved by walking up to the root, which overrides
                // GetCollectionView.
                if (_collectionView == null)
                {
                    _collectionView = GetCollectionView();
                }
                return _collectionView;
            }
        }

        protected virtual VirtualizedCollectionViewBase GetCollectionView()
        {
            return _parent != null ? _parent.CollectionView : null;
        }

        internal int StartGlobalIndex => _startGlobalIndex;

        internal VirtualizedCollectionViewGroup Parent => _parent;

        /// <summary>
        /// Maps a global item index to the bottom-level group that holds it and applies function to
        /// the local index there. Example: with subgroups of 3 and 5 items, index 4 is not below 3,
        /// so it becomes 1 and the second subgroup handles local index 1. Headers and expansion
        /// state are ignored here. An index past all subgroups throws ArgumentOutOfRangeException.
        /// </summary>
        private object OperateOnGlobalIndex(int index, Func<int, VirtualizedCollectionViewGroup, object> function)
        {
            EnsureProtectedVirtualItems();

            if (IsBottomLevel)
            {
                return function(index, this);
            }

            int cnt = _protectedVirtualItems.Count;

            for (int i = 0; i < cnt; i++)
            {
                VirtualizedCollectionViewGroup cvg = _protectedVirtualItems[i] as VirtualizedCollectionViewGroup;
                if (cvg == null) throw new InvalidOperationException("Sub-group cannot be null.");

                int localCount = cvg.VirtualItemCount;
                if (index < localCount)
                {
                    return cvg.OperateOnGlobalIndex(index, function);
                }
                index -= localCount;
            }

            throw new ArgumentOutOfRangeException(nameof(index));
        }

        internal object GetItemAtGlobalIndex(int globalIndex)
        {
            Func<int, VirtualizedCollectionViewGroup, object> possibilities =
                new Func<int, VirtualizedCollectionViewGroup, object>((localIndex, cvg) =>
                {
                    return cvg._protectedVirtualItems[localIndex];
                });

            return OperateOnGlobalIndex(globalIndex, possibilities);
        }

        /// <summary>
        /// Searches only children that are already loaded and returns -1 when the item is in none
        /// of them. A bottom-level group adds its StartGlobalIndex to the local position, and inner
        /// groups pass the first match up unchanged.
        /// </summary>
        internal virtual int GetGlobalIndexOf(object item)
        {
            if (_protectedVirtualItems != null)
            {
                if (_isBottomLevel)
                {
                    int localIndex = _protectedVirtualItems.IndexOf(item);
                    if (localIndex > -1)
                    {
                        return localIndex + StartGlobalIndex;
                    }
                }
                else
                {
                    int cnt = _protectedVirtualItems.Count;

                    for (int i = 0; i < cnt; i++)
                    {
                        VirtualizedCollectionViewGroup cvg = _protectedVirtualItems[i] as VirtualizedCollectionViewGroup;
                        if (cvg == null) throw new InvalidOperationException("Sub-group cannot be null.");

                        int localIndex = cvg.GetGlobalIndexOf(item);
                        if (localIndex > -1) return localIndex;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Maps a display row to what is shown there. Each subgroup takes LinearCount rows, and its
        /// first row is its header, for which the subgroup itself is returned. Example: with
        /// expanded A holding 3 items (4 rows) and B holding 2 items, row 4 is B's header, while
        /// row 5 becomes 1 in B and then local 0, giving B's first item.
        /// </summary>
        private object OperateOnLinearIndex(int index, Func<int, VirtualizedCollectionViewGroup, object> function)
        {
            EnsureProtectedVirtualItems();

            if (IsBottomLevel)
            {
                return function(index, this);
            }

            int cnt = _protectedVirtualItems.Count;

            for (int i = 0; i < cnt; i++)
            {
                VirtualizedCollectionViewGroup cvg = _protectedVirtualItems[i] as VirtualizedCollectionViewGroup;
                if (cvg == null) throw new InvalidOperationException("Sub-group cannot be null.");

                int localCount = cvg.LinearCount;
                if (index < localCount)
                {
                    if (index == 0) return cvg;
                    return cvg.OperateOnLinearIndex(index - 1, function);
                }
                index -= localCount;
            }

            throw new ArgumentOutOfRangeException(nameof(index));
        }

        internal object GetItemAtLinearIndex(int linearIndex)
        {
            Func<int, VirtualizedCollectionViewGroup, object> possibilities = new Func<int, VirtualizedCollectionViewGroup, object>(ReturnVirtualListItem);
            return OperateOnLinearIndex(linearIndex, possibilities);
        }

        private object ReturnVirtualListItem(int localIndex, VirtualizedCollectionViewGroup cvg)
        {
            // When the view asks for existing items only, GetExistingItem is used instead of the
            // list indexer.
            if (CollectionView.OnlyExistingItems)
            {
                return ((VirtualList)cvg._protectedVirtualItems).GetExistingItem( localIndex );
            }
            else
            {
                return cvg._protectedVirtualItems[localIndex];
            }
        }

        /// <summary>
        /// Recurses with startLinearIndex set to the row of each subgroup's header and adds 1 for
        /// that header on a match. Example: with A's header on row 0, A's items on rows 1 to 3 and
        /// B's header on row 4, B's item at local 1 returns 1 + 4, plus 1, giving row 6. Returns -1
        /// when the item is not found.
        /// </summary>
        internal virtual int GetLinearIndexOf(object item, int startLinearIndex)
        {
            if (_isBottomLevel)
            {
                if (_protectedVirtualItems != null)
                {
                    int localIndex = _protectedVirtualItems.IndexOf(item);
                    if (localIndex > -1)
                    {
                        return localIndex + startLinearIndex;
                    }
                }
            }
            else
            {
                // A group that never loaded its subgroups holds no loaded item.
                int cnt = _protectedVirtualItems == null ? 0 : _protectedVirtualItems.Count;

                for (int i = 0; i < cnt; i++)
                {
                    VirtualizedCollectionViewGroup cvg = _protectedVirtualItems[i] as VirtualizedCollectionViewGroup;
                    if (cvg == null) throw new InvalidOperationException("Sub-group cannot be null.");

                    int localIndex = cvg.GetLinearIndexOf(item, startLinearIndex);
                    if (localIndex > -1) return localIndex + 1;

                    startLinearIndex += cvg.LinearCount;
                }
            }

            return -1;
        }

        internal int GetGlobalIndexFromLinear(int index)
        {
            Func<int, VirtualizedCollectionViewGroup, object> possibilities = new Func<int, VirtualizedCollectionViewGroup, object>((localIndex, cvg) => cvg.StartGlobalIndex + localIndex);

            object ret = OperateOnLinearIndex(index, possibilities);
            // A row that lands on a group header yields the group, not an int; in that case the
            // linear index itself is returned unchanged.
            if (ret != null && ret is int) return (int)ret;
            return index;
        }

        /// <summary>
        /// Collects bottom-level groups depth first, in display order. Inner groups whose subgroups
        /// were never loaded add nothing.
        /// </summary>
        internal void AddLeaves(List<VirtualizedCollectionViewGroup> leaves)
        {
            if (IsBottomLevel)
            {
                leaves.Add(this);
                return;
            }

            if (_protectedVirtualItems != null)
            {
                foreach (var cvg in _protectedVirtualItems)
                {
                    ((VirtualizedCollectionViewGroup)cvg).AddLeaves(leaves);
                }
            }
        }

        internal virtual IEnumerator GetEnumerator()
        {
            EnsureProtectedVirtualItems();
            // The cast assumes a bottom-level group, whose children are a VirtualList.
            return new VirtualListEnumerator((VirtualList)_protectedVirtualItems);
        }

        public void SetIsExpanded(bool value)
        {
            IsExpanded = value;
        }

        #region IEnumerable implementation

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

    }
}
