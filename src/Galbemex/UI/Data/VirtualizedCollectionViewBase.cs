using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Data;
using System.Linq;
using System.Threading.Tasks;
namespace Galbemex.UI.Data
{
    /// <summary>
    /// The base class of the VirtualizedCollectionView and VirtualizedDataCollection
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface", Justification = "Same as source code for CollectionView")]
    public abstract class VirtualizedCollectionViewBase : CollectionView, IItemProperties, IVirtualizedCollection, IHandleSelectAll, IExpandableGroups
    {
        #region Public properties

        private ObservableCollection<GroupDescription> _groupBy = new ObservableCollection<GroupDescription>();

        #endregion


        #region internal and protected members

        internal const string CountPropertyName = "Count";
        internal const string IsEmptyPropertyName = "IsEmpty";
        internal const string CulturePropertyName = "Culture";
        internal const string CurrentPositionPropertyName = "CurrentPosition";
        internal const string CurrentItemPropertyName = "CurrentItem";
        internal const string IsCurrentBeforeFirstPropertyName = "IsCurrentBeforeFirst";
        internal const string IsCurrentAfterLastPropertyName = "IsCurrentAfterLast";

        private VirtualizedCollectionViewGroup _rootGroup;
        private bool _isGrouping;

        private IComparer _activeComparer;
        private Predicate<object> _activeFilter;

        private SortDescriptionCollection _sort;
        private IComparer _customSort;

        private ArrayList _shadowCollection;

        private bool _currentElementWasRemoved;
        private object _newItem;
        private object _editItem;
        private int _newItemIndex;

        // Newitem placeholder position trackers
        private NewItemPlaceholderPosition _newItemPlaceholderPosition;

        // Item constructior optimization
        private bool _isItemConstructorValid;
        private ConstructorInfo _itemConstructor;

        // Count optimization - the non-grouping case allows us to calculate Count more efficiently.
        private bool _cachedCountValid;
        private int _cachedCount;

        // data fetcher
        private IDataProvider _dataProvider;
        private const int _unknownIndex = -1; // -1 means the data fetcher doesn't know the number of items in the collection

        private LambdaExpression _collectionFilter;

        private int _virtualItemsCount;
        private int _virtualSourceCount;
        private bool _isLoading = false;

        private int _pendingQueriesCount;

        private int _lastRequiredIndex;

        private int _isLoadingDelay;

        #endregion internal and protected members


        #region Ctor

        /// <summary>
        /// initializes instance
        /// </summary>
        public VirtualizedCollectionViewBase()
            : base(new object[0])
        {
            SetCurrent(null, -1, 0);
            this._groupBy = new ObservableCollection<GroupDescription>();
            this.GroupDescriptions.CollectionChanged += new NotifyCollectionChangedEventHandler(this.OnGroupByChanged);
            this.IsLoadingDelay = 200;
        }

        #endregion Ctor

        #region Abstract members

        /// <summary>
        /// Starts querying the number of items in the underlying datasource asynchronously.
        /// </summary>
        protected abstract void AsyncQueryVirtualCount();

        /// <summary>
        /// Queries the number of items in the underlying datasource.
        /// </summary>
        protected abstract int QuerySourceCount();

        /// <summary>
        /// Returns the distinct values of the given property, restricted by the given filter.
        /// </summary>
        public abstract IEnumerable<object> GetDistinctValues(string propertyName, LambdaExpression filter);

        #endregion Abstract members

        #region Public methods

        /// <summary>
        /// The root group of the grouping structure, created on first access.
        /// </summary>
        internal VirtualizedCollectionViewGroup RootGroup
        {
            get
            {
                if (this._rootGroup == null)
                {
                    this._rootGroup = CreateNewRootGroup();
                }
                return this._rootGroup;
            }
            set
            {
                this._rootGroup = value;
            }
        }

        /// <summary>
        /// Re-creates the view.
        /// The override raises a Refresh
        /// </summary>
        protected override void RefreshOverride()
        {
            lock (this.SyncRoot)
            {
                ClearChangeLog();
            }

            this._pendingQueriesCount = 0;
            this._virtualItemsCount = 0;

            // Grouping change would invalidate all the cached values
            bool oldIsGrouping = this._isGrouping;
            this._isGrouping = (GroupDescriptions.Count > 0);

            this._rootGroup = CreateNewRootGroup();

            // This populates the new RootGroup's items (it must happen after the RootGroup is re-created).
            AsyncQueryVirtualCount();

            object oldCurrentItem = this.CurrentItem;
            int oldCurrentPosition = IsEmpty ? -1 : this.CurrentPosition;
            bool oldIsCurrentAfterLast = IsCurrentAfterLast;
            bool oldIsCurrentBeforeFirst = IsCurrentBeforeFirst;

            OnCurrentChanging();

            if (oldIsCurrentBeforeFirst || this.IsEmpty)
            {
                SetCurrent(null, -1);
            }
            else if (oldIsCurrentAfterLast)
            {
                SetCurrent(null, InternalCount);
            }
            else
            {
                //
                // Compute new position
                //
                int index = InternalIndexOf(oldCurrentItem);

                if (index < 0)
                {
                    index = 0;
                    object newCurrentItem = index < InternalCount ? InternalItemAt(index) : CollectionView.NewItemPlaceholder;
                    if (newCurrentItem != CollectionView.NewItemPlaceholder)
                    {
                        SetCurrent(newCurrentItem, index);
                    }
                    else
                    {
                        SetCurrent(null, -1);
                    }
                }
                else
                {
                    SetCurrent(oldCurrentItem, index);
                }
            }

            if (this._isGrouping || !oldIsGrouping)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }

            OnCurrentChanged();

            if (IsCurrentAfterLast != oldIsCurrentAfterLast)
            {
                OnPropertyChanged(IsCurrentAfterLastPropertyName);
            }
            if (IsCurrentBeforeFirst != oldIsCurrentBeforeFirst)
            {
                OnPropertyChanged(IsCurrentBeforeFirstPropertyName);
            }
            if (oldCurrentPosition != CurrentPosition)
            {
                OnPropertyChanged(CurrentPositionPropertyName);
            }
            if (oldCurrentItem != CurrentItem)
            {
                OnPropertyChanged(CurrentItemPropertyName);
            }
        }

        /// <summary>
        /// Return true if the item belongs to this view.
        /// No assumption is made about the item.
        /// This method will behave similarly to IList.Contains().
        /// </summary>
        public override bool Contains(object item)
        {
            VerifyRefreshNotDeferred();
            return InternalContains(item);
        }

        /// <summary>
        /// Attempts to move the CurrentItem to the specified item index.
        /// </summary>
        /// <param name="position">Index of item to become CurrentItem.</param>
        /// <returns>true if current item is in view when done, else false.</returns>
        public override bool MoveCurrentToPosition(int position)
        {
            VerifyRefreshNotDeferred();

            if (position < -1 || position > InternalCount)
            {
                return false;
            }

            // Don't care if the position is the same and the position is in sync with the CurrentItem
            if (position != CurrentPosition || !IsCurrentInSync)
            {
                object item = 0 <= position && position < InternalCount ? InternalItemAt(position) : null;

                if (item != CollectionView.NewItemPlaceholder && OKToChangeCurrent())
                {
                    bool oldIsCurrentAfterLast = IsCurrentAfterLast;
                    bool oldIsCurrentBeforeFirst = IsCurrentBeforeFirst;

                    SetCurrent(item, position);
                    OnCurrentChanged();
                    if (IsCurrentAfterLast != oldIsCurrentAfterLast)
                    {
                        OnPropertyChanged(IsCurrentAfterLastPropertyName);
                    }
                    if (IsCurrentBeforeFirst != oldIsCurrentBeforeFirst)
                    {
                        OnPropertyChanged(IsCurrentBeforeFirstPropertyName);
                    }
                    OnPropertyChanged(CurrentPositionPropertyName);
                    OnPropertyChanged(CurrentItemPropertyName);
                }
            }
            return IsCurrentInView;
        }



        /// <summary>
        /// Determines whether the collection view supports grouping.
        /// </summary>
        /// <returns>
        /// true if the view supports grouping; otherwise, false.
        /// </returns>
        public override bool CanGroup
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets an observable collection of <typeparamref name="GroupDescription"/> objects describing how the items in the collection are grouped in the view.
        /// </summary>
        /// <returns>An observable collection of <typeparamref name="GroupDescription"/> objects.</returns>
        public override ObservableCollection<GroupDescription> GroupDescriptions
        {
            get
            {
                return this._groupBy;
            }
        }

        /// <summary>
        /// Gets a list of <typeparamref name="CollectionViewGroup"/> objects that represent the top-level groups.
        /// </summary>
        /// <returns>A collection of <typeparamref name="CollectionViewGroup"/> objects.</returns>
        public override ReadOnlyObservableCollection<object> Groups
        {
            get
            {
                if (!IsGrouping)
                {
                    return null;
                }

                return this._rootGroup.Items;
            }
        }

        /// <summary>
        /// Returns the index to the item if it belongs to the view (can never return greater than Count-1). Else returns -1.
        /// No assumption is made about the item.
        /// This method behaves similarly to IList.IndexOf().
        /// </summary>
        public override int IndexOf(object item)
        {
            VerifyRefreshNotDeferred();
            return InternalIndexOf(item);
        }

        /// <summary>
        /// Returns the item at the given index
        /// This method will behave just like accessing the Item[index] on IList
        /// </summary>
        public override object GetItemAt(int index)
        {
            VerifyRefreshNotDeferred();
            return InternalItemAt(index);
        }

        /// <summary>
        /// Returns the item at the given index, only does so if the item already exists in the items collection, and will not request a new number of items if it doesn't exist.
        /// </summary>
        public object GetExistingItemAt(int index)
        {
            VerifyRefreshNotDeferred();
            OnlyExistingItems = true;
            try
            {
                return InternalItemAt(index);
            }
            finally
            {
                OnlyExistingItems = false;
            }
        }

        /// <summary>
        /// When set to true, only getting an item that already exists in the collection will be allowed, if an item doesn't exist we will not try to get the corresponding number of items needed to retrieve the item. The index we attempt to get will still be included in the next query to replace it with data corresponding to the index (overwriting the null).
        /// </summary>
        internal bool OnlyExistingItems { get; set; }

        /// <summary>
        /// Returns an enumerator for this view.
        /// If enumeration must proceed on the UI dispatcher thread, you must call <see cref="ICollectionView.VerifyAccess"/> before calling this method.
        /// </summary>
        protected override IEnumerator GetEnumerator()
        {
            VerifyRefreshNotDeferred();
            return InternalGetEnumerator();
        }

        /// <summary>
        /// Gets a collection of sort criteria that is applied to a collection when a view of that collection is created.
        /// </summary>
        /// <returns>
        ///     A collection of <see cref="System.ComponentModel.SortDescription"/> structures.
        ///     The default is an empty collection.
        /// </returns>
        public override SortDescriptionCollection SortDescriptions
        {
            get
            {
                if (_sort == null)
                    SetSortDescriptions(new SortDescriptionCollection());

                return _sort;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether this view supports sorting.
        /// </summary>
        /// <returns>true if the view supports sorting; otherwise, false.</returns>
        public override bool CanSort
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns true.
        /// </summary>
        public override bool CanFilter
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the callback used to determine if an item is suitable for inclusion in the view.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "Ported from WPF")]
        public override Predicate<object> Filter
        {
            get { return base.Filter; }
            set { base.Filter = value; }
        }
        #endregion



        #region VirtualizedCollectionViewBase specific
        /// <summary>
        /// The type of the item in the collection. This value is used when adding a new item from a view, if null NewItem's type will be the type of the first item in the collection.
        /// By default returns null
        /// </summary>
        public virtual Type ItemType
        {
            get { return null; }
        }
        /// <summary>
        /// Whether the filtering is done by delegating the filter to the underlying datasource or not, default implementation is by delegating the filtering. Also see <see cref="VirtualizedDataCollection" />, if you have a Microsoft ORM implemented you can delegate the filtering that way. If you have other means of delegating the filtering implement your custom filtering in the overriden method QuerySourceCount().
        /// </summary>
        public virtual bool DelegatedFiltering
        {
            get { return true; }
        }

        /// <summary>
        /// Sets the custom sort to be used by this view. If a non-null sort is specified it becomes the ActiveComparer.
        /// </summary>
        public IComparer CustomSort
        {
            get { return this._customSort; }
            set
            {
                this._customSort = value;
                SetSortDescriptions(null);
                RefreshOrDefer();
            }
        }
        #endregion

        #region IVirtualizedCollection Members

        #region Public Properties

        /// <summary>
        /// The total number of items including the ones not retrieved. Same as what's returned by the Count property.
        /// </summary>
        public override int Count
        {
            get
            {
                VerifyRefreshNotDeferred();
                return InternalCount;
            }
        }

        /// <summary>
        /// Whether the view is currently empty or not, count == 0.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                return InternalCount == 0; ;
            }
        }

        /// <summary>
        /// Wait this amount of time before we start indicating the loading state to the user, a value of 100 will wait 100 milliseconds before we show the processing indicator to the user, finishing the query within that time will not display a indicator to the user.
        /// Default value is 200 ms
        /// </summary>
        public int IsLoadingDelay
        {
            get
            {
                return this._isLoadingDelay;
            }
            set
            {
                if (value >= 0)
                {
                    this._isLoadingDelay = value;
                }
            }
        }

        /// <summary>
        /// Boolean indicating whether we are currently querying the server for items in the database. Looks for the number of items first, following querying for new items based on the current VisibleRow.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return this._isLoading;
            }
            set
            {
                if (this._isLoading != value)
                {
                    this._isLoading = value;
                    if (value)
                    {
                        this.TriggerDelayedNotifications();
                    }
                    else
                    {
                        this.OnPropertyChanged("IsLoading");
                    }
                }

            }
        }

        private async void TriggerDelayedNotifications()
        {
            await Task.Delay(IsLoadingDelay);
            if (this._isLoading)
            {
                this.OnPropertyChanged("IsLoading");
            }
        }


        private bool? _allGroupsExpanded;

        /// <summary>
        /// Flag which tells if all groups are expanded or not, this can be set to open/close all groups.
        /// </summary>
        public bool? AllGroupsExpanded
        {
            get { return this._allGroupsExpanded; }
            set
            {
                this._allGroupsExpanded = value;
                this.OnPropertyChanged("AllGroupsExpanded");
            }
        }
        #endregion


        #region IItemProperties

        /// <summary>
        /// The list of item properties that is known at the time querying for the underlying datasource type
        /// Could also be the list of itempropertyinfos that is retrieved from a LINQ query for instance
        /// </summary>
        public ReadOnlyCollection<ItemPropertyInfo> ItemProperties
        {
            get
            {
                return GetItemProperties();
            }
        }

        #endregion

        #endregion

        #region internal and protected methods

        #region CollectionView Internals

        /// <summary>
        /// Inherited from CollectionView.  Called at the start of ProcessCollectionChanged.
        /// We just do some validation of our own here.
        /// </summary>
        protected override void OnBeginChangeLogging(NotifyCollectionChangedEventArgs args)
        {
            if (args == null)
                throw new ArgumentNullException("args");
        }

        /// <summary>
        /// Process a CollectionChanged event.
        /// </summary>
        protected override void ProcessCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            if (args == null)
                throw new ArgumentNullException("args");

            this._cachedCountValid = false; // Without this row, e.g. Intellibox does not detect new count on replace

            ValidateCollectionChangedEventArgs(args);

            int oldAdjustedIndex = -1;
            int newAdjustedIndex = -1;

            #region Deal With No Adjustment Needed

            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                RefreshOrDefer();
                return;
            }

            // If we've already copied the pending placeholder into the underlying collection,
            // ignore the Add notification.
            if (args.Action == NotifyCollectionChangedAction.Add &&
                _newItemIndex == -2)
            {
                return;
            }
            #endregion

            #region Compute the adjusted indices of the item(s) that changed

            if (args.Action != NotifyCollectionChangedAction.Remove)
            {
                newAdjustedIndex = AdjustBefore(NotifyCollectionChangedAction.Add, args.NewItems[0], args.NewStartingIndex);
            }

            if (args.Action != NotifyCollectionChangedAction.Add)
            {
                oldAdjustedIndex = AdjustBefore(NotifyCollectionChangedAction.Remove, args.OldItems[0], args.OldStartingIndex);

                if (oldAdjustedIndex >= 0 && oldAdjustedIndex < newAdjustedIndex)
                {
                    --newAdjustedIndex;
                }
            }

            #endregion

            #region Adjust Index of the NewItemPlaceholder

            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (args.NewStartingIndex <= this._newItemIndex)
                        this._newItemIndex++;
                    break;

                case NotifyCollectionChangedAction.Remove:
                    if (args.OldStartingIndex < this._newItemIndex)
                        this._newItemIndex--;
                    break;

                case NotifyCollectionChangedAction.Move:
                    if (args.OldStartingIndex < this._newItemIndex && this._newItemIndex < args.NewStartingIndex)
                        this._newItemIndex--;
                    else if (args.NewStartingIndex <= this._newItemIndex && this._newItemIndex < args.OldStartingIndex)
                        this._newItemIndex++;
                    break;
            }

            #endregion

            ProcessCollectionChangedWithAdjustedIndex(args, oldAdjustedIndex, newAdjustedIndex);
        }

        private void ProcessCollectionChangedWithAdjustedIndex(NotifyCollectionChangedEventArgs args, int adjustedOldIndex, int adjustedNewIndex)
        {
            NotifyCollectionChangedAction adjustedAction = args.Action;

            #region Adjust ChangeType
            if (adjustedOldIndex == adjustedNewIndex && adjustedOldIndex >= 0)
            {
                // Move into the same index is a replace
                adjustedAction = NotifyCollectionChangedAction.Replace;
            }
            else if (adjustedOldIndex == -1)
            {
                // We are adding a new item
                if (adjustedNewIndex < 0)
                {
                    // New item is outside our view, change to Remove
                    if (args.Action == NotifyCollectionChangedAction.Add)
                    {
                        return;
                    }
                    else
                    {
                        adjustedAction = NotifyCollectionChangedAction.Remove;
                    }
                }
            }
            else if (adjustedOldIndex < -1)
            {
                // We are removing the new item
                if (adjustedNewIndex < 0)
                {
                    // No new item indication, this is a No-Op
                    return;
                }
                else
                {
                    // We just inserted a new item, Change to add
                    adjustedAction = NotifyCollectionChangedAction.Add;
                }
            }
            else
            {
                if (adjustedNewIndex < 0)
                {
                    // New is not in our collection, change this to remove
                    adjustedAction = NotifyCollectionChangedAction.Remove;
                }
                else
                {
                    // New and Old is valid move within view, change this to move
                    adjustedAction = NotifyCollectionChangedAction.Move;
                }
            }
            #endregion

            #region Adjust Selection and Active Elements
            // If CurrentPosition of VirtualizedCollectionView (VCV) has changed e.g. due to 
            // replacement of objects in the underlying collection, we should raise PropertyChanged
            // with an updated value after notifying on collection change. 
            // This will allow the refresh of visuals f.ex. the position indicator in the Intellibox.
            int oldCurrentPosition = CurrentPosition;
            int originalCurrentPosition = CurrentPosition;

            object originalCurrentItem = CurrentItem;
            bool oldIsCurrentAfterLast = this.IsCurrentAfterLast;
            bool oldIsCurrentBeforeFirst = this.IsCurrentBeforeFirst;

            //
            // Compute Current position and movement
            //
            NotifyCollectionChangedEventArgs groupArgs = null;

            switch (adjustedAction)
            {
                case NotifyCollectionChangedAction.Add:
                    if (!IsGrouping)
                    {
                        AdjustCurrencyForAdd(adjustedNewIndex);
                        args = new NotifyCollectionChangedEventArgs(adjustedAction, args.NewItems[0], adjustedNewIndex);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    if (!IsGrouping)
                    {
                        AdjustCurrencyForRemove(adjustedOldIndex);
                        args = new NotifyCollectionChangedEventArgs(adjustedAction, args.OldItems[0], adjustedOldIndex);
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    if (!IsGrouping)
                    {
                        AdjustCurrencyForReplace(adjustedOldIndex);
                        args = new NotifyCollectionChangedEventArgs(adjustedAction, args.NewItems[0], args.OldItems[0], adjustedOldIndex);
                    }
                    break;

                case NotifyCollectionChangedAction.Move:
                    // check for a pure replace that we treat as a move for efficiency's sake
                    bool pureReplace = (args.OldItems[0] == args.NewItems[0]);

                    if (!IsGrouping)
                    {
                        AdjustCurrencyForMove(adjustedOldIndex, adjustedNewIndex);

                        if (pureReplace)
                        {
                            args = new NotifyCollectionChangedEventArgs(adjustedAction, args.OldItems[0], adjustedNewIndex, adjustedOldIndex);
                        }
                        else
                        {
                            // For a move in a flat list, we need to send two separate events,
                            // a remove event at the OldStartingIndex and an add event at the NewStartingIndex.
                            groupArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, args.NewItems, adjustedNewIndex);
                            args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, args.OldItems, adjustedOldIndex);
                        }
                    }
                    else
                    {
                        // Do nothing for move, who cares about move in a group for a tree (what's the semantics?) and in groups currency always points to the first item
                        // in the group... so even if a (non-pure) move happens in a group the currency doesn't change.
                    }
                    break;
            }


            bool raiseIsCurrentAfterLast = (IsCurrentAfterLast != oldIsCurrentAfterLast);
            bool raiseIsCurrentBeforeFirst = (IsCurrentBeforeFirst != oldIsCurrentBeforeFirst);
            bool raiseCurrentPosition =  (CurrentPosition != originalCurrentPosition);
            bool raiseCurrentItem = (CurrentItem != originalCurrentItem);

            oldIsCurrentAfterLast = this.IsCurrentAfterLast;
            oldIsCurrentBeforeFirst = this.IsCurrentBeforeFirst;
            originalCurrentPosition = CurrentPosition;
            originalCurrentItem = CurrentItem;
            #endregion

            if (!IsGrouping)
            {
                // Now fire the CollectionChange event
                OnCollectionChanged(args);
                if (groupArgs != null)
                {
                    OnCollectionChanged(groupArgs);
                }

                // Handle CurrencyProperty changes detected but not raised inside the PLUMBING (and hence during CollectionChanged) because it wasn't yet properly updated.
                if (IsCurrentAfterLast != oldIsCurrentAfterLast)
                {
                    raiseIsCurrentAfterLast = false;
                    oldIsCurrentAfterLast = this.IsCurrentAfterLast;
                }
                if (IsCurrentBeforeFirst != oldIsCurrentBeforeFirst)
                {
                    raiseIsCurrentBeforeFirst = false;
                    oldIsCurrentBeforeFirst = this.IsCurrentBeforeFirst;
                }
                if (CurrentPosition != originalCurrentPosition)
                {
                    raiseCurrentPosition = false;
                    originalCurrentPosition = CurrentPosition;
                }
                if (CurrentItem != originalCurrentItem)
                {
                    raiseCurrentItem = false;
                    originalCurrentItem = CurrentItem;
                }
            }

            if (_currentElementWasRemoved)
            {
                MoveCurrencyOffDeletedElement(oldCurrentPosition);
                raiseIsCurrentAfterLast = raiseIsCurrentAfterLast || (IsCurrentAfterLast != oldIsCurrentAfterLast);
                raiseIsCurrentBeforeFirst = raiseIsCurrentBeforeFirst || (IsCurrentBeforeFirst != oldIsCurrentBeforeFirst);
                raiseCurrentPosition = raiseCurrentPosition || (CurrentPosition != originalCurrentPosition);
                raiseCurrentItem = raiseCurrentItem || (CurrentItem != originalCurrentItem);
            }

            // Fire private property changed events (do not expose in the Base CollectionView class, as we rely on changes to CurrentItem/Position to raise the events).
            if (raiseIsCurrentAfterLast)
                OnPropertyChanged(IsCurrentAfterLastPropertyName);
            if (raiseIsCurrentBeforeFirst)
                OnPropertyChanged(IsCurrentBeforeFirstPropertyName);
            if (raiseCurrentPosition)
                OnPropertyChanged(CurrentPositionPropertyName);
            if (raiseCurrentItem)
                OnPropertyChanged(CurrentItemPropertyName);
        }

        #endregion CollectionView Internals

        #region Subclass-Defined Factory Methods

        /// <summary>
        /// Creates a VirtualizedCollectionViewGroup at the root level of the grouping structure.
        /// </summary>
        internal abstract VirtualizedCollectionViewGroup CreateNewRootGroup();

        /// <summary>
        /// IndexOf abstraction that works in the LOGICAL collection.
        /// Derived classes implement this method to fulfill their respective contracts with respect to IndexOf with null items.
        /// </summary>
        protected int InternalIndexOf(object item)
        {
            return this.RootGroup.GetGlobalIndexOf(item);
        }

        /// <summary>
        /// ItemAt abstraction that works in the LOGICAL collection.
        /// Derived classes implement this method to fulfill their respective contracts with respect to GetItemAt with null items.
        /// </summary>
        protected object InternalItemAt(int index)
        {
            this._lastRequiredIndex = index;
            
            return this.RootGroup.GetItemAtGlobalIndex(index);
        }
        /// <summary>
        /// Get the global index from linear.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>System.Int32.</returns>
        internal int GetGlobalIndexFromLinear(int index)
        {
            return this.RootGroup.GetGlobalIndexFromLinear(index);
        }
        /// <summary>
        /// Contains abstraction.
        /// </summary>
        protected bool InternalContains(object item)
        {
            return this.InternalIndexOf(item) >= 0;
        }


        /// <summary>
        /// Count abstraction that works in the LOGICAL collection.
        /// Derived classes implement this method to fulfill their respective contracts with respect to Count with null items.
        /// </summary>
        protected int InternalCount
        {
            get
            {
                int result = 0;
                if (this.RootGroup != null)
                {
                    result = this.RootGroup.VirtualItemCount;
                }

                if (result < 0)
                {
                    result = 0;
                }
                
                return result;
            }
        }


        /// <summary>
        /// Returns the enumerator from the root group
        /// </summary>
        protected IEnumerator InternalGetEnumerator()
        {
            IsLoading = true;
            try
            {
                return new VirtualizedCollectionViewEnumerator(this);
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion Subclass-Defined Factory Methods

        #region PlaceholderAndFactory

        internal IDataProvider DataProvider
        {
            get
            {
                return this._dataProvider;
            }
        }

        internal ArrayList ShadowCollection
        {
            set { _shadowCollection = value; }
            get { return _shadowCollection; }
        }

        protected bool IsGrouping
        {
            get { return this._isGrouping; }
        }

        internal void NotifyCollectionChanged()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        internal void AdjustShadowCopy(NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewStartingIndex > -1)
                        this.ShadowCollection.Insert(e.NewStartingIndex, e.NewItems[0]);
                    else
                        this.ShadowCollection.Add(e.NewItems[0]);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    if (e.OldStartingIndex > -1)
                        this.ShadowCollection.RemoveAt(e.OldStartingIndex);
                    else
                        this.ShadowCollection.Remove(e.OldItems[0]);
                    break;

                case NotifyCollectionChangedAction.Replace:
                    if (e.OldStartingIndex > -1)
                        this.ShadowCollection[e.OldStartingIndex] = e.NewItems[0];
                    else
                    {
                        int oldIndex = this.ShadowCollection.IndexOf(e.OldItems[0]);
                        if (oldIndex > -1)
                            this.ShadowCollection[oldIndex] = e.NewItems[0];
                    }

                    break;

                case NotifyCollectionChangedAction.Move:
                    if (e.OldStartingIndex > -1)
                    {
                        this.ShadowCollection.RemoveAt(e.OldStartingIndex);
                        this.ShadowCollection.Insert(e.NewStartingIndex, e.NewItems[0]);
                    }
                    else
                    {
                        this.ShadowCollection.Remove(e.OldItems[0]);
                        this.ShadowCollection.Insert(e.NewStartingIndex, e.NewItems[0]);
                    }
                    break;
            }
        }
        internal bool HasSortDescriptions
        {
            get { return (_sort != null && _sort.Count > 0); }
        }

        private bool IsCurrentInView
        {
            get { return (0 <= CurrentPosition && CurrentPosition < InternalCount); }
        }

        private bool CanGroupNamesChange
        {
            get { return true; }
        }

        private IList SourceList
        {
            get { return this.SourceCollection as IList; }
        }
        private void ValidateCollectionChangedEventArgs(NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    break;

                case NotifyCollectionChangedAction.Remove:
                    break;

                case NotifyCollectionChangedAction.Replace:
                    break;

                case NotifyCollectionChangedAction.Move:
                    break;

                case NotifyCollectionChangedAction.Reset:
                    break;
            }
        }


        private void MoveCurrencyOffDeletedElement(int oldCurrentPosition)
        {
            int localCount = InternalCount;
            int lastIndex = localCount - 1;
            int newPosition = (oldCurrentPosition < lastIndex) ? oldCurrentPosition : lastIndex;

            // offset must be reset *before* raising currency events - the change
            // in currency might lead to a new query of the item.  At that time we
            // must have the correct index and offset.
            _currentElementWasRemoved = false;

            OnCurrentChanging();

            // Don't MoveCurrentToPosition, that has side effects and we are expecting exactly one event per event

            if (newPosition < 0)
            {
                SetCurrent(null, newPosition);
            }
            else
            {
                SetCurrent(this.InternalItemAt(newPosition), newPosition);
            }
            OnCurrentChanged();
        }

        private int AdjustBefore(NotifyCollectionChangedAction action, object item, int index)
        {
            if (action == NotifyCollectionChangedAction.Reset)
                return -1;

            int localCount = 0; // How many localCount before the insertion point?
            IList items = (UpdatedOutsideDispatcher ? (IEnumerable)ShadowCollection : SourceCollection) as IList;

            // Use the cached index
            if (action == NotifyCollectionChangedAction.Add && index < 0)
                index = items.IndexOf(item);

            return index + localCount;
        }

        #region Currency related stuff




        // Adjust the new current with regards to additions, calculating what index
        // the CurrencyPropertyName is going to point to
        private void AdjustCurrencyForAdd(int index)
        {
            if (InternalCount == 1)
            {
                SetCurrent(null, -1);
            }
            else if (index <= CurrentPosition)
            {
                int newCurrentIndex = CurrentPosition + 1;

                if (newCurrentIndex < InternalCount)
                {
                    SetCurrent(GetItemAt(newCurrentIndex), newCurrentIndex);
                }
                else
                {
                    SetCurrent(null, InternalCount);
                }
            }
        }

        // Adjust the new current with regards to removals, calculating what index
        // the CurrentPropertyName is going to point to
        private void AdjustCurrencyForRemove(int index)
        {
            if (index < CurrentPosition)
            {
                // If we're removing an item before the CurrentPosition, we have to move down one.
                SetCurrent(CurrentItem, CurrentPosition - 1);
            }
            else if (index == CurrentPosition)
            {
                _currentElementWasRemoved = true;
            }
        }

        // Adjust the new currency with regards to a move.  This needs to handle the
        // cases that the current item was either moved or that it passed the moving item.
        private void AdjustCurrencyForMove(int oldIndex, int newIndex)
        {
            if (oldIndex == CurrentPosition)
            {
                // Current item was moved, update index to point to the new spot.
                SetCurrent(GetItemAt(newIndex), newIndex);
            }
            else if ((oldIndex < CurrentPosition) && (CurrentPosition <= newIndex))
            {
                // Item was moved downward accross the currency point, move up in index.
                SetCurrent(CurrentItem, CurrentPosition - 1);
            }
            else if ((newIndex <= CurrentPosition) && (CurrentPosition < oldIndex))
            {
                // Item was moved upward accross the currency point, move downward in index.
                SetCurrent(CurrentItem, CurrentPosition + 1);
            }
        }

        // Adjusts the current position with regards to a replace.
        private void AdjustCurrencyForReplace(int index)
        {
            if (index == CurrentPosition)
            {
                this._currentElementWasRemoved = true;
            }

        }
        #endregion Currency related stuff

        #region Sorting and Grouping
        private void SetSortDescriptions(SortDescriptionCollection descriptions)
        {
            if (_sort != null)
            {
                ((INotifyCollectionChanged)_sort).CollectionChanged -= this.SortDescriptionsChanged;
            }

            _sort = descriptions;

            if (_sort != null)
            {
                ((INotifyCollectionChanged)_sort).CollectionChanged += this.SortDescriptionsChanged;
            }
        }
        private void SortDescriptionsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_sort.Count > 0)
                _customSort = null;
            RefreshOrDefer();
        }

        private void OnGroupChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                AdjustCurrencyForAdd(e.NewStartingIndex);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                AdjustCurrencyForRemove(e.OldStartingIndex);
            }

            // Replaced grouped items are propegated from the VCViewGroups to here
            OnCollectionChanged(e);
        }

        private void OnGroupByChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshOrDefer();
        }

        private void OnGroupDescriptionChanged(object sender, EventArgs e)
        {
            RefreshOrDefer();
        }
        #endregion Sorting and Grouping

        #region Property Changed events
        private void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        internal void VerifyRefreshNotDeferred()
        {
                
        }

        /// <summary>
        ///     Wrapper for collated properties from Item plus ItemCustomProperties
        /// </summary>
        internal ReadOnlyCollection<ItemPropertyInfo> GetItemProperties()
        {
            // Item is either provided by enumerator (ItemType != null) or 
            // first item (Count != 0)
            Type type = ItemType;

            if (type != null)
            {
                // add the known properties of Item, then add the item's custom properties
                PropertyDescriptorCollection descriptors = TypeDescriptor.GetProperties(type);
                List<ItemPropertyInfo> props = new List<ItemPropertyInfo>();

                foreach (object descr in descriptors)
                {
                    PropertyDescriptor pdescr = descr as PropertyDescriptor;
                    if (pdescr != null)
                    {
                        props.Add(new ItemPropertyInfo(pdescr.Name, pdescr.PropertyType, pdescr));
                        continue;
                    }
                    PropertyInfo info = descr as PropertyInfo;
                    if (info != null)
                    {
                        props.Add(new ItemPropertyInfo(info.Name, info.PropertyType, info));
                        continue;
                    }
                }
                return new ReadOnlyCollection<ItemPropertyInfo>(props);
            }
            return null;
        }

        internal object SyncRoot
        {
            get
            {
                ICollection collection = this.SourceCollection as ICollection;

                return (collection != null) ? collection.SyncRoot : this.SourceCollection;
            }
        }

        
        #endregion PropertyChanged events

        #endregion PlaceholderAndFactory

        #region Grouping Apis

        /// <summary>
        ///     Helper method to retrieve the name of the property being used for grouping.
        /// </summary>
        public static string GetPropertyNameFromGroupDescription(GroupDescription groupDescription)
        {
            PropertyGroupDescription pgd = groupDescription as PropertyGroupDescription;
            return (pgd != null) ? pgd.PropertyName : null;
        }
        internal IEnumerator[] GetLeafEnumerators()
        {
            List<VirtualizedCollectionViewGroup> leaves = new List<VirtualizedCollectionViewGroup>();
            this.RootGroup.AddLeaves(leaves);
            return leaves.Select((group) => group.GetEnumerator()).ToArray();
        }
        #endregion Grouping Apis

        #endregion internal and protected methods

        #region Implementation of IVirtualizedCollection

        /// <summary>
        /// The index most recently requested from this view.
        /// </summary>
        internal int LastRequiredIndex
        {
            get { return this._lastRequiredIndex; }
            set { this._lastRequiredIndex = value; }
        }

        /// <summary>
        /// The lambda expression that is used for filtering the items by this view.
        /// The expression should return a boolean indicating if the current item should be displayed or not.
        /// If a lambda is used e.g:
        /// Filter = original_department => department.name.StartsWith("Sport") && department.employees.Count > 100;
        /// then the lambda will be run without any compilation into the linq query executing to fetch data, because we use expression trees they are ready to parse.
        /// If a delegate is used e.g:
        /// Filter = department => department.name.StartsWith("Sport") && department.employees.Count > 100;
        /// then the lambda will be compiled to a delegate and run for EVERY item we iterate over in this view (same as default CollectionView filtering)
        /// </summary>
        LambdaExpression IVirtualizedCollection.Filter
        {
            get
            {
                return this._collectionFilter;
            }
            set
            {
                if (this._collectionFilter != value)
                {
                    this._collectionFilter = value;
                    this.Refresh();
                }
            }
        }

        /// <summary>
        /// The total number of items including the ones not retrieved. Same as what's returned by the Count property.
        /// During async querying of the number of items in databases, the value will be -1 untill it's set after the query finished.
        /// </summary>
        public int VirtualCount
        {
            get { return this._virtualItemsCount; }
            internal set
            {
                if (this._virtualItemsCount != value)
                {
                    this._virtualItemsCount = value;
                    this.NotifyCollectionChanged();
                }
                this.OnPropertyChanged("VirtualCount");
            }
        }
        /// <summary>
        /// The total number of items in the source, including all items not retrieved, and all items not available because of filtering done on the virtualized source.
        /// </summary>
        public int VirtualSourceCount
        {
            get { return this._virtualSourceCount; }
            internal set
            {
                this._virtualSourceCount = value;
                this.OnPropertyChanged("VirtualSourceCount");
            }
        }
        /// <summary>
        /// Registeres a synchronous operation requiring access to the server(Ex: getting the number of items in the collection, getting a Primary Key value from a foreign key), the method itself is not responsible for querying, it is up to the caller to do async/sync querying.
        /// </summary>
        /// <param name="showLoading">Wheter the method should indicate that we are loading items</param>
        public void OnQueryBegin(bool showLoading)
        {
            this._pendingQueriesCount++;
            this.IsLoading = showLoading;
        }
        /// <summary>
        /// Registeres a synchronous operation done that required access to the server (returning primary key values, number of items in collection etc), 
        /// and if shouldNotify is true indicating whether the items queried should subsequently trigger a collection changed event. Sometimes we need to run a query
        /// to fetch a value needed in order to run another query, we would in that case not want to trigger a collectionchanged event when finishing the preceeding query
        /// </summary>
        /// <param name="shouldNotify">If shouldNotify is true, we show that items has been queried and a notification should be sent to the collection</param>
        public void OnQueryEnd(bool shouldNotify)
        {
            if (this._pendingQueriesCount > 0)
            {
                this._pendingQueriesCount--;
                if (this._pendingQueriesCount == 0)
                {
                    this.IsLoading = false;
                    if (shouldNotify)
                    {
                        this.NotifyCollectionChanged();
                    }
                }
            }
        }

        /// <summary>
        /// When set to true, we are selecting all items in the underlying datasource or collection
        /// </summary>
        public void OnBeginSelectAll()
        {
            this.IsSelectingAll = true;
        }

        internal bool IsSelectingAll { get; set; }


        // Even though this one doesn't currently get bound to any properties in the uis and code, we keep it here for future use
        /// <summary>
        /// When set to true, this collection can interact with the underlying datasource/collection, delete items, pull data etc.
        /// </summary>
        public bool IsEnabled { get; internal set; }

        /// <summary>
        /// When set to false, we are allowing the individually collection to handle selection
        /// </summary>
        public void OnEndSelectAll()
        {
            this.IsSelectingAll = false;
        }

        #endregion Implementation of IVirtualizedCollection
     }
}
