/*
 * Checks the filters built on ExpressionParser against ten fixed items: pasted lists and tuples
 * through SimpleExpressionFilter, filter-row criteria through ExpressionFilter, and also the
 * decimal promotion used for sums, the search rewrite and the key comparer. Each test builds a
 * filter, turns it into a delegate and compares the Ids it accepts. The constructor sets the
 * invariant culture before each test, so values such as 1.5 read with a decimal point.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Galbemex.UI.WPF.Scripting;
using Xunit;

namespace Galbemex.UI.WPF.Tests
{
  public class ExpressionFilterTests
  {
    public class Item
    {
      public int Id { get; set; }
      public string Code { get; set; }
      public int Year { get; set; }
      public string Name { get; set; }
      public decimal? Amount { get; set; }
      public decimal Price => Id + 0.5m;
      public double Ratio => Id * 2.5;
    }

    /// <summary>
    /// Code and Year follow i % 3 (1 gives B and 2020, 2 gives C and 2021, 0 gives A and 2019),
    /// only even Ids have a Name, and Amount is five times the Id, so item 7 is B, 2020, no name,
    /// 35.
    /// </summary>
    private static readonly Item[] Items = Enumerable.Range(1, 10).Select(i => new Item
    {
      Id = i,
      Code = ((char)('A' + i % 3)).ToString(),
      Year = 2019 + i % 3,
      Name = i % 2 == 0 ? "Alpha " + i : null,
      Amount = i * 5
    }).ToArray();

    public ExpressionFilterTests()
    {
      // xUnit makes a new instance for each test, so this runs before every one of them.
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
    }

    private static int[] Matching(Delegate predicate)
    {
      // The filters return a Delegate; this cast needs one that takes an object and returns bool.
      var matches = (Func<object, bool>)predicate;
      return Items.Where(i => matches(i)).Select(i => i.Id).ToArray();
    }

    [Fact]
    public void PastedListMatchesValuesAndIntervalsOfTheKey()
    {
      var filter = new SimpleExpressionFilter(typeof(Item));
      filter.SetKeyProperties(new[] { "Id" });

      // Terms split at the comma and the newline alike; 3-5 is an interval with both bounds, so 1,
      // 3, 4, 5 and 9 match.
      Assert.Equal(new[] { 1, 3, 4, 5, 9 }, Matching(filter.BuildMatch("1, 3-5\n9")));
      // An open upper bound leaves only Id >= 8.
      Assert.Equal(new[] { 8, 9, 10 }, Matching(filter.BuildMatch("8-*")));

      // A composite key's bounds are brought to each key's type, as 10 to a decimal? key.
      filter.SetKeyProperties(new[] { "Amount", "Id" });
      // Amounts 10, 15 and 20 belong to items 2 to 4, whose Ids all lie between 1 and 5.
      Assert.Equal(new[] { 2, 3, 4 }, Matching(filter.BuildMatch("(10, 1)-(20, 5)")));
    }

    [Fact]
    public void PastedTuplesMatchCompositeKeys()
    {
      var filter = new SimpleExpressionFilter(typeof(Item));
      filter.SetKeyProperties(new[] { "Code", "Year" });

      // Code and Year follow i % 3: (B, 2020) is 1, 4, 7, 10 and (A, 2019) is 3, 6, 9.
      Assert.Equal(new[] { 1, 3, 4, 6, 7, 9, 10 }, Matching(filter.BuildMatch("(B, 2020), (\"A\", 2019)")));
      // A tuple with fewer values than key properties matches no item.
      Assert.Empty(Matching(filter.BuildMatch("(B)")));

      // Values are compared without narrowing: 4 is not the Price 4.5 of item 4.
      var prices = new SimpleExpressionFilter(typeof(Item));
      prices.SetKeyProperties(new[] { "Code", "Price" });
      // (B, 1.5) picks item 1, Code B with Price 1 + 0.5; (B, 4) finds nothing, as every Price
      // ends in .5.
      Assert.Equal(new[] { 1 }, Matching(prices.BuildMatch("(B, 1.5), (B, 4)")));

      // A fractional value fits a double column.
      var ratios = new SimpleExpressionFilter(typeof(Item));
      ratios.SetKeyProperties(new[] { "Id", "Ratio" });
      // Ratio is 2.5 times the Id, so Id 1 with 2.5 is item 1 alone.
      Assert.Equal(new[] { 1 }, Matching(ratios.BuildMatch("(1, 2.5)")));
    }

    [Fact]
    public void EmptyListMatchesAllAndMalformedListGivesNull()
    {
      var filter = new SimpleExpressionFilter(typeof(Item));
      filter.SetKeyProperties(new[] { "Id" });

      // An empty text matches all ten items.
      Assert.Equal(10, Matching(filter.BuildMatch("")).Length);
      // An unclosed tuple and a stray ')' both make ParseSimpleList throw a FormatException, and
      // BuildMatch must give null for them.
      Assert.Null(filter.BuildMatch("(1, 2"));
      Assert.Null(filter.BuildMatch("1)"));
    }

    [Fact]
    public void FilterRowCriteriaAreCombined()
    {
      var filter = new ExpressionFilter(typeof(Item));
      filter.UpdateCriterion("Name", "alpha*");
      filter.UpdateCriterion("Amount", ">20");
      Assert.True(filter.CanFilter);
      // alpha* keeps the even Ids, whose names start with Alpha in another case, and >20 keeps
      // Amounts 25 to 50; both must hold, leaving 6, 8 and 10.
      Assert.Equal(new[] { 6, 8, 10 }, Matching(filter.Build()));

      filter.UpdateCriterion("Name", string.Empty);
      filter.UpdateCriterion("Amount", "10::20, =50");
      // With Name cleared, the terms of one criterion are alternatives: 10::20 covers Amounts 10,
      // 15 and 20 (items 2 to 4) and =50 adds item 10.
      Assert.Equal(new[] { 2, 3, 4, 10 }, Matching(filter.Build()));

      var lambda = (Func<Item, bool>)filter.BuildLambda(new string[0]).Compile();
      // Item 1 has Amount 5, outside both terms, yet the lambda built from an empty name array
      // accepts it.
      Assert.True(lambda(Items[0]));
    }

    [Fact]
    public void PlainValuesFollowTheTextFilterType()
    {
      var filter = new ExpressionFilter(typeof(Item));
      filter.UpdateCriterion("Name", "a 1");
      // Only Alpha 10 holds the text a 1; Alpha 2 to Alpha 8 do not.
      Assert.Equal(new[] { 10 }, Matching(filter.Build()));

      filter.UpdateCriterion("Name", "\"Alpha 2\",\"Alpha 4\"", StringValuesFilterType.Equals);
      Assert.Equal(new[] { 2, 4 }, Matching(filter.Build()));
      // The empty value of a value list picks the items without a name.
      filter.UpdateCriterion("Name", "\"\",\"Alpha 2\"", StringValuesFilterType.Equals);
      // Odd Ids have a null Name, so together with Alpha 2 this gives 1, 2, 3, 5, 7 and 9.
      Assert.Equal(new[] { 1, 2, 3, 5, 7, 9 }, Matching(filter.Build()));

      filter.UpdateCriterion("Name", string.Empty);
      filter.UpdateCriterion("Id", "*1*");
      // *1* compares the text of the int Id, and only Ids 1 and 10 contain that digit.
      Assert.Equal(new[] { 1, 10 }, Matching(filter.Build()));

      // A text that is not a number matches nothing in a number column.
      filter.UpdateCriterion("Id", "abc");
      Assert.Empty(Matching(filter.Build()));
      // ... and leaves the other terms in force.
      filter.UpdateCriterion("Id", "3, abc");
      Assert.Equal(new[] { 3 }, Matching(filter.Build()));
    }

    [Fact]
    public void ChosenDecimalsWithACommaStayOneValue()
    {
      Thread.CurrentThread.CurrentCulture = new CultureInfo("sv-SE");
      var filter = new ExpressionFilter(typeof(Item));
      filter.UpdateCriterion("Amount", "\"10,0\",\"15\"", StringValuesFilterType.Equals);
      // In sv-SE the comma is the decimal separator; inside quotes it does not split the term, so
      // 10,0 is Amount 10 (item 2) and 15 is item 3.
      Assert.Equal(new[] { 2, 3 }, Matching(filter.Build()));
    }

    public class ShownText
    {
      public object Convert(object value) => value == null ? "none" : "No. " + value;
    }

    [Fact]
    public void ConvertedColumnFiltersByItsShownText()
    {
      var filter = new ExpressionFilter(typeof(Item));
      // The external is found by the name used in the property expression.
      filter.Externals["ConverterId"] = new ShownText();
      filter.SetPropertyExpression("Id", "ConverterId.Convert(it.Id)");
      filter.UpdateCriterion("Id", "no. 1");
      // Ids are shown as No. 1 to No. 10; the lowercase no. 1 matches No. 1 and No. 10.
      Assert.Equal(new[] { 1, 10 }, Matching(filter.Build()));
    }

    [Fact]
    public void ValueListsSearchSeveralProperties()
    {
      var filter = new SimpleExpressionFilter(typeof(Item));
      var condition = (Func<object, bool>)filter.BuildFilterCondition("B, alpha 8",
        new[] { "Code", "Name" }, new[] { StringValuesFilterType.Equals, StringValuesFilterType.Contains });
      // Code B gives 1, 4, 7 and 10, and alpha 8 in Name gives 8; a value may match any of the
      // properties.
      Assert.Equal(new[] { 1, 4, 7, 8, 10 }, Matching(condition));

      // A value that is no number is false for Amount only: 5 still finds item 1.
      condition = (Func<object, bool>)filter.BuildFilterCondition("C, 5",
        new[] { "Code", "Amount" }, new[] { StringValuesFilterType.Equals, StringValuesFilterType.Equals });
      Assert.Equal(new[] { 1, 2, 5, 8 }, Matching(condition));
    }

    [Fact]
    public void SumSelectorsReadDecimalsAsNullableDecimals()
    {
      // As DataGridSummationInfo builds the getter of a decimal column.
      var it = Expression.Parameter(typeof(Item));
      var value = ExpressionParser.PromoteExpression(Expression.Property(it, "Price"), typeof(decimal?), false, null);
      var item = Expression.Parameter(typeof(object));
      var getter = Expression.Lambda<Func<object, decimal?>>(
        Expression.Block(new[] { it }, Expression.Assign(it, Expression.Convert(item, typeof(Item))), value), item).Compile();
      // Prices are Id + 0.5, so the sum is 55 + 10 × 0.5 = 60.
      Assert.Equal(60m, Items.Sum(i => getter(i)));
    }

    [Fact]
    public void SearchesAreRewrittenForQueryProviders()
    {
      Func<Item, bool> Rewritten(Expression<Func<Item, bool>> search) => ((Expression<Func<Item, bool>>)new LinqSearchMethodsVisitor().Visit(search)).Compile();
      // The rewritten IndexOf tests must still pick Code B (1, 4, 7, 10) and, for < 0, all the
      // other items.
      Assert.Equal(new[] { 1, 4, 7, 10 }, Items.Where(Rewritten(i => i.Code.IndexOf("B", StringComparison.Ordinal) >= 0)).Select(i => i.Id));
      Assert.Equal(new[] { 2, 3, 5, 6, 8, 9 }, Items.Where(Rewritten(i => i.Code.IndexOf("B", StringComparison.Ordinal) < 0)).Select(i => i.Id));
    }

    [Fact]
    public void DefaultSortOrdersByEachKeyInTurn()
    {
      var sorted = Items.Cast<object>().ToList();
      sorted.Sort(ExpressionComparer.Generate(typeof(Item), "Code, Id desc"));
      // Codes sort A, B, C and Ids descend within each: A is 9, 6, 3, B is 10, 7, 4, 1, and C is
      // 8, 5, 2.
      Assert.Equal(new[] { 9, 6, 3, 10, 7, 4, 1, 8, 5, 2 }, sorted.Cast<Item>().Select(i => i.Id));
    }
  }
}
