/*
 * Serves as the root of the group tree for an IQueryable source. It owns the LINQ data provider,
 * supplies the collection view to all descendants, and decides whether the tree is still
 * connected. Creating it immediately queues an asynchronous count query, whose result sets the
 * root's item count and the view's counts. It also builds and caches the filtered, unsorted query,
 * and answers distinct-value requests against the unfiltered source.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Galbemex.UI.Utils;
using System.Windows;

namespace Galbemex.UI.Data
{
    public class VirtualizedQueryableCollectionViewGroupRoot : VirtualizedQueryableCollectionViewGroup
    {
        #region Fields

        private VirtualizedQueryableCollectionView _parentCollectionView;
        private IQueryable _queryableSource;
        private LinqDataProvider _dataProvider;
        private IQueryable _unsortedFilteredQueryableSource;

        #endregion


        #region Constructor

        public VirtualizedQueryableCollectionViewGroupRoot(VirtualizedQueryableCollectionView collectionView, object pageManagerSyncRoot, bool isBottomLevel) :
            base(null, -1, 0, null, -1, isBottomLevel)
        {
            _parentCollectionView = collectionView;
            _queryableSource = collectionView.QueryableSource;
            _dataProvider = new LinqDataProvider(pageManagerSyncRoot);

            AsyncQueryItemsCount();
        }

        private void AsyncQueryItemsCount()
        {
            //let's query the number of items of the data provider (filtered but not grouped)
            var countInfo = new AsyncQueryInfo(_parentCollectionView.Dispatcher,
                                        (q) => _dataProvider.OnQueryCount(this, q),
                                        (q) => { q.Dispose(); },
                                        (q, countArray) => { SetCountValues(countArray); },
                                        (q) => { q.Dispose(); },
                                        (q) => { q.Dispose(); },
                                        -1,
                                        -1);
            countInfo.QueueQuery(true);
        }

        private void SetCountValues(object[] countArray)
        {
            // Counts that arrive after this root has been replaced are ignored. Example: [250,
            // 1000] sets VirtualItemCount and VirtualCount to 250 and VirtualSourceCount to 1000,
            // while [250] sets all three to 250.
            if (this.IsConnected)
            {
                //the collection view does not have grouping descriptions loaded yet, so the original count will be
                //set to VirtualCount.
                int originalCount = (int)countArray[0];
                this.VirtualItemCount = originalCount;

                int fullCount = originalCount;
                if (countArray.Length > 1)
                {
                    fullCount = (int)countArray[1];
                }

                _parentCollectionView.VirtualSourceCount = fullCount;
                _parentCollectionView.VirtualCount = originalCount;
            }
        }

        #endregion


        #region Overridden Properties and Methods

        protected override VirtualizedCollectionViewBase GetCollectionView()
        {
            return _parentCollectionView;
        }

        protected override IDataProvider GetDataProvider()
        {
            return _dataProvider;
        }

        protected override bool GetIsConnected()
        {
            // Only the root currently installed on the view is connected, so queries started by a
            // replaced tree stop reporting to the view.
            return this.CollectionView.RootGroup == this;
        }

        internal override int GetGlobalIndexOf(object item)
        {
            return base.GetGlobalIndexOf(item);
        }

        #region Grouping & Filtering / Sorting

        #region Properties

        public IQueryable QueryableSource
        {
            get
            {
                return _queryableSource;
            }
        }

        #endregion

        #region Methods

        protected override IQueryable CreateUnsortedFilteredQueryable()
        {
            // Built from the view's Filter on the first call and then reused; a null filter leaves
            // the source unfiltered.
            if (_unsortedFilteredQueryableSource == null && _queryableSource != null)
            {
                var filterExpression = GetFilterCriterionsExpression(_queryableSource);
                _unsortedFilteredQueryableSource = filterExpression == null ?
                    _queryableSource : _queryableSource.WhereFilter(filterExpression);
            }

            return _unsortedFilteredQueryableSource;
        }

        private System.Linq.Expressions.Expression GetAutoFilterValuesExpression(IQueryable queryableSource, ParameterExpression parameterExpression)
        {
            return null;
        }

        private LambdaExpression GetFilterCriterionsExpression(IQueryable queryableSource)
        {
            IVirtualizedCollection parentView = this.CollectionView;

            //let's check if there is a filter expression
            if (parentView.Filter != null)
            {
                return parentView.Filter;
            }

            return null;   
        }
        #endregion

        internal IEnumerable<object> GetDistinctValues(string propertyName, LambdaExpression filter)
        {
            if (_queryableSource == null)
            {
                return Enumerable.Empty<object>();
            }

            // Uses the unfiltered source, so only the filter passed in restricts the values.
            return _queryableSource.GetDistinctValues(propertyName, filter); 
        }

        #endregion

        #endregion
    }
}
