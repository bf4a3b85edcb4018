using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Galbemex.UI.Utils
{
    /// <summary>
    /// Untyped LINQ operators for queries whose element type is known only at run time.
    /// </summary>
    public static class QueryableExtensions
    {
        public static int Count(this IQueryable source)
        {
            return source.Provider.Execute<int>(Expression.Call(typeof(Queryable), "Count", new[] { source.ElementType }, source.Expression));
        }

        /// <summary>
        /// Skips startIndex items and takes count items.
        /// </summary>
        public static IQueryable Slice(this IQueryable source, int startIndex, int count)
        {
            Expression skip = Expression.Call(typeof(Queryable), "Skip", new[] { source.ElementType }, source.Expression, Expression.Constant(startIndex));
            return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Take", new[] { source.ElementType }, skip, Expression.Constant(count)));
        }

        public static IQueryable WhereFilter(this IQueryable source, LambdaExpression filter)
        {
            return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Where", new[] { source.ElementType }, source.Expression, Expression.Quote(filter)));
        }

        /// <summary>
        /// Keeps the items whose property equals value.
        /// </summary>
        public static IQueryable WhereEquals(this IQueryable source, string propertyName, object value)
        {
            ParameterExpression item = Expression.Parameter(source.ElementType, "item");
            MemberExpression property = Expression.Property(item, propertyName);
            return source.WhereFilter(Expression.Lambda(Expression.Equal(property, Expression.Constant(value, property.Type)), item));
        }

        /// <summary>
        /// The distinct values of the property among the items that pass the filter, if one is given.
        /// </summary>
        public static IEnumerable<object> GetDistinctValues(this IQueryable source, string propertyName, LambdaExpression filter)
        {
            IQueryable query = filter == null ? source : source.WhereFilter(filter);
            ParameterExpression item = Expression.Parameter(query.ElementType, "item");
            LambdaExpression selector = Expression.Lambda(Expression.Property(item, propertyName), item);
            IQueryable values = query.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Select", new[] { query.ElementType, selector.ReturnType }, query.Expression, Expression.Quote(selector)));
            values = values.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Distinct", new[] { values.ElementType }, values.Expression));
            return values.Cast<object>().ToList();
        }
    }
}
