/*
 * A group node over an IQueryable source. Its items are the parent's items whose grouped property
 * equals the group's name; the root overrides that with the view's filtered source. Subgroups are
 * built from one grouped count query, in key order, and each group's items are sorted by the
 * view's sort descriptions before pages are sliced from them.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Galbemex.UI.Utils;

namespace Galbemex.UI.Data
{
    public class VirtualizedQueryableCollectionViewGroup : VirtualizedCollectionViewGroup
    {
        private IQueryable _unsortedFilteredQueryable;
        private IQueryable _queryable;

        public VirtualizedQueryableCollectionViewGroup(object name, int initialItemsCount, int startGlobalIndex, VirtualizedCollectionViewGroup parent, int level, bool isBottomLevel)
            : base(name, initialItemsCount, startGlobalIndex, parent, level, isBottomLevel)
        {
        }

        /// <summary>
        /// The group's items, filtered and sorted.
        /// </summary>
        public IQueryable Queryable => _queryable ??= LinqDataProvider.Order(UnsortedFilteredQueryable, CollectionView.SortDescriptions);

        public IQueryable UnsortedFilteredQueryable => _unsortedFilteredQueryable ??= CreateUnsortedFilteredQueryable();

        protected virtual IQueryable CreateUnsortedFilteredQueryable()
        {
            string propertyName = VirtualizedCollectionViewBase.GetPropertyNameFromGroupDescription(CollectionView.GroupDescriptions[Level]);
            return ((VirtualizedQueryableCollectionViewGroup)Parent).UnsortedFilteredQueryable.WhereEquals(propertyName, Name);
        }

        internal override int QueryItemCount()
        {
            return UnsortedFilteredQueryable.Count();
        }

        protected override void QuerySubCollectionViewGroupList(IList list, GroupDescription subGroupBy, int nextLevel, bool nextLevelIsBottom)
        {
            IQueryable source = UnsortedFilteredQueryable;
            ParameterExpression item = Expression.Parameter(source.ElementType, "item");
            LambdaExpression key = Expression.Lambda(Expression.Property(item, VirtualizedCollectionViewBase.GetPropertyNameFromGroupDescription(subGroupBy)), item);
            var groupCounts = (List<KeyValuePair<object, int>>)typeof(VirtualizedQueryableCollectionViewGroup)
                .GetMethod(nameof(GetGroupCounts), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(source.ElementType, key.ReturnType)
                .Invoke(null, new object[] { source, key });

            int startGlobalIndex = StartGlobalIndex;
            foreach (var groupCount in groupCounts)
            {
                list.Add(new VirtualizedQueryableCollectionViewGroup(groupCount.Key, groupCount.Value, startGlobalIndex, this, nextLevel, nextLevelIsBottom));
                startGlobalIndex += groupCount.Value;
            }
        }

        private static List<KeyValuePair<object, int>> GetGroupCounts<T, TKey>(IQueryable<T> source, Expression<System.Func<T, TKey>> key)
        {
            return source.GroupBy(key).OrderBy(g => g.Key).Select(g => new { g.Key, Count = g.Count() })
                .AsEnumerable().Select(g => new KeyValuePair<object, int>(g.Key, g.Count)).ToList();
        }
    }
}
