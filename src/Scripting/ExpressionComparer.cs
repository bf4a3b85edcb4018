using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Galbemex.UI.WPF.Scripting
{
  /// <summary>
  /// Compares items by a sort text such as "Year, Code desc": property paths separated by commas,
  /// each ascending unless followed by "desc".
  /// </summary>
  public static class ExpressionComparer
  {
    public static Comparison<object> Generate(Type itemType, string sort)
    {
      var item = Expression.Parameter(typeof(object), "item");
      var keys = new List<Tuple<Func<object, object>, int>>();
      foreach (var part in sort.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
      {
        var words = part.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var property = ExpressionParser.GenerateProperty(Expression.Convert(item, itemType), words[0]);
        var getter = Expression.Lambda<Func<object, object>>(Expression.Convert(property, typeof(object)), item).Compile();
        var direction = words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
        keys.Add(Tuple.Create(getter, direction));
      }

      return (x, y) =>
      {
        foreach (var key in keys)
        {
          var result = Comparer<object>.Default.Compare(key.Item1(x), key.Item1(y));
          if (result != 0)
            return result * key.Item2;
        }

        return 0;
      };
    }
  }
}
