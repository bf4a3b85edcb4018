/*
 * Keeps one filter criterion per property (or per set of properties), each the text typed for it,
 * and builds from them one condition on Instance: the criteria are AND-ed (or OR-ed when
 * UseLogicalAnd is false), and within a criterion each property's parsed terms are OR-ed. The
 * condition is handed out as a typed lambda for queries, as a lambda over object, or compiled to
 * a predicate over object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Galbemex.UI.WPF.Scripting
{
  public partial class ExpressionFilter
  {
    protected ParameterExpression _instance;
    private readonly Type _itemType;
    private Func<Expression, string, Expression> _findMember;
    private readonly Dictionary<string, object> _externals = new Dictionary<string, object>();
    private readonly Dictionary<string, Expression> _propertyExpressions = new Dictionary<string, Expression>();
    private readonly Dictionary<string, FilterInfo> _criteria = new Dictionary<string, FilterInfo>();

    public ExpressionFilter(Type itemType)
    {
      _itemType = itemType;
      _instance = Expression.Parameter(itemType, "it");
      UseLogicalAnd = true;
    }

    /// <summary>
    /// True if an item must meet every criterion, false if one is enough.
    /// </summary>
    public bool UseLogicalAnd { get; set; }

    /// <summary>
    /// The item that the built conditions test.
    /// </summary>
    public ParameterExpression Instance => _instance;

    /// <summary>
    /// Names that a filter text may use, with their values or expressions.
    /// </summary>
    public Dictionary<string, object> Externals => _externals;

    public bool CanFilter => _criteria.Count > 0;

    /// <summary>
    /// Makes the values of propertyName come from another property path, or from a call
    /// "External.Method(it.Path)" of an external on the item's value, whose result is read as text.
    /// </summary>
    public void SetPropertyExpression(string propertyName, string propertyExpression)
    {
      _propertyExpressions[propertyName] = ParsePropertyExpression(propertyExpression);
    }

    private Expression ParsePropertyExpression(string text)
    {
      Match call = Regex.Match(text, @"^\s*(\w+)\.(\w+)\((.*)\)\s*$");
      object external;
      if (call.Success && _externals.TryGetValue(call.Groups[1].Value, out external))
      {
        MethodInfo method = external.GetType().GetMethod(call.Groups[2].Value);
        Expression value = ParsePropertyExpression(call.Groups[3].Value);
        value = Expression.Convert(value, method.GetParameters()[0].ParameterType);
        return ExpressionParser.PromoteToString(Expression.Call(Expression.Constant(external), method, value));
      }
      string path = text.Trim();
      return ExpressionParser.GenerateProperty(_instance, path.StartsWith("it.") ? path.Substring(3) : path, _findMember, true);
    }

    public Expression GetPropertyExpression(string propertyName)
    {
      Expression expression;
      if (_propertyExpressions.TryGetValue(propertyName, out expression))
      {
        return expression;
      }
      return ExpressionParser.GenerateProperty(_instance, propertyName, _findMember, false);
    }

    public void UpdateCriterion(string propertyName, string expression)
    {
      UpdateCriterion(propertyName, expression, StringValuesFilterType.Contains);
    }

    /// <summary>
    /// Sets the filter text of a property; an empty text removes its criterion.
    /// </summary>
    public void UpdateCriterion(string propertyName, string expression, StringValuesFilterType stringValuesFilterType)
    {
      UpdateMultipleCriterion(new[] { propertyName }, expression, new[] { stringValuesFilterType });
    }

    /// <summary>
    /// Sets one filter text that an item meets if any of the properties matches it.
    /// </summary>
    public void UpdateMultipleCriterion(string[] properties, string expression, StringValuesFilterType[] stringValuesFilterTypes)
    {
      string key = string.Join("|", properties);
      if (string.IsNullOrEmpty(expression))
      {
        _criteria.Remove(key);
      }
      else
      {
        _criteria[key] = new FilterInfo { FilterExpression = expression, Properties = properties, TextFilterTypes = stringValuesFilterTypes };
      }
    }

    /// <summary>
    /// The condition of all criteria, as a lambda on the item type.
    /// </summary>
    public LambdaExpression BuildLambda()
    {
      return Expression.Lambda(BuildCondition(_criteria.Keys), _instance);
    }

    /// <summary>
    /// The condition of the criteria of the given properties only.
    /// </summary>
    public LambdaExpression BuildLambda(string[] properties)
    {
      return Expression.Lambda(BuildCondition(properties), _instance);
    }

    /// <summary>
    /// The condition of the criteria of the given properties, as a lambda over object.
    /// </summary>
    public LambdaExpression BuildPredicateLambda(string[] properties)
    {
      return BuildObjectLambda(BuildCondition(properties), null);
    }

    public Func<object, bool> Build()
    {
      return (Func<object, bool>)BuildDelegate(BuildCondition(_criteria.Keys), null);
    }

    /// <summary>
    /// Compiles a condition on Instance to a predicate over object.
    /// </summary>
    /// <param name="item">The predicate's parameter, or null for a new one.</param>
    public Delegate BuildDelegate(Expression condition, ParameterExpression item)
    {
      return BuildObjectLambda(condition, item).Compile();
    }

    private LambdaExpression BuildObjectLambda(Expression condition, ParameterExpression item)
    {
      item = item ?? Expression.Parameter(typeof(object), "item");
      Expression body = Expression.Block(new[] { _instance }, Expression.Assign(_instance, Expression.Convert(item, _itemType)), condition);
      return Expression.Lambda<Func<object, bool>>(body, item);
    }

    private Expression BuildCondition(IEnumerable<string> keys)
    {
      Expression result = null;
      foreach (string key in keys.ToList())
      {
        FilterInfo criterion;
        if (_criteria.TryGetValue(key, out criterion))
        {
          Expression condition = BuildFilterExpression(criterion.FilterExpression, criterion.Properties, criterion.TextFilterTypes);
          result = result == null ? condition : UseLogicalAnd ? Expression.AndAlso(result, condition) : Expression.OrElse(result, condition);
        }
      }
      return result ?? Expression.Constant(true);
    }

    /// <summary>
    /// The condition that one of the properties matches the filter text; a property whose text
    /// does not parse adds false.
    /// </summary>
    public Expression BuildFilterExpression(string expression, string[] properties, StringValuesFilterType[] stringValuesFilterTypes)
    {
      Expression result = null;
      for (int i = 0; i < properties.Length; i++)
      {
        if (!string.IsNullOrEmpty(properties[i]) && stringValuesFilterTypes[i] != StringValuesFilterType.None)
        {
          Expression condition;
          try
          {
            condition = Parse(expression, properties[i], stringValuesFilterTypes[i]);
          }
          catch (Exception)
          {
            // A text that does not fit the property's type matches nothing there.
            condition = Expression.Constant(false);
          }
          result = result == null ? condition : Expression.OrElse(result, condition);
        }
      }
      return result ?? Expression.Constant(false);
    }

    /// <summary>
    /// The condition that the property matches one of the terms of the filter text.
    /// </summary>
    public Expression Parse(string expression, string propertyName, StringValuesFilterType stringValuesFilterType)
    {
      Expression property = GetPropertyExpression(propertyName);
      if (property == null)
      {
        throw new ArgumentException(string.Format("'{0}' has no property '{1}'.", _itemType.Name, propertyName), nameof(propertyName));
      }

      // Dates are compared by day, as the grid shows them and as date filters are written.
      if (property.Type == typeof(DateTime))
      {
        property = Expression.Property(property, "Date");
      }
      else if (property.Type == typeof(DateTime?))
      {
        property = Expression.Condition(Expression.Property(property, "HasValue"),
          Expression.Convert(Expression.Property(Expression.Property(property, "Value"), "Date"), typeof(DateTime?)),
          Expression.Constant(null, typeof(DateTime?)));
      }

      var parser = new ExpressionParser(new[] { _instance }, expression, new object[] { _externals }, property.Type);
      parser.UnknownIdentifierAsLiteral = true;
      parser.SetImplicitExpression(property);

      Expression result = null;
      foreach (Expression term in ParseList(parser))
      {
        Expression condition;
        try
        {
          condition = MakeCondition(term, property, stringValuesFilterType);
        }
        catch (InvalidOperationException)
        {
          // A term that cannot apply to the property's type matches nothing; the other terms still count.
          condition = Expression.Constant(false);
        }
        result = result == null ? condition : Expression.OrElse(result, condition);
      }
      return result ?? Expression.Constant(true);
    }

    internal virtual Expression[] ParseList(ExpressionParser parser)
    {
      return parser.ParseList();
    }

    /// <summary>
    /// Turns a parsed term into a condition on the property: conditions stay, a range bounds the
    /// property, and a value is found in text (Contains) or compared for equality.
    /// </summary>
    protected virtual Expression MakeCondition(Expression expression, Expression property, StringValuesFilterType stringValuesFilterType)
    {
      // A bool constant is a value when the property is bool; any other bool term is a condition.
      bool isBoolValue = expression is ConstantExpression && ExpressionParser.GetNonNullableType(property.Type) == typeof(bool);
      if (expression.Type == typeof(bool) && !isBoolValue)
      {
        return expression;
      }

      var constant = expression as ConstantExpression;
      if (constant != null && constant.Value is Interval)
      {
        var interval = (Interval)constant.Value;
        return Expression.AndAlso(ExpressionParser.GenerateGreaterThanEqual(property, interval.Begin), ExpressionParser.GenerateLessThanEqual(property, interval.End));
      }

      // The empty value ("") of a value list stands for the items that have no value.
      if (constant != null && "".Equals(constant.Value) && (property.Type != typeof(string) || stringValuesFilterType == StringValuesFilterType.Equals))
      {
        if (property.Type == typeof(string))
        {
          return Expression.Call(typeof(string), "IsNullOrEmpty", null, property);
        }
        return property.Type.IsValueType && !ExpressionParser.IsNullableType(property.Type)
          ? (Expression)Expression.Constant(false)
          : Expression.Equal(property, Expression.Constant(null, property.Type));
      }

      if (property.Type == typeof(string) && stringValuesFilterType == StringValuesFilterType.Contains)
      {
        Expression value = ExpressionParser.PromoteToString(expression);
        var indexOf = typeof(string).GetMethod("IndexOf", new[] { typeof(string), typeof(StringComparison) });
        return Expression.AndAlso(Expression.NotEqual(property, Expression.Constant(null, typeof(string))),
          Expression.GreaterThanOrEqual(Expression.Call(property, indexOf, value, Expression.Constant(StringComparison.CurrentCultureIgnoreCase)), Expression.Constant(0)));
      }

      return ExpressionParser.GenerateEqual(property, expression);
    }
  }
}
