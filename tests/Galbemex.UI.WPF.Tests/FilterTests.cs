/*
 * Tests the grid's filter logic against three fixed rows. It checks the dialog's string matchers
 * for text, numbers and dates. It also checks that predefined filter expressions render expression
 * text which, fed to an ExpressionFilter over Row, compiles to a predicate that keeps the expected
 * rows. All dates are relative to Today, so the expected names hold on any run day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Galbemex.UI.WPF.Scripting;
using Xunit;

namespace Galbemex.UI.WPF.Tests
{
  public class FilterTests
  {
    public class Row
    {
      public string Name { get; set; }
      public int Amount { get; set; }
      public DateTime Date { get; set; }
      public DateTime? Stamp { get; set; }
    }

    /// <summary>
    /// Captured once so that Rows and every assertion compare against the same day.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Amounts are 1, 4 and 7, and dates fall a month before, on and a month after Today. Stamp
    /// adds 9 to 11 hours so that time-of-day handling differs from Date.
    /// </summary>
    private static readonly Row[] Rows =
    {
      new Row { Name = "apple", Amount = 1, Date = Today.AddMonths(-1), Stamp = Today.AddMonths(-1).AddHours(9) },
      new Row { Name = "banana", Amount = 4, Date = Today, Stamp = Today.AddHours(10) },
      new Row { Name = "cherry", Amount = 7, Date = Today.AddMonths(1), Stamp = Today.AddMonths(1).AddHours(11) },
    };

    public FilterTests()
    {
      // Pins the test thread's culture so Today.ToString("d") produces the same format that the
      // filter's date parsing reads, whatever the machine's locale.
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
    }

    [Fact]
    public void DialogOperatorsMatchTextNumbersAndDates()
    {
      // Results come back in Rows order. The asserts expect case-insensitive wildcards ("A*" keeps
      // apple) and a "b:c" range that drops cherry because "cherry" sorts after "c". An open "b:"
      // range has no upper bound, and an empty search keeps every row.
      string[] Texts(string search) => Rows.Where(r => DataGridFilterHelper.IsMatchText(search, r.Name)).Select(r => r.Name).ToArray();
      Assert.Equal(new[] { "apple" }, Texts("A*"));
      Assert.Equal(new[] { "banana" }, Texts("*na"));
      Assert.Equal(new[] { "apple", "banana" }, Texts("*a*"));
      Assert.Equal(new[] { "cherry" }, Texts("=CHERRY"));
      Assert.Equal(new[] { "apple" }, Texts("<b"));
      Assert.Equal(new[] { "banana" }, Texts("b:c"));
      Assert.Equal(new[] { "banana", "cherry" }, Texts("b:"));
      Assert.False(DataGridFilterHelper.IsMatchText("A*", null));
      Assert.Equal(3, Texts("").Length);

      // A bare number such as "4" means equality, and "2:9" keeps 4 and 7.
      int[] Numbers(string search) => Rows.Where(r => DataGridFilterHelper.IsMatchNumber(search, r.Amount)).Select(r => r.Amount).ToArray();
      Assert.Equal(new[] { 1, 4 }, Numbers("<5"));
      Assert.Equal(new[] { 4, 7 }, Numbers("2:9"));
      Assert.Equal(new[] { 4 }, Numbers("4"));

      // The "<" date operator is expected to admit the day itself, so banana passes alongside
      // apple.
      var date = Today.ToString("d");
      Assert.Equal(new[] { "banana" }, Rows.Where(r => DataGridFilterHelper.IsMatchDate("=" + date, r.Date)).Select(r => r.Name));
      Assert.Equal(new[] { "apple", "banana" }, Rows.Where(r => DataGridFilterHelper.IsMatchDate("<" + date, r.Date)).Select(r => r.Name));

      // A lone wildcard has no operator, and GetBetweenHighValue returns the text after the colon.
      Assert.Equal(FilterOperator.Undefined, DataGridFilterHelper.GetOperatorFromSearchText("*"));
      Assert.Equal("5", DataGridFilterHelper.GetBetweenHighValue("1:5"));
    }

    /// <summary>
    /// When the criterion leaves the filter unable to filter, every row is returned unfiltered;
    /// otherwise the built predicate is applied in Rows order.
    /// </summary>
    private static string[] Filtered(string property, string expression)
    {
      var filter = new ExpressionFilter(typeof(Row));
      filter.UpdateCriterion(property, expression);
      if (!filter.CanFilter)
        return Rows.Select(r => r.Name).ToArray();
      var predicate = filter.Build();
      return Rows.Where(r => predicate(r)).Select(r => r.Name).ToArray();
    }

    /// <summary>
    /// Fill adds the predefined expressions for one filter type; First throws if no expression of
    /// type T has that name.
    /// </summary>
    private static T Predefined<T>(FilterType type, string name) where T : PredefinedFilterExpression
    {
      var expressions = new List<PredefinedFilterExpression>();
      PredefinedFilterExpression.Fill(type, expressions);
      return expressions.OfType<T>().First(e => e.Name == name);
    }

    [Fact]
    public void PredefinedExpressionsFilterTheRows()
    {
      var lessThan = Predefined<SingleValueFilterExpression>(FilterType.Numeric, Localization.TextId.LessThan);
      lessThan.Value = "5";
      Assert.Equal(new[] { "apple", "banana" }, Filtered("Amount", lessThan.GetFilterExpression()));

      // Cherry's 7 passes, so the interval is inclusive at its upper end.
      var between = Predefined<IntervalFilterExpression>(FilterType.Numeric, Localization.TextId.Between);
      between.FirstValue = "2";
      between.LastValue = "7";
      Assert.Equal(new[] { "banana", "cherry" }, Filtered("Amount", between.GetFilterExpression()));

      var beginsWith = Predefined<SingleValueFilterExpression>(FilterType.Text, Localization.TextId.BeginsWith);
      beginsWith.Value = "ch";
      Assert.Equal(new[] { "cherry" }, Filtered("Name", beginsWith.GetFilterExpression()));

      var after = Predefined<SingleDateFilterExpression>(FilterType.Date, Localization.TextId.After);
      after.DateValue = Today;
      Assert.Equal(new[] { "cherry" }, Filtered("Date", after.GetFilterExpression()));
      // Times of day count as their day.
      Assert.Equal(new[] { "cherry" }, Filtered("Stamp", after.GetFilterExpression()));
      // A bare date without an operator matches any time on that day, so banana at 10:00 passes.
      Assert.Equal(new[] { "banana" }, Filtered("Stamp", Today.ToString("d")));

      // CurrentMonth needs no value; apple and cherry fall a month away and drop out.
      var thisMonth = Predefined<MonthIntervalFilterExpression>(FilterType.Date, Localization.TextId.CurrentMonth);
      Assert.Equal(new[] { "banana" }, Filtered("Stamp", thisMonth.GetFilterExpression()));

      // An emptied expression filters nothing out.
      var contains = Predefined<SingleValueFilterExpression>(FilterType.Text, Localization.TextId.Contains);
      // Whichever path Filtered takes after this, all three names must come back.
      contains.Deactivate();
      Assert.Equal(3, Filtered("Name", contains.GetFilterExpression()).Length);
    }
  }
}
