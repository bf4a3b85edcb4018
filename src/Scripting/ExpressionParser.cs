/*
 * Parses the text of a filter into expressions and holds the expression helpers that the filters,
 * sorts and grid sums share. ParseList reads the filter-row language: terms separated by commas,
 * each one a value, an operator and a value (=, <>, !=, <, <=, >, >=), a range a::b, or a text
 * pattern with * (x*, *x, *x*). ParseSimpleList reads pasted lists: values, tuples (a, b) and
 * ranges a-b, where * as a bound leaves that end open. Values are converted to the type of the
 * implicit expression (the filtered property) when one is set, else to the result type; a name
 * found in the externals dictionary stands for its value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Galbemex.UI.WPF.Scripting
{
  /// <summary>
  /// How a plain text value is matched against a text property.
  /// </summary>
  public enum StringValuesFilterType
  {
    None,
    Contains,
    Equals
  }

  public partial class ExpressionParser
  {
    /// <summary>
    /// The operand pairs that the equality operators accept; operands are promoted to the first pair
    /// both of them fit.
    /// </summary>
    public interface IEqualitySignatures
    {
      void F(bool x, bool y);
      void F(int x, int y);
      void F(long x, long y);
      void F(decimal x, decimal y);
      void F(double x, double y);
      void F(DateTime x, DateTime y);
      void F(Guid x, Guid y);
      void F(string x, string y);
      void F(bool? x, bool? y);
      void F(int? x, int? y);
      void F(long? x, long? y);
      void F(decimal? x, decimal? y);
      void F(double? x, double? y);
      void F(DateTime? x, DateTime? y);
      void F(Guid? x, Guid? y);
    }

    private const string Separators = ",;\t\r\n";

    private readonly string _text;
    private readonly Type _resultType;
    private readonly Dictionary<string, object> _externals;
    private Expression _implicitExpression;
    private int _position;

    public ExpressionParser(ParameterExpression[] parameters, string text, object[] values, Type resultType)
    {
      _text = text ?? string.Empty;
      _resultType = resultType ?? typeof(object);
      _externals = values == null ? null : values.OfType<Dictionary<string, object>>().FirstOrDefault();
    }

    /// <summary>
    /// When true, a word that is neither a value of the target type nor an external is read as text.
    /// </summary>
    public bool UnknownIdentifierAsLiteral { get; set; }

    /// <summary>
    /// Sets the expression that values are compared with, usually the filtered property.
    /// </summary>
    public void SetImplicitExpression(Expression expression)
    {
      _implicitExpression = expression;
    }

    private Type TargetType => _implicitExpression != null ? _implicitExpression.Type : _resultType;

    #region Filter-row language

    /// <summary>
    /// Parses comma-separated terms into conditions on the implicit expression, or into value and
    /// range constants that the caller compares.
    /// </summary>
    public Expression[] ParseList()
    {
      return SplitTerms().Select(ParseTerm).Where(e => e != null).ToArray();
    }

    private IEnumerable<string> SplitTerms()
    {
      var term = new StringBuilder();
      bool quoted = false;
      foreach (char c in _text)
      {
        if (c == '"')
        {
          quoted = !quoted;
        }
        if (!quoted && Separators.IndexOf(c) >= 0)
        {
          yield return term.ToString().Trim();
          term.Clear();
        }
        else
        {
          term.Append(c);
        }
      }
      yield return term.ToString().Trim();
    }

    private Expression ParseTerm(string term)
    {
      if (term.Length == 0)
      {
        return null;
      }
      if (term.Length > 1 && term[0] == '"' && term[term.Length - 1] == '"')
      {
        return ParseLiteral(Unquote(term), true, TargetType);
      }

      foreach (var op in new[] { "<=", ">=", "<>", "!=", "=", "<", ">" })
      {
        if (term.StartsWith(op, StringComparison.Ordinal) && _implicitExpression != null)
        {
          Expression value = ParseOperand(term.Substring(op.Length).Trim());
          switch (op)
          {
            case "<=": return GenerateLessThanEqual(_implicitExpression, value);
            case ">=": return GenerateGreaterThanEqual(_implicitExpression, value);
            case "<": return GenerateComparison(ExpressionType.LessThan, _implicitExpression, value);
            case ">": return GenerateComparison(ExpressionType.GreaterThan, _implicitExpression, value);
            case "=": return GenerateEqual(_implicitExpression, value);
            default: return Expression.Not(GenerateEqual(_implicitExpression, value));
          }
        }
      }

      int range = term.IndexOf("::", StringComparison.Ordinal);
      if (range >= 0)
      {
        string begin = term.Substring(0, range).Trim();
        string end = term.Substring(range + 2).Trim();
        return MakeInterval(begin.Length == 0 ? null : ParseOperand(begin), end.Length == 0 ? null : ParseOperand(end));
      }

      if (_implicitExpression != null && (term.StartsWith("*") || term.EndsWith("*")))
      {
        string pattern = term.Trim('*');
        Expression text = PromoteToString(_implicitExpression);
        Expression value = Expression.Constant(pattern);
        Expression match;
        if (term.Length > 1 && term.StartsWith("*") && term.EndsWith("*"))
        {
          match = Expression.GreaterThanOrEqual(CallIgnoreCase(text, "IndexOf", value), Expression.Constant(0));
        }
        else
        {
          match = CallIgnoreCase(text, term.EndsWith("*") ? "StartsWith" : "EndsWith", value);
        }
        return Expression.AndAlso(Expression.NotEqual(text, Expression.Constant(null, typeof(string))), match);
      }

      return ParseLiteral(term, false, TargetType);
    }

    /// <summary>
    /// The operand of an operator or a bound of a range, quoted or not; a quoted one names no external.
    /// </summary>
    private Expression ParseOperand(string text)
    {
      return ParseLiteral(Unquote(text), text.StartsWith("\""), TargetType);
    }

    private static Expression CallIgnoreCase(Expression text, string methodName, Expression value)
    {
      MethodInfo method = typeof(string).GetMethod(methodName, new[] { typeof(string), typeof(StringComparison) });
      return Expression.Call(text, method, value, Expression.Constant(StringComparison.CurrentCultureIgnoreCase));
    }

    #endregion

    #region Simple lists

    /// <summary>
    /// Parses a pasted list into value constants, tuple constants (holding an Expression[]) and
    /// interval constants (holding an <see cref="Interval"/>).
    /// </summary>
    public Expression[] ParseSimpleList()
    {
      var result = new List<Expression>();
      _position = 0;
      while (true)
      {
        SkipWhiteSpace();
        if (_position >= _text.Length)
        {
          break;
        }
        if (Separators.IndexOf(_text[_position]) >= 0)
        {
          _position++;
          continue;
        }
        if (_text[_position] == ')')
        {
          throw new FormatException("Unexpected ')'.");
        }

        Expression begin = ParseSimpleItem();
        SkipWhiteSpace();
        if (_position < _text.Length && _text[_position] == '-')
        {
          _position++;
          result.Add(MakeInterval(begin, ParseSimpleItem()));
        }
        else
        {
          result.Add(begin ?? Expression.Constant(true));
        }
      }
      return result.ToArray();
    }

    /// <summary>
    /// Reads a tuple or a single value; an open bound (*) gives null.
    /// </summary>
    private Expression ParseSimpleItem()
    {
      SkipWhiteSpace();
      if (_position < _text.Length && _text[_position] == '(')
      {
        _position++;
        var operands = new List<Expression>();
        while (true)
        {
          operands.Add(ParseSimpleValue(typeof(object)) ?? Expression.Constant(null));
          SkipWhiteSpace();
          if (_position >= _text.Length)
          {
            throw new FormatException("')' expected.");
          }
          if (_text[_position++] == ')')
          {
            return Expression.Constant(operands.ToArray());
          }
        }
      }
      return ParseSimpleValue(TargetType);
    }

    private Expression ParseSimpleValue(Type type)
    {
      SkipWhiteSpace();
      if (_position < _text.Length && _text[_position] == '"')
      {
        int start = _position;
        _position = _text.IndexOf('"', start + 1);
        if (_position < 0)
        {
          throw new FormatException("Unterminated string.");
        }
        _position++;
        return ParseLiteral(_text.Substring(start + 1, _position - start - 2), true, type);
      }

      int begin = _position;
      // A minus sign that starts a value is part of it (a negative number); later ones end it.
      while (_position < _text.Length && (Separators + "()" + (_position == begin ? "" : "-")).IndexOf(_text[_position]) < 0)
      {
        _position++;
      }
      string text = _text.Substring(begin, _position - begin).Trim();
      return text == "*" ? null : ParseLiteral(text, false, type);
    }

    private void SkipWhiteSpace()
    {
      while (_position < _text.Length && _text[_position] == ' ')
      {
        _position++;
      }
    }

    #endregion

    /// <summary>
    /// A range constant; with an open bound it becomes a one-sided condition on the implicit
    /// expression, or false without one.
    /// </summary>
    private Expression MakeInterval(Expression begin, Expression end)
    {
      if (begin != null && end != null)
      {
        return Expression.Constant(new Interval(begin, end));
      }
      if (_implicitExpression == null || (begin == null && end == null))
      {
        return Expression.Constant(false);
      }
      return begin != null ? GenerateGreaterThanEqual(_implicitExpression, begin) : GenerateLessThanEqual(_implicitExpression, end);
    }

    private static string Unquote(string text)
    {
      return text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;
    }

    private Expression ParseLiteral(string text, bool quoted, Type type)
    {
      object external;
      if (!quoted && _externals != null && _externals.TryGetValue(text, out external))
      {
        return external as Expression ?? Expression.Constant(external);
      }

      Type target = GetNonNullableType(type);
      if (target == typeof(object))
      {
        object number = quoted ? null : ParseNumber(text, typeof(int)) ?? ParseNumber(text, typeof(long)) ?? ParseNumber(text, typeof(decimal));
        return Expression.Constant(number ?? text);
      }

      object value;
      if (TryParseValue(text, target, out value))
      {
        return Expression.Constant(value, type);
      }
      if (quoted || UnknownIdentifierAsLiteral)
      {
        return Expression.Constant(text);
      }
      throw new FormatException(string.Format("'{0}' is not a {1} value.", text, target.Name));
    }

    private static bool TryParseValue(string text, Type type, out object value)
    {
      value = null;
      if (type == typeof(string))
      {
        value = text;
      }
      else if (type.IsEnum)
      {
        try { value = Enum.Parse(type, text, true); } catch (ArgumentException) { }
      }
      else if (type == typeof(DateTime))
      {
        DateTime date;
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)) value = date;
      }
      else if (type == typeof(bool))
      {
        bool flag;
        if (bool.TryParse(text, out flag)) value = flag;
      }
      else if (type == typeof(Guid))
      {
        Guid guid;
        if (Guid.TryParse(text, out guid)) value = guid;
      }
      else
      {
        value = ParseNumber(text, type);
      }
      return value != null;
    }

    /// <summary>
    /// Parses a number of the given numeric type in the current culture; null if it is not one.
    /// </summary>
    public static object ParseNumber(string text, Type type)
    {
      const NumberStyles styles = NumberStyles.Number;
      var culture = CultureInfo.CurrentCulture;
      switch (Type.GetTypeCode(GetNonNullableType(type)))
      {
        case TypeCode.SByte: { sbyte v; if (sbyte.TryParse(text, styles, culture, out v)) return v; break; }
        case TypeCode.Byte: { byte v; if (byte.TryParse(text, styles, culture, out v)) return v; break; }
        case TypeCode.Int16: { short v; if (short.TryParse(text, styles, culture, out v)) return v; break; }
        case TypeCode.UInt16: { ushort v; if (ushort.TryParse(text, styles, culture, out v)) return v; break; }
        case TypeCode.Int32: { int v; if (int.TryParse(text, styles, culture, out v)) return v; break; }
        case TypeCode.UInt32: { uint v; if (uint.TryParse(text, styles, culture, out v)) return v; break; }
        case TypeCode.Int64: { long v; if (long.TryParse(text, styles, culture, out v)) return v; break; }
        case TypeCode.UInt64: { ulong v; if (ulong.TryParse(text, styles, culture, out v)) return v; break; }
        case TypeCode.Single: { float v; if (float.TryParse(text, NumberStyles.Float, culture, out v)) return v; break; }
        case TypeCode.Double: { double v; if (double.TryParse(text, NumberStyles.Float, culture, out v)) return v; break; }
        case TypeCode.Decimal: { decimal v; if (decimal.TryParse(text, styles, culture, out v)) return v; break; }
      }
      return null;
    }

    #region Expression helpers

    /// <summary>
    /// The member access for a dotted property path; null when a part is not found.
    /// </summary>
    public static Expression GenerateProperty(Expression instance, string propertyPath)
    {
      return GenerateProperty(instance, propertyPath, (Func<Expression, string, Expression>)null, false);
    }

    /// <param name="findMember">Resolves a name that the type itself lacks, or null.</param>
    internal static Expression GenerateProperty(Expression instance, string propertyPath, Func<Expression, string, Expression> findMember, bool throwOnError)
    {
      if (instance == null || string.IsNullOrEmpty(propertyPath))
      {
        return null;
      }

      Expression result = instance;
      foreach (string name in propertyPath.Split('.'))
      {
        Expression member = null;
        MemberInfo info = result.Type.GetProperty(name.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
          ?? (MemberInfo)result.Type.GetField(name.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (info != null)
        {
          member = Expression.MakeMemberAccess(result, info);
        }
        else if (findMember != null)
        {
          member = findMember(result, name.Trim());
        }

        if (member == null)
        {
          if (throwOnError)
          {
            throw new ArgumentException(string.Format("'{0}' has no property '{1}'.", result.Type.Name, name), nameof(propertyPath));
          }
          return null;
        }
        result = member;
      }
      return result;
    }

    /// <summary>
    /// Promotes both operands to the parameter types of the first signature they both fit without
    /// narrowing.
    /// </summary>
    public static void CheckAndPromoteOperands(Type signatures, string operatorName, ref Expression left, ref Expression right, int errorPosition, string errorText)
    {
      foreach (MethodInfo signature in signatures.GetMethods())
      {
        ParameterInfo[] parameters = signature.GetParameters();
        Expression promotedLeft = PromoteExpression(left, parameters[0].ParameterType, true, null);
        Expression promotedRight = PromoteExpression(right, parameters[1].ParameterType, true, null);
        if (promotedLeft != null && promotedRight != null && IsWidening(left.Type, parameters[0].ParameterType) && IsWidening(right.Type, parameters[1].ParameterType))
        {
          left = promotedLeft;
          right = promotedRight;
          return;
        }
      }
      throw new FormatException(errorText ?? string.Format("Operator '{0}' is not defined for '{1}' and '{2}' (at {3}).", operatorName, left.Type.Name, right.Type.Name, errorPosition));
    }

    /// <summary>
    /// Converts expression to type: a text constant is parsed, numbers and nullables are converted.
    /// Gives null when it cannot be done. Unless exact, an expression whose type is assignable to
    /// type by reference is returned as it is.
    /// </summary>
    public static Expression PromoteExpression(Expression expression, Type type, bool exact, IFormatProvider provider)
    {
      if (expression.Type == type)
      {
        return expression;
      }

      var constant = expression as ConstantExpression;
      if (constant != null)
      {
        if (constant.Value == null)
        {
          return !type.IsValueType || IsNullableType(type) ? Expression.Constant(null, type) : null;
        }
        if (type == typeof(string))
        {
          return Expression.Constant(Convert.ToString(constant.Value, provider ?? CultureInfo.CurrentCulture));
        }
        object value;
        if (constant.Value is string && TryParseValue((string)constant.Value, GetNonNullableType(type), out value))
        {
          return Expression.Constant(value, type);
        }
      }

      if (type.IsAssignableFrom(expression.Type))
      {
        return exact || expression.Type.IsValueType ? Expression.Convert(expression, type) : expression;
      }

      Type source = GetNonNullableType(expression.Type);
      Type target = GetNonNullableType(type);
      if (source == target || (IsNumericType(source) && IsNumericType(target)))
      {
        if (IsNullableType(expression.Type) && !IsNullableType(type))
        {
          return null;
        }
        return Expression.Convert(expression, type);
      }
      return null;
    }

    public static Expression PromoteToString(Expression expression)
    {
      if (expression.Type == typeof(string))
      {
        return expression;
      }
      Expression text = Expression.Call(expression, typeof(object).GetMethod("ToString"));
      if (expression.Type.IsValueType)
      {
        return text;
      }
      return Expression.Condition(Expression.Equal(expression, Expression.Constant(null)), Expression.Constant(null, typeof(string)), text);
    }

    /// <summary>
    /// Calls the static method methodName of the left operand's type with both operands.
    /// </summary>
    public static Expression GenerateStaticMethodCall(string methodName, Expression left, Expression right)
    {
      MethodInfo method = left.Type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static, null, new[] { left.Type, right.Type }, null);
      return Expression.Call(null, method, left, right);
    }

    public static Expression GenerateEqual(Expression left, Expression right)
    {
      MatchTypes(ref left, ref right);
      return Expression.Equal(left, right);
    }

    public static Expression GenerateLessThanEqual(Expression left, Expression right)
    {
      return GenerateComparison(ExpressionType.LessThanOrEqual, left, right);
    }

    public static Expression GenerateGreaterThanEqual(Expression left, Expression right)
    {
      return GenerateComparison(ExpressionType.GreaterThanOrEqual, left, right);
    }

    /// <summary>
    /// Text is ordered through string.Compare, as &lt; and &gt; are not defined for it.
    /// </summary>
    private static Expression GenerateComparison(ExpressionType comparison, Expression left, Expression right)
    {
      MatchTypes(ref left, ref right);
      if (left.Type == typeof(string))
      {
        return Expression.MakeBinary(comparison, GenerateStaticMethodCall("Compare", left, right), Expression.Constant(0));
      }
      return Expression.MakeBinary(comparison, left, right);
    }

    /// <summary>
    /// Brings the right operand to the left one's type, or else the left to the right one's, a
    /// number only to a type that holds all its values.
    /// </summary>
    private static void MatchTypes(ref Expression left, ref Expression right)
    {
      if (left.Type != right.Type)
      {
        Expression promoted = IsWidening(right.Type, left.Type) ? PromoteExpression(right, left.Type, true, null) : null;
        if (promoted != null)
        {
          right = promoted;
        }
        else
        {
          left = PromoteExpression(left, right.Type, true, null) ?? left;
        }
      }
    }

    public static bool IsNullableType(Type type)
    {
      return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
    }

    public static Type GetNonNullableType(Type type)
    {
      return IsNullableType(type) ? type.GetGenericArguments()[0] : type;
    }

    /// <summary>
    /// True for float, double and decimal, nullable or not.
    /// </summary>
    public static bool IsFloatingPointType(Type type)
    {
      if (type == null)
      {
        return false;
      }
      TypeCode code = Type.GetTypeCode(GetNonNullableType(type));
      return code == TypeCode.Single || code == TypeCode.Double || code == TypeCode.Decimal;
    }

    /// <summary>
    /// False when both are numbers and a value of from may not fit into to, as decimal into int.
    /// </summary>
    private static bool IsWidening(Type from, Type to)
    {
      from = GetNonNullableType(from);
      to = GetNonNullableType(to);
      if (from == to || !IsNumericType(from) || !IsNumericType(to))
      {
        return true;
      }
      int source = (int)Type.GetTypeCode(from);
      int target = (int)Type.GetTypeCode(to);
      if (target >= (int)TypeCode.Single)
      {
        // A decimal lies inside the range of a float or a double.
        return source < (int)TypeCode.Single || source == (int)TypeCode.Decimal || (source == (int)TypeCode.Single && target == (int)TypeCode.Double);
      }
      // Integer codes run from SByte to UInt64, signed ones odd: a signed value fits no unsigned type.
      return source < target && (source % 2 == 0 || target % 2 == 1);
    }

    private static bool IsNumericType(Type type)
    {
      TypeCode code = Type.GetTypeCode(type);
      return !type.IsEnum && code >= TypeCode.SByte && code <= TypeCode.Decimal;
    }

    #endregion
  }
}
