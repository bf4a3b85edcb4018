/*
 * Rewrites LINQ expression trees so string searches and cast comparisons take forms a query
 * provider can translate. VisitBinary turns any binary node whose left side calls IndexOf into a
 * Contains call, negated when the node tests that the text is absent. Otherwise it unwraps casts that are compared with integer constants, and turns
 * equality without method calls into object.Equals. VisitMethodCall rebuilds StartsWith and
 * EndsWith as their single-string overloads. Each rebuilt call keeps only its first argument, and
 * the nodes built by these replacements are returned without visiting their children.
 */
using System;
using System.Reflection;
using System.Linq.Expressions;
namespace Galbemex.UI.WPF.Scripting
{
  /// <summary>
  /// This class shortens expression trees by replacing custom methods with supported ones.
  /// </summary>
  public class LinqSearchMethodsVisitor : ExpressionVisitor
  {
    /// <summary>
    /// Replaces custom methods in binary expressions with supported ones.
    /// </summary>
    protected override Expression VisitBinary(BinaryExpression node)
    {
      // For example, Name.IndexOf("ab") >= 0 becomes Name.Contains("ab"), and a test that the
      // text is absent (IndexOf < 0 or == -1) becomes !Name.Contains("ab").
      if (IsCallToMethod(node.Left, "IndexOf"))
      {
        Expression contains = TransformToSupportedMethod(node.Left as MethodCallExpression, "Contains");
        var position = node.Right as ConstantExpression;
        bool absent = position != null && (node.NodeType == ExpressionType.LessThan && 0.Equals(position.Value) || node.NodeType == ExpressionType.Equal && (-1).Equals(position.Value));
        return absent ? Expression.Not(contains) : contains;
      }
      else
      {
        Expression left = node.Left;
        Expression right = node.Right;

        // Either operand may be replaced, so both are passed by reference and the cast and the
        // constant are swapped out as a pair.
        TryUseSqlFieldTypes(ref left, ref right);

        // The check looks at the original operands, so a method call on either side keeps the
        // plain == operator.
        if (node.NodeType == ExpressionType.Equal && CanUseCompare(node))
        {
          MethodInfo equals = typeof(object).GetMethod("Equals", new[] { typeof(object) });
          return Expression.Call(left, equals, Expression.Convert(right, typeof(object)));
        }

        node = Expression.MakeBinary(node.NodeType, left, right);
      }
      return base.VisitBinary(node);
    }

    private bool CanUseCompare(BinaryExpression node)
    {
      return node.Left.NodeType != ExpressionType.Call && node.Right.NodeType != ExpressionType.Call;
    }

    private void TryUseSqlFieldTypes(ref Expression left, ref Expression right)
    {
      ReduceTypes(ref left, ref right);
      // This runs both ways so the constant may sit on either side, as in (int)Code == 5 or 5 ==
      // (int)Code.
      ReduceTypes(ref right, ref left);
    }

    private void ReduceTypes(ref Expression left, ref Expression right)
    {
      if (left.NodeType == ExpressionType.Convert && ((UnaryExpression)left).Operand.NodeType != ExpressionType.Constant)
      {
        UnaryExpression castLeft = (UnaryExpression)left;
        Type castToType = castLeft.Operand.Type;
        if (right.NodeType == ExpressionType.Constant)
        {
          ConstantExpression rightConstant = (ConstantExpression)right;
          if (rightConstant.Value == null)
          {
            return;
          }
          string strValue = rightConstant.Value.ToString();
          object constantValue = null;

          // Only Int32, UInt32, Int64 and UInt64 constants are re-parsed. For example, (int)Code
          // == 5 with a short Code becomes Code == (short)5. When ParseNumber yields null, the
          // cast stays.
          if (Type.GetTypeCode(right.Type) >= TypeCode.Int32 && Type.GetTypeCode(right.Type) <= TypeCode.UInt64)
          {
            constantValue = ExpressionParser.ParseNumber(strValue, castToType);
          }

          if (constantValue != null)
          {
            left = castLeft.Operand;
            right = Expression.Constant(constantValue, castToType);
          }
        }
      }
    }

    /// <summary>
    /// Replaces custom methods in method calls with supported ones.
    /// </summary>
    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
      if (IsCallToMethod(node, "StartsWith"))
      {
        return TransformToSupportedMethod(node, "StartsWith");
      }
      else if (IsCallToMethod(node, "EndsWith"))
      {
        return TransformToSupportedMethod(node, "EndsWith");
      }
      return base.VisitMethodCall(node);
    }

    private Expression TransformToSupportedMethod(MethodCallExpression node, string methodName)
    {
      // node.Object must be a string instance, because the single-string overload is looked up on
      // string.
      MethodInfo method = typeof(string).GetMethod(methodName, new[] { typeof(string) });
      return Expression.Call(node.Object, method, node.Arguments[0]);
    }

    private bool IsCallToMethod(Expression node, string methodName)
    {
      // This matches by method name alone, regardless of the declaring type or overload.
      var castedNode = node as MethodCallExpression;
      if (castedNode != null)
      {
        var currentMethod = castedNode.Method.Name;
        return methodName == currentMethod;
      }

      return false;
    }
  }
}
