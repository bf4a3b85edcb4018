/*
 * Presents a data set as a read-only list whose rows are fetched in pages of 128 and cached by
 * page index. Reading an index shifts it to a page. A cached page is served directly. A missing
 * page is marked pending and requested through LoadItems with its start row and row count. The
 * rows arrive through FillItems, which stores them and, if a read was waiting for that page, makes
 * it current. Until then reads return EmptyDataItem and set NeedsRefresh. The count comes from the
 * constructor or, on first use, from CountFunc.
 */
namespace Galbemex.UI.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading;

    public class VirtualList : IList<object>, IList, IDisposable
    {
        private bool _isDisposed;
        /// <summary>
        /// A value of -1 means the count is not known yet and is asked from CountFunc on first read
        /// of VirtualCount.
        /// </summary>
        private int _virtualCount;
        private IDataProvider _dataProvider;

        /// <summary>
        /// Index of the final page and the number of rows on it, both set only by SetVirtualCount
        /// for a positive count; 300 rows give 2 and 44.
        /// </summary>
        private int _lastPageIndex;
        private int _lastPageCount;

        /// <summary>
        /// Page that GetItemAt reads from, or -1 before any page has been made current.
        /// </summary>
        private int _currentPageIndex;
        private int _currentPageStart;

        private int _previousPageIndex;
        private int _previousPageStart;

        private object[] _currentPage;
        private object[] _previousPage;
        private object[] _page0;

        /// <summary>
        /// Page that a read is waiting for, or -1 when none; FillItems makes that page current when
        /// its rows arrive.
        /// </summary>
        private int _pendingPageIndex;

        /// <summary>
        /// Each entry holds either the page's rows or the pending marker, which means the rows were
        /// requested but not delivered yet.
        /// </summary>
        private Dictionary<int, object[]> _pages = new Dictionary<int, object[]>();

        /// <summary>
        /// Compared only by reference, so it can't be confused with a delivered array of rows.
        /// </summary>
        private readonly object[] _pendingPageMarker = new object[0];
        private object _syncRoot;

        /// <summary>
        /// Position in the current page, set by PreparePage for GetItemAt, or -1 when the page
        /// isn't available yet.
        /// </summary>
        private int _indexInPage;

        public VirtualList(IDataProvider dataProvider) : this(dataProvider, -1)
        {

        }
        /// <summary>
        /// A virtualCount of -1 defers the count to CountFunc.
        /// </summary>
        public VirtualList(IDataProvider dataProvider, int virtualCount)
        {
            if (dataProvider == null)
            {
                throw new ArgumentNullException(nameof(dataProvider));
            }

            _dataProvider = dataProvider;

            this.SetVirtualCount(virtualCount);

            // A value of -1 here means there is no current, previous or pending page.
            _currentPageIndex = -1;
            _previousPageIndex = -1;
            _pendingPageIndex = -1;
        }

        public int VirtualCount
        {
            get
            {
                if (IsDisposed)
                {
                    return 0;
                }

                // QueryAndSetVirtualCount changes the count only when CountFunc is set, so without
                // it -1 is returned.
                if (_virtualCount == -1)
                {
                    QueryAndSetVirtualCount();
                }

                return _virtualCount;
            }
        }

        internal bool IsDisposed
        {
            get
            {
                return _isDisposed;
            }
            private set
            {
                _isDisposed = value;
            }
        }

        public Func<int> CountFunc { get; set; }

        public Action<int, int> LoadItems { get; set; }

        public Action<int> ItemRequested { get; set; }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return new VirtualListEnumerator(this);
        }

        public void CopyTo(Array array, int index)
        {
            throw new NotImplementedException();
        }

        public int Count
        {
            get { return this.VirtualCount; }
        }

        public object SyncRoot
        {
            get
            {
                if (_syncRoot == null)
                {
                    // CompareExchange stores the new object only if the field is still null, so
                    // concurrent first reads end up with the same lock.
                    Interlocked.CompareExchange(ref _syncRoot, new object(), null);
                }
                return _syncRoot;
            }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public int Add(object value)
        {
            throw new NotImplementedException();
        }

        public bool Contains(object value)
        {
            return IndexOf(value) != -1;
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public int IndexOf(object value)
        {
            // Placeholders are never part of the data, so they are not searched for.
            if (value is EmptyDataItem)
            {
                return -1;
            }

            // Search curent page first
            if (_currentPage != null)
            {
                // Items are compared by reference, and a match is offset by the page index times
                // 128: item 5 of page 3 gives 389.
                for (int i = 0; i < _currentPage.Length; i++)
                {
                    if (_currentPage[i] == value)
                    {
                        int offset = _currentPageIndex << 7;
                        return i + offset;
                    }
                }
            }

            // Every cached page is scanned except pending ones, including the current page a
            // second time, since it is also stored in the cache.
            foreach (var page in _pages)
            { 
                object[] p = page.Value;
                if (p != _pendingPageMarker)
                {
                    for (int i = 0; i < p.Length; i++)
                    {
                        if (p[i] == value)
                        {
                            int offset = page.Key << 7;
                            return i + offset;
                        }
                    }
                }
            }
            return -1;
        }

        public void Insert(int index, object value)
        {
            throw new NotImplementedException();
        }

        public void Remove(object value)
        {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        public object this[int index]
        {
            get
            {
                return GetItemAt(index);
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsReadOnly
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsFixedSize
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// After disposal VirtualCount reads 0 and the list stops calling the count and load
        /// delegates.
        /// </summary>
        public void Dispose()
        {
            _dataProvider = null;
            CountFunc = null;
            LoadItems = null;
            IsDisposed = true;
        }

        private void QueryAndSetVirtualCount()
        {
            if (CountFunc != null)
            {
                int count = this.CountFunc();
                SetVirtualCount(count);
                // Page 0 is requested as soon as the count is known.
                LoadPage(0);
            }
        }

        internal void SetVirtualCount(int count)
        {
            _virtualCount = count;

            if (count > 0)
            {
                // For 256 rows these are 2 and 0. A zero or negative count leaves both values
                // unchanged.
                _lastPageIndex = count / 128;
                _lastPageCount = count % 128;
            }
        }

        private object GetItemAt(int index)
        {
            PreparePage(index);

            // A non-negative position means PreparePage found the row in the current page;
            // otherwise a placeholder is returned, and NeedsRefresh tells the owner to read again
            // later.
            if (_indexInPage >= 0)
            {
                ItemRequested(index);
                return _currentPage[_indexInPage];
            }

            NeedsRefresh = true;
            return new EmptyDataItem();
        }

        private void PreparePage(int index)
        {
            // Index 300 gives page 2 and position 44.
            int pageIndex = index >> 7;
            _indexInPage = index & 127;

            if (pageIndex == _currentPageIndex)
            {
                // Adding 64 looks half a page ahead. On page 2 (rows 256 to 383), reading row 320
                // or later yields page 3, which is requested ahead of time so that scrolling
                // forward finds it cached.
                int preemptivePageIndex = (index + 64) >> 7;
                if (preemptivePageIndex > this._currentPageIndex)
                {
                    TryLoadPreemptive(preemptivePageIndex);                    
                }
                return;
            }

            // The page has already been requested for a waiting read, so no second request is
            // made.
            if (_pendingPageIndex == pageIndex)
            {
                _indexInPage = -1;
                return;
            }

            object[] pageItems;

            lock (SyncRoot)
            {
                if (_pages.TryGetValue(pageIndex, out pageItems))
                {
                    // A page that is still pending becomes the awaited page, while a delivered
                    // page becomes current without any request.
                    if (pageItems == _pendingPageMarker)
                    {
                        _indexInPage = -1;
                        _pendingPageIndex = pageIndex;
                        return;
                    }
                    else
                    {
                        _currentPage = pageItems;
                        _currentPageIndex = pageIndex;
                        return;
                    }
                }
            }

            // If no page has been shown and the count is zero, CountFunc is asked again, which
            // also requests page 0.
            if (this._currentPageIndex == -1 && this._virtualCount == 0)
            {
                QueryAndSetVirtualCount();
            }

            // The marker is stored before the request, so reads made before the rows arrive find
            // the page pending instead of requesting it again.
            _pages[pageIndex] = _pendingPageMarker;
            LoadPage(pageIndex);
            // If LoadItems delivers the rows before returning by calling FillItems, the page is
            // already current and the row can be read; otherwise this read reports it unavailable.
            if (this._currentPageIndex != pageIndex)
            {
                _indexInPage = -1;
            }
        }

        /// <summary>
        /// Marking the page under the lock means it is requested at most once. Passing false leaves
        /// the awaited page as it is, so on arrival this page only goes into the cache.
        /// </summary>
        private void TryLoadPreemptive(int preemptivePageIndex)
        {
            bool alreadyExists = true;

            lock (SyncRoot)
            {
                if (!_pages.ContainsKey(preemptivePageIndex))
                {
                    _pages.Add(preemptivePageIndex, _pendingPageMarker);
                    alreadyExists = false;
                }
            }

            if (!alreadyExists)
            {
                LoadPage(preemptivePageIndex, false);
            }
        }

        private void LoadPage(int pageIndex, bool storePendingIndex = true)
        {
            if (LoadItems != null)
            {
                if (storePendingIndex)
                {
                    _pendingPageIndex = pageIndex;
                }

                // Pages before the last ask for 128 rows, and the last page asks for the
                // remainder: page 2 of 300 rows asks for start 256 and count 44.
                int count = pageIndex < _lastPageIndex ? 128 : _lastPageCount;
                int start = pageIndex << 7;

                LoadItems(start, count);
            }
        }

        /// <summary>
        /// pageStart is a row number and is shifted to a page index. Null or empty rows only clear
        /// the awaited page; the cache entry is left as it is.
        /// </summary>
        internal void FillItems(int pageStart, object[] items)
        {
            if (items == null || items.Length == 0)
            {
                _pendingPageIndex = -1;
                return;
            }

            int pageIndex = pageStart >> 7;

            lock (SyncRoot)
            {
                _pages[pageIndex] = items;
            }

            // Only the page a read is waiting for becomes current, so pages loaded ahead of time
            // just land in the cache.
            if (_pendingPageIndex == pageIndex)
            {
                _currentPageIndex = pageIndex;
                _currentPage = items;
                _pendingPageIndex = -1;
            }
        }

        internal bool IsPageNeeded(int startPageIndex)
        {
            object[] pageItems = null;

            // The argument is shifted as a row number, so 256 maps to page 2. The result is true
            // only while that page is requested but not delivered.
            int pageIndex = startPageIndex >> 7;

            return _pages.TryGetValue(pageIndex, out pageItems) && pageItems == _pendingPageMarker;
        }

        public int PendingPageIndex
        {
            get
            {
                return _pendingPageIndex;
            }
        }

        /// <summary>
        /// GetItemAt sets this flag when it returns a placeholder; nothing in this class resets it.
        /// </summary>
        public bool NeedsRefresh { get; internal set; }

        /// <summary>
        /// Fills the cache from a full sequence, splitting it into 128-row pages by running
        /// position. Pages that already hold rows are kept and their items skipped, while missing
        /// or pending pages get new arrays.
        /// </summary>
        public void LoadAllItems(System.Collections.IEnumerable items)
        {
            int totalCount = 0;
            int lastPage = -1;

            bool pageAlreadyLoaded = false;
            object[] pageItems = null;

            // The walk runs only while some page is uncached: 300 rows span pages 0 to 2, so fewer
            // than three entries are needed.
            if (_pages.Count < _lastPageIndex + 1)
            {
                foreach (var item in items)
                {
                    int pageIndex = totalCount >> 7;
                    int indexInPage = totalCount & 127;

                    // The cache is checked once per page, when the position crosses a 128-row
                    // boundary.
                    if (pageIndex != lastPage)
                    {
                        if (!_pages.TryGetValue(pageIndex, out pageItems) || pageItems == _pendingPageMarker)
                        {
                            pageAlreadyLoaded = false;
                            pageItems = new object[128];
                            _pages[pageIndex] = pageItems;
                        }
                        else
                        {
                            pageAlreadyLoaded = true;
                        }

                        lastPage = pageIndex;
                    }

                    if (!pageAlreadyLoaded)
                    {
                        pageItems[indexInPage] = item;
                    }
                    totalCount++;
                }
            }
        }

        /// <summary>
        /// Gets an item at given <paramref name="index"/>, if this item is in the cache already. Otherwise an <see cref="EmptyDataItem"/> is returned.
        /// </summary>
        public object GetExistingItem(int index)
        {
            // Uses the same row-to-page mapping as PreparePage, but it never requests data or
            // changes the current page.
            int pageIndex = index >> 7;
            int indexInPage = index & 127;

            object[] pageItems;

            if (_pages.TryGetValue(pageIndex, out pageItems) && pageItems != _pendingPageMarker)
            {
                return pageItems[indexInPage];
            }

            return new EmptyDataItem();
        }

        #region Explicit interface implementations

        void ICollection<object>.Add(object item)
        {
            this.Add(item);
        }

        public void CopyTo(object[] array, int arrayIndex)
        {
        }

        bool ICollection<object>.Remove(object item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The enumerator reads only cached rows, so enumerating never triggers page loads.
        /// </summary>
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            return new VirtualListEnumerator(this);
        }

        #endregion
    }
}
