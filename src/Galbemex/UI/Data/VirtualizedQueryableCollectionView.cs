/*
 * Provides a virtualized collection view over an IQueryable: the element type and the source count
 * come straight from the query. Every root group it creates receives the same lock object, which
 * is passed on to that root's data provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Galbemex.UI.Utils;


namespace Galbemex.UI.Data
{
    public class VirtualizedQueryableCollectionView : VirtualizedCollectionViewBase
    {
        private IQueryable _queryable;
        private object _pageManagerSyncRoot;

        public VirtualizedQueryableCollectionView(IQueryable queryable)
        {
            _queryable = queryable;
            _pageManagerSyncRoot = new object();
        }

        public IQueryable QueryableSource
        {
            get { return _queryable; }
        }

        /// <summary>
        /// The virtual count is instead requested by the root group's constructor.
        /// </summary>
        protected override void AsyncQueryVirtualCount()
        {
            //not needed
        }


        public override IEnumerable<object> GetDistinctValues(string propertyName, LambdaExpression filter)
        {
            return ((VirtualizedQueryableCollectionViewGroupRoot)this.RootGroup).GetDistinctValues(propertyName, filter);
        }

        protected override int QuerySourceCount()
        {
            return _queryable.Count();
        }

        public override Type ItemType
        {
            get
            {
                return _queryable.ElementType;
            }
        }


        internal override VirtualizedCollectionViewGroup CreateNewRootGroup()
        {
            // With no group descriptions, the root is bottom level and holds the items directly.
            return new VirtualizedQueryableCollectionViewGroupRoot(this, _pageManagerSyncRoot, this.GroupDescriptions == null ||
                                                                        this.GroupDescriptions.Count == 0);
        }
    }

}
