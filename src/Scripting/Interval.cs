/*
 * A plain pair of expression bounds, Begin and End, with no validation; either may be null.
 */
using System.Linq.Expressions;

namespace Galbemex.UI.WPF.Scripting
{
  /// <summary>
  /// Holds in interval for use with the in-operator.
  /// </summary>
  public struct Interval
  {
    public Expression Begin;
    public Expression End;

    public Interval(Expression begin, Expression end)
    {
      Begin = begin;
      End = end;
    }
  }
}
