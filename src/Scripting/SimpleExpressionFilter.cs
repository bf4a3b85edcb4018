/*
 * Builds predicates that test items of the filter's item type against parsed lists of literal
 * values, either through configured key properties or through named properties. SetKeyProperties
 * must run before BuildMatch. It resolves key paths on Instance, and BuildMatch then turns each
 * parsed value, tuple or interval into equality or range tests on those keys, ORs them and
 * compiles the result. Long lists are compiled in chunks whose delegates are kept in
 * _existingPredicates and OR-ed through invocations, so no single tree grows without bound.
 * BuildFilterCondition and BuildLambda go through the base class parsing instead, where value
 * lists themselves count as true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Galbemex.UI.WPF.Scripting
{
  /// <summary>
  /// Expression filter that parses simple value lists.
  /// </summary>
  public class SimpleExpressionFilter : ExpressionFilter
  {
    /// <summary>
    /// This bounds both the conditions OR-ed into one compiled chunk (each chunk ends up holding
    /// 601) and the number of chunk delegates kept before they are folded together.
    /// </summary>
    const int MaxPredicateConditionCount = 600;

    private Expression[] _keyProperties;
    private string[] _keyPropertiesPaths;

    /// <summary>
    /// Holds the chunk delegates of the current BuildMatch call, wrapped as constants. It is
    /// cleared at the start of each call.
    /// </summary>
    private List<Expression> _existingPredicates = new List<Expression>();

    /// <summary>
    /// Constructor for new object.
    /// </summary>
    public SimpleExpressionFilter(Type itemType)
      : base(itemType)
    {
      UseLogicalAnd = false;
    }

    /// <summary>
    /// References to expression paths of bound primary key. 
    /// </summary>
    public Expression[] KeyProperties
    {
      get { return _keyProperties; }
    }

    /// <summary>
    /// Paths of primary key properties.
    /// </summary>
    public string[] KeyPropertiesPaths
    {
      get { return _keyPropertiesPaths; }
    }

    internal override Expression[] ParseList(ExpressionParser parser)
    {
      return parser.ParseSimpleList();
    }


    /// <summary>
    /// Sets properties that are used for determining whether items are found.
    /// </summary>
    /// <param name="keyProperties">Properties by path.</param>
    public void SetKeyProperties(string[] keyProperties)
    {
      // A null argument leaves the previous keys in place.
      if (keyProperties != null)
      {
        _keyPropertiesPaths = keyProperties;
        // Paths that GenerateProperty cannot resolve are dropped, so _keyProperties can be shorter
        // than _keyPropertiesPaths, and values must then match the shorter count. String keys are
        // wrapped as key ?? "" so that a null key is compared as an empty string.
        _keyProperties = keyProperties
          .Select(path => ExpressionParser.GenerateProperty(Instance, path))
          .Where(p => p != null)
          .Select(p => p.Type == typeof(string) ? Expression.Coalesce(p, Expression.Constant(string.Empty)) : p).ToArray();
      }
    }

    /// <summary>
    /// Builds multiple values filter condition.
    /// </summary>
    /// <param name="expression">Expression of condition.</param>
    /// <returns>Additional condition function.</returns>
    public Delegate BuildFilterCondition(string expression, string[] properties, StringValuesFilterType[] stringValuesFilterTypes)
    {
      var conditionExpression = BuildFilterExpression(expression, properties, stringValuesFilterTypes);
      // Compiles the condition that the base class builds from the given properties and filter
      // types.
      return BuildDelegate(conditionExpression, null);
    }

    /// <summary>
    /// Builds a predicate that matches items whose key properties equal listed values or fall into listed intervals.
    /// </summary>
    /// <param name="expression">Expression of condition.</param>
    /// <returns>Predicate delegate, or null if the expression cannot be parsed.</returns>
    public Delegate BuildMatch(string expression)
    {
      try
      {
        // Without keys nothing can match, so the predicate is constant false.
        if (_keyProperties == null || _keyProperties.Length == 0)
        {
          return BuildDelegate(Expression.Constant(false), null);
        }

        Type firstSourceType = typeof(object);
        // Only a single key gives the parser a target type and an implicit expression. Composite
        // keys are parsed against object.
        if (_keyProperties.Length == 1)
        {
          firstSourceType = _keyProperties[0].Type;
        }

        var sqlExpressionParser = new ExpressionParser(new[] { Instance }, expression, new object[] { Externals }, firstSourceType);
        sqlExpressionParser.UnknownIdentifierAsLiteral = true;
        if (_keyProperties.Length == 1)
        {
          sqlExpressionParser.SetImplicitExpression(_keyProperties[0]);
        }
        var expressions = ParseList(sqlExpressionParser);
        int count = expressions.Length;

        List<Expression> conditions = new List<Expression>();
        for (int i = 0; i < count; i++)
        {
          var condition = MakeMatchCondition(expressions[i]);
          if (condition != null)
          {
            conditions.Add(condition);
          }
        }

        // An empty list leaves this null, and it ends up as constant true, so it matches every
        // item. This differs from the case with no keys, which matches nothing.
        Expression resultCondition = conditions.Count > 0 ? conditions[0] : null;
        int elementCount = 0;
        _existingPredicates.Clear();
        for (int i = 1; i < count; i++)
        {
          // elementCount passes 600 after conditions[0] plus 600 more, so each chunk holds 601
          // conditions. For example, 1500 values give two compiled chunks of 601 and a tail of
          // 298, and the final predicate is chunk1(x) || chunk2(x) || tail(x).
          if (MaxPredicateConditionCount < ++elementCount)
          {
            var predicate = BuildDelegate(resultCondition, null);
            _existingPredicates.Add(Expression.Constant(predicate));
            // Once 600 chunk delegates are stored, they are folded into one delegate that replaces
            // them, so the list never grows past 600.
            if(_existingPredicates.Count + 1 > MaxPredicateConditionCount)
            {
              var combinedPredicate = BuildExistingPredicates();
              _existingPredicates.Clear();
              _existingPredicates.Add(Expression.Constant(combinedPredicate));
            }
            // The condition that overflowed the chunk starts the next one.
            resultCondition = conditions[i];
            elementCount = 0;
          }
          else
          {
            resultCondition = Expression.OrElse(resultCondition, conditions[i]);
          }
        }

        if(resultCondition == null)
        {
          resultCondition = Expression.Constant(true);
        }
        var result = BuildDelegate(resultCondition, null);

        // Only when chunks were made is the tail added as the last delegate and everything OR-ed
        // by invocation. Otherwise the single compiled tree is returned.
        if(_existingPredicates.Count > 0)
        {
          _existingPredicates.Add(Expression.Constant(result));
          result = BuildExistingPredicates();
        }

        return result;
      }
      catch (System.Exception) { }
      // Any parse or build failure ends here, so callers get null rather than an exception.
      return null;
    }

    private Delegate BuildExistingPredicates()
    {
      // Each stored delegate is invoked with the shared Instance parameter, and OrElse stops at
      // the first chunk that matches.
      System.Linq.Expressions.Expression resultingExpression = Expression.Invoke(_existingPredicates[0], Instance);
      for (int i = 1; i < _existingPredicates.Count; i++)
      {
        var invocation = Expression.Invoke(_existingPredicates[i], Instance);
        resultingExpression = Expression.OrElse(resultingExpression, invocation);
      }
      return BuildDelegate(resultingExpression, null);
    }


    private Expression MakeMatchCondition(Expression expression)
    {
      // Boolean results from the parser are already conditions and pass through unchanged.
      if (expression.Type == typeof(bool)) return expression;
      ConstantExpression constant = expression as ConstantExpression;
      if (constant != null)
      {
        if (constant.Type == typeof(Interval))
        {
          Interval interval = (Interval)constant.Value;
          ConstantExpression begin = interval.Begin as ConstantExpression;
          ConstantExpression end = interval.End as ConstantExpression;
          // Both bounds must be constants, and the interval is inclusive at both ends. For a
          // composite key each component is bounded separately, so (1,5)..(3,9) requires 1<=k1<=3
          // and 5<=k2<=9, rather than an ordering of tuples.
          if (end != null && begin != null)
          {
            return Expression.AndAlso(GenerateGreaterThanEqual(begin), GenerateLessThanEqual(end));
          }
        }
        else
        {
          return GenerateEqual(constant);
        }
      }

      // Non-constant expressions, and intervals with a non-constant bound, match nothing.
      return Expression.Constant(false);
    }

    private Expression GenerateEqual(ConstantExpression expression)
    {
      // A tuple arrives as a constant holding an Expression[], and a single value is treated as a
      // one-element tuple.
      var operands = expression.Type == typeof(Expression[]) ? (Expression[])expression.Value : new Expression[] { expression };
      // The value count must equal the key count, for example two values for a two-part key.
      // Otherwise the condition is constant false.
      if (operands.Length == _keyProperties.Length)
      {
        Expression left = _keyProperties[0];
        Expression right = operands[0];
        // String keys skip promotion. For other keys whose value has a different type,
        // CheckAndPromoteOperands may replace both operands by reference before GenerateEqual
        // runs.
        if (left.Type != typeof(string) && left.Type != right.Type)
        {
          ExpressionParser.CheckAndPromoteOperands(typeof(ExpressionParser.IEqualitySignatures), "==", ref left, ref right, 0, null);
        }
        var resultExpression = ExpressionParser.GenerateEqual(left, right);
        for (int i = 1; i < operands.Length; i++)
        {
          left = _keyProperties[i];
          right = operands[i];
          if (left.Type != typeof(string) && left.Type != right.Type)
          {
            ExpressionParser.CheckAndPromoteOperands(typeof(ExpressionParser.IEqualitySignatures), "==", ref left, ref right, 0, null);
          }
          resultExpression = Expression.AndAlso(resultExpression, ExpressionParser.GenerateEqual(left, right));
        }
        return resultExpression;
      }
      return Expression.Constant(false);
    }


    private Expression GenerateLessThanEqual(ConstantExpression expression)
    {
      var operands = expression.Type == typeof(Expression[]) ? (Expression[])expression.Value : new Expression[] { expression };
      // This uses the same count rule as GenerateEqual; the comparison itself brings a bound to
      // its key's type, as 10 to a decimal? key.
      if (operands.Length == _keyProperties.Length)
      {
        var resultExpression = ExpressionParser.GenerateLessThanEqual(_keyProperties[0], operands[0]);
        for (int i = 1; i < operands.Length; i++)
        {
          resultExpression = Expression.AndAlso(resultExpression, ExpressionParser.GenerateLessThanEqual(_keyProperties[i], operands[i]));
        }
        return resultExpression;
      }
      return Expression.Constant(false);
    }

    private Expression GenerateGreaterThanEqual(ConstantExpression expression)
    {
      var operands = expression.Type == typeof(Expression[]) ? (Expression[])expression.Value : new Expression[] { expression };
      if (operands.Length == _keyProperties.Length)
      {
        var resultExpression = ExpressionParser.GenerateGreaterThanEqual(_keyProperties[0], operands[0]);
        for (int i = 1; i < operands.Length; i++)
        {
          resultExpression = Expression.AndAlso(resultExpression, ExpressionParser.GenerateGreaterThanEqual(_keyProperties[i], operands[i]));
        }
        return resultExpression;
      }
      return Expression.Constant(false);
    }

    /// <summary>
    /// Make logical condition for a parsed expression; value lists always pass.
    /// </summary>
    /// <param name="expression">Expression.</param>
    /// <returns>Filter condition.</returns>
    protected override Expression MakeCondition(Expression expression, Expression property, StringValuesFilterType stringValuesFilterType)
    {
      var constant = expression as ConstantExpression;
      // Value lists yield true here, so in the base filter a list never excludes an item on its
      // own.
      if (constant != null && constant.Type == typeof(Expression[]))
      {
        return Expression.Constant(true);
      }
      return base.MakeCondition(expression, property, stringValuesFilterType);
    }

    public Expression BuildLambda(string expression, string[] properties, StringValuesFilterType[] stringValuesFilterTypes)
    {
      // Starts from false and ORs in each property's condition. An empty properties array, or one
      // whose entries are all blank, gives a lambda that is always false.
      System.Linq.Expressions.Expression condition = System.Linq.Expressions.Expression.Constant(false);
      for (int i = 0; i < properties.Length; i++)
      {
        // stringValuesFilterTypes is indexed in step with properties and must be at least as long.
        if (!string.IsNullOrEmpty(properties[i]))
        {
          Expression expr;
          try
          {
            expr = Parse(expression, properties[i], stringValuesFilterTypes[i]);
          }
          catch (System.Exception)
          {
            // A property whose parse fails contributes false instead of stopping the other
            // properties.
            expr = System.Linq.Expressions.Expression.Constant(false);
          }
          condition = System.Linq.Expressions.Expression.OrElse(condition, expr);
        }
      }

      return System.Linq.Expressions.Expression.Lambda(condition, _instance);
    }
  }
}
