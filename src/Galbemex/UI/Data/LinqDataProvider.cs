/*
 * Answers count and range requests from a virtualized grid by running LINQ queries against a
 * group's queryable source on thread-pool threads, then hands results back through AsyncQueryInfo.
 * OnQueryCount and OnQueryData pack each request into an object array and queue AsyncGatherCount
 * or AsyncGatherItems. Those methods check ShouldAbort, take the shared sync-root lock, recheck
 * abort and connection, run the query, and report either EndQuery with results or AbortQuery plus
 * an Error message. The remaining helpers build Where, OrderBy and ThenBy calls as expression
 * trees, so filters and sort orders can be composed onto any provider's IQueryable at run time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

using Galbemex.UI.Utils;

namespace Galbemex.UI.Data
{
    /// <summary>
    /// A <see cref="IDataProvider"/> to query a <see cref="VirtualizedObservableCollection{T}"/>.
    /// </summary>
    public class LinqDataProvider : IDataProvider
    {
        /// <summary>
        /// Shared with any other code that locks the same object, so every query here runs
        /// serialized with those other users. It is assigned only in the constructor.
        /// </summary>
        private object _syncRoot;

        /// <summary>
        /// Initializes a new instance of the <see cref="LinqDataProvider"/> class.
        /// </summary>
        /// <param name="syncRoot">The object that will be used to lock access to queryable sources.</param>
        public LinqDataProvider(object syncRoot)
        {
            // The caller supplies the lock object. It must not be null, because both gather
            // methods lock on it and locking on null throws.
            _syncRoot = syncRoot;
        }

        #region IDataProvider Members

        /// <summary>
        /// Initiate an asynchronous query for item counts.
        /// </summary>
        /// <param name="group">The group of items retrieved in the query. It may be the root group itself.</param>
        /// <param name="queryInfo"><see cref="AsyncQueryInfo"/> to callback to indicate
        /// the completion of the query.</param>
        public void OnQueryCount(VirtualizedCollectionViewGroup group, AsyncQueryInfo queryInfo)
        {
            // Fire and forget. When the query is ready, the callback will occur.
            int itemCount = ((VirtualizedQueryableCollectionViewGroup)group).VirtualItemCount;

            // The state array order (query info first, group second) must match the indexes
            // AsyncGatherCount reads. The call returns at once, and the counts arrive later
            // through the query info.
            ThreadPool.QueueUserWorkItem(AsyncGatherCount, new object[] { queryInfo, group });
        }

        /// <summary>
        /// Executes a query to get atomic group counts.
        /// </summary>
        /// <param name="state">An array of arguments to pass to the query. The array must contain
        /// an <see cref="AsyncQueryInfo "/> and the <see cref="VirtualizedQueryableCollectionViewGroup"/>
        /// to be queried.</param>
        private void AsyncGatherCount(object state)
        {
            object[] stateArray = (object[])state;
            AsyncQueryInfo queryInfo = stateArray[0] as AsyncQueryInfo;
            // Checking before the lock means a request that is already cancelled does not wait on
            // a contended lock.
            if (queryInfo.ShouldAbort)
            {
                return; // aborted
            }

            object[] result = null;

            // Holding the sync root keeps these Count calls from overlapping with other code that
            // holds the same lock while it uses the source.
            lock (_syncRoot)
            {
                VirtualizedQueryableCollectionViewGroup group = stateArray[1] as VirtualizedQueryableCollectionViewGroup;
                var root = group as VirtualizedQueryableCollectionViewGroupRoot;
                // Check again to see if it's been aborted while waiting for the sync root (this function
                // runs on a seperate thread since it must acquire a lock)
                if (queryInfo.ShouldAbort || !group.IsConnected)
                {
                    // Returning here leaves the query info untouched: no result and no error is
                    // reported for an aborted or disconnected group.
                    return;
                }

                IQueryable queryable = group.UnsortedFilteredQueryable;

                // Only retrieve the source item count if we have a filter applied (which will result
                // in reaching the else block just below this). Retrieving the source count could 
                // potentially be expensive: for instance if the source query is a simple LINQ to SQL "Customers"
                // collection, it would result in a call to Customers.Count() which simply returns what they
                // refer to as the "cached" count, but is easily could be inaccurate as the Customers
                // local collection only pull in the first 1000 customers from the databse. They would not
                // tell you the count on the server.
                // A subgroup has no source of its own, so only its filtered count is read.
                bool filtering = root != null && !object.ReferenceEquals(root.QueryableSource, queryable);
                // Filtering is detected by reference: if the filtered queryable is the very same
                // object as the source, no filter was applied. Example: a source of 10,000 rows
                // filtered down to 250 yields {250, 10000}; with no filter the result is just
                // {10000}.
                result = new object[filtering ? 2 : 1];

                try
                {
                    // Count executes the query through the provider, so errors from the underlying
                    // store surface here and are caught below.
                    result[0] = queryable.Count();
                    if (filtering)
                    {
                        result[1] = root.QueryableSource.Count();
                    }
                }
                catch (System.Exception ex)
                {
                    // The query is marked aborted before the error text is stored. Because
                    // EndQuery is never reached, the caller sees a failure rather than a partial
                    // count.
                    queryInfo.AbortQuery();
                    queryInfo.Error = ex.Message;
                    return;
                }
            }

            // This runs after the lock is released, so the completion callback executes without
            // holding the sync root.
            queryInfo.EndQuery(result);
        }

        /// <summary>
        /// Initiate an asynchronous query for a set range of items.
        /// </summary>
        /// <param name="group">The group of items retrieved in the query. It may be the 
        /// root group itself.</param>
        /// <param name="queryInfo">The Index is the starting index of the items in the 
        /// queryable souce, the ItemCount is how many items to pull in. For 
        /// a grouped collection, this is the count of the items in this atomic
        /// group only, eg. one state group containing 10k zip codes.</param>
        public void OnQueryData(VirtualizedCollectionViewGroup group, AsyncQueryInfo queryInfo)
        {
            // Slice is given the requested start index and item count to narrow the group's
            // queryable to that window; enumeration happens later, in AsyncGatherItems.
            VirtualizedQueryableCollectionViewGroup queryableGroup = group as VirtualizedQueryableCollectionViewGroup;
            IQueryable queryable = queryableGroup.Queryable.Slice(queryInfo.StartIndex, queryInfo.RequestedItemsCount);
            // When the view is selecting all, the work runs synchronously on the calling thread
            // instead of the thread pool. The caller then blocks until the range is loaded or
            // aborted.
            bool queueOnThreadPool = !queryableGroup.CollectionView.IsSelectingAll;
            // The array order must match the indexes AsyncGatherItems reads: query info, sliced
            // queryable, group.
            object workItem = new object[] { queryInfo, queryable, group };
            if (queueOnThreadPool)
            {
                // Fire and forget. When the query is ready, the callback will occur.
                ThreadPool.QueueUserWorkItem(AsyncGatherItems, workItem);
            }
            else
            {
                // If the parent control was set to "SelectAll" then we don't
                // want to let the queue get backed up (large amount of items), instead
                // we'll just go ahead and synchronously load all the states -
                // to perform a 'SelectAll' it will be necessary to load every 
                // state anyway.
                AsyncGatherItems(workItem);
            }
        }

        /// <summary>
        /// Executes a query to get a set range of items.
        /// </summary>
        /// <param name="workItem">An array of arguments to pass to the query. The array must contain
        /// an <see cref="AsyncQueryInfo "/>, an <see cref="IQueryable"/> and the <see cref="VirtualizedCollectionViewGroup"/>
        /// that contains the items to be queried.</param>
        private void AsyncGatherItems(object workItem)
        {
            object[] actionArgs = (object[])workItem;
            AsyncQueryInfo queryInfo = actionArgs[0] as AsyncQueryInfo;
            // As with counts, this early check lets a cancelled request skip waiting on the lock.
            if (queryInfo.ShouldAbort)
            {
                return; // aborted
            }

            object[] result = null;

            lock (_syncRoot)
            {
                IQueryable queryable = (IQueryable)actionArgs[1];
                // The group is used only for the connection check; the sliced queryable already
                // carries the filter and range to read.
                VirtualizedCollectionViewGroup queriedGroup = (VirtualizedCollectionViewGroup)actionArgs[2];
                // Check again to see if it's been aborted while waiting for the sync root (this function
                // runs on a seperate thread since it must acquire a lock)
                if (queryInfo.ShouldAbort || !queriedGroup.IsConnected)
                {
                    return;
                }

                // There is one slot per requested item. Slots stay null wherever the sequence
                // yields null or ends early, so a request for 50 that returns 30 items leaves 20
                // trailing nulls.
                result = new object[queryInfo.RequestedItemsCount];
                try
                {
                    IEnumerator enumerator = queryable.GetEnumerator();

                    // Disposing the enumerator releases the provider's reader, also on an error.
                    using (enumerator as IDisposable)
                    {
                        int counter = 0;
                        // The counter advances even for null items, so each item stays at its
                        // position relative to StartIndex.
                        while (enumerator.MoveNext())
                        {
                            if (enumerator.Current != null)
                                result[counter] = enumerator.Current;
                            ++counter;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Same failure path as for counts: mark the query aborted, record the message
                    // and skip EndQuery.
                    queryInfo.AbortQuery();
                    queryInfo.Error = ex.Message;
                    return;
                }
            }

            // The array reaches the caller only after the lock is released and enumeration has
            // fully finished.
            queryInfo.EndQuery(result);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Applies the filter, which dtermines which property is to be checked when 
        /// filtering instances of the item type.
        /// </summary>
        /// <param name="queryableExpression">The queryable source to be filtered.</param>
        /// <param name="filter">The lambda expression used as the where clause.</param>
        /// <returns>The queryable source with the filter applied.</returns>
        protected IQueryable ApplyFilter(IQueryable queryableExpression, LambdaExpression filter)
        {
            // Builds a call to Queryable.Where for the source's element type. The filter is quoted
            // so the provider receives it as an expression tree rather than a delegate. Its
            // parameter type must match ElementType, or Expression.Call throws.
            MethodCallExpression whereExpression = Expression.Call(typeof(Queryable), "Where",
                                new Type[] { queryableExpression.ElementType },
                                queryableExpression.Expression,
                                Expression.Quote(filter));

            // The non-generic CreateQuery lets the provider produce its own query object, which is
            // returned to the caller as an untyped IQueryable.
            return queryableExpression.Provider.CreateQuery(whereExpression);
        }

        /// <summary>
        /// Appends expression to the linq query to sort the results by PropertyName into ascending or descending order, as appropriate.
        /// </summary>
        /// <param name="sortDescriptions">The sort order from the UI.</param>
        /// <param name="query">The queryable source to be ordered.</param>
        /// <returns>The specified query with the additional orderby clause appended to the query</returns>
        internal static IQueryable Order(IQueryable query, SortDescriptionCollection sortDescriptions)
        {
            // A null collection leaves the query unchanged, and so does an empty one, since the
            // loop never runs.
            if (sortDescriptions != null)
            {
                string ascendingSortOrder = "OrderBy";
                string descendingSortOrder = "OrderByDescending";

                // Only the first description uses OrderBy or OrderByDescending. After it the names
                // switch to the ThenBy variants, so later keys refine the ordering instead of
                // replacing it. Example: Name ascending, then Age descending, becomes
                // OrderBy(Name).ThenByDescending(Age).
                foreach (SortDescription sortDescription in sortDescriptions)
                {
                    string sortCommand = sortDescription.Direction == ListSortDirection.Ascending ? ascendingSortOrder : descendingSortOrder;
                    query = GetOrderByExpression(query, sortDescription.PropertyName, sortCommand);
                    ascendingSortOrder = "ThenBy";
                    descendingSortOrder = "ThenByDescending";
                }
            }

            return query;
        }

        /// <summary>
        /// Builds the necessary property information to register a new orderby or thenBy clause for PropertyName
        /// </summary>
        /// <param name="queryable">The queryable source to be ordered.</param>
        /// <param name="sortMethodName">Must be either "OrderBy", "OrderByDescending", "ThenBy", or "ThenByDescending"</param>
        /// <returns>A new linq query with an orderBy clause attached for PropertyName</returns>
        private static IQueryable GetOrderByExpression(IQueryable queryable, string propertyName, string sortMethodName)
        {
            var query = queryable;
            // Builds the key selector x => x.propertyName for the element type.
            // Expression.Property throws if the element type has no property of that name.
            ParameterExpression pe = Expression.Parameter(query.ElementType, "");
            Expression innerProperty = Expression.Property(pe, propertyName);
            UnaryExpression groupLambda = Expression.Quote(Expression.Lambda(innerProperty, pe));
            
            // The two type arguments close the generic Queryable sort method over the element type
            // and the property's type, so the key's real type is kept.
            MethodCallExpression resultExp = Expression.Call(typeof(Queryable), sortMethodName,
                                                                new Type[] { query.ElementType, innerProperty.Type },
                                                                query.Expression, groupLambda);

            // GetMethodInfo reads IQueryProvider.CreateQuery<T> from the lambda without running
            // it. The method is reopened, closed over the element type and invoked, so the
            // provider returns a typed IQueryable<T> rather than the result of the non-generic
            // overload.
            return GetMethodInfo(() =>
                                    query.Provider.CreateQuery<object>(null))
                .GetGenericMethodDefinition()
                .MakeGenericMethod(query.ElementType)
                .Invoke(query.Provider, new object[] { resultExp }) as IQueryable;
        }

        /// <summary>
        /// Returns the <see cref="MethodInfo"/> from the specified <paramref name="func"/> lambda.
        /// </summary>
        /// <param name="func">The lambda to retrieve the <see cref="MethodInfo"/> from</param>
        /// <returns>The <see cref="MethodInfo"/> from the specified <paramref name="func"/> lambda</returns>
        [SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchMemberNames", MessageId = "MethodInfo", 
                         Justification = "This well established pattern mimics existing static .NET Framework members which are MethodInfo objects.")]
        private static MethodInfo GetMethodInfo(Expression<Action> func)
        {
            // The lambda is never compiled or invoked; only its body is inspected. A body that is
            // not a method call makes this cast throw InvalidCastException.
            MethodCallExpression body = (MethodCallExpression)func.Body;

            return body.Method;
        }

        /// <summary>
        /// Executes the specified queryable and returns the enumerable result.
        /// </summary>
        /// <param name="queryable">The queryable source to be executed</param>
        /// <returns>The enumerable result from executing the specified <paramref name="queryable"/></returns>
        private object[] ToArray(IQueryable queryable)
        {
            // The typed range variable casts every item to object during enumeration, which
            // executes the whole query and copies all results into a new array.
            return (from object item in queryable
                    select item).ToArray();
        }

        #endregion
    }
}
