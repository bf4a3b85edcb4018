/*
 * The parts of the expression helpers that read a view's ItemProperties (a WPF type): a property
 * that the item type lacks, such as a column of a DataRowView, is read through its descriptor.
 * DynamicExpressionHelper builds compiled getters over untyped items from property paths.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace Galbemex.UI.WPF.Scripting
{
  public partial class ExpressionParser
  {
    public static Expression GenerateProperty(Expression instance, string propertyPath, ReadOnlyCollection<ItemPropertyInfo> itemProperties, bool throwOnError = false)
    {
      return GenerateProperty(instance, propertyPath, FindItemProperty(itemProperties), throwOnError);
    }

    internal static Func<Expression, string, Expression> FindItemProperty(ReadOnlyCollection<ItemPropertyInfo> itemProperties)
    {
      if (itemProperties == null)
      {
        return null;
      }

      return (instance, name) =>
      {
        var descriptor = itemProperties.Where(p => p.Name == name).Select(p => p.Descriptor).OfType<PropertyDescriptor>().FirstOrDefault();
        if (descriptor == null)
        {
          return null;
        }
        Expression value = Expression.Call(Expression.Constant(descriptor), typeof(PropertyDescriptor).GetMethod("GetValue"), Expression.Convert(instance, typeof(object)));
        return Expression.Convert(value, descriptor.PropertyType);
      };
    }
  }

  public partial class ExpressionFilter
  {
    public ExpressionFilter(Type itemType, ReadOnlyCollection<ItemPropertyInfo> itemProperties)
      : this(itemType)
    {
      _findMember = ExpressionParser.FindItemProperty(itemProperties);
    }
  }

  public static class DynamicExpressionHelper
  {
    /// <summary>
    /// A getter (object item) => value of the property path as resultType; null if the path is not
    /// found.
    /// </summary>
    public static LambdaExpression ParsePropertyGet(Type itemType, Type resultType, string propertyName, ReadOnlyCollection<ItemPropertyInfo> itemProperties = null)
    {
      var item = Expression.Parameter(itemType, "it");
      var property = ExpressionParser.GenerateProperty(item, propertyName, itemProperties);
      return property == null ? null : BuildPropertyGet(itemType, resultType, item, property);
    }

    /// <summary>
    /// A getter (object item) => targetExpression as resultType, where targetExpression reads
    /// itemExpression.
    /// </summary>
    public static LambdaExpression BuildPropertyGet(Type itemType, Type resultType, ParameterExpression itemExpression, Expression targetExpression)
    {
      var item = Expression.Parameter(typeof(object), "item");
      Expression value = resultType == typeof(string)
        ? ExpressionParser.PromoteToString(targetExpression)
        : ExpressionParser.PromoteExpression(targetExpression, resultType, true, null) ?? Expression.Convert(targetExpression, resultType);
      Expression body = Expression.Block(new[] { itemExpression }, Expression.Assign(itemExpression, Expression.Convert(item, itemType)), value);
      return Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(object), resultType), body, item);
    }

    public static T BuildDelegate<T>(LambdaExpression lambda)
    {
      return Expression.Lambda<T>(lambda.Body, lambda.Parameters).Compile();
    }
  }
}
