/*
 * Checks that DateParser reads absolute and relative dates in the current culture, in English and
 * Swedish, and gives null for a word it does not know.
 */
using System;
using System.Globalization;
using Galbemex.UI.WPF.Scripting;
using Xunit;

namespace Galbemex.UI.WPF.Tests
{
  public class DateParserTests
  {
    private static DateTime? Parse(string culture, string text)
    {
      // The culture is set only for the call and restored in finally, so other tests keep theirs
      // even when Parse throws.
      var saved = CultureInfo.CurrentCulture;
      CultureInfo.CurrentCulture = new CultureInfo(culture);
      try { return new DateParser().Parse(text); }
      finally { CultureInfo.CurrentCulture = saved; }
    }

    [Fact]
    public void Parse_EnglishAbsoluteAndRelativeDates()
    {
      Assert.Equal(new DateTime(2024, 3, 15), Parse("en-US", "3/15/2024"));
      Assert.Equal(DateTime.Today, Parse("en-US", "today"));
      Assert.Equal(DateTime.Today.AddDays(-1), Parse("en-US", "yesterday"));
      Assert.Equal(DateTime.Today.AddDays(3), Parse("en-US", "+3"));
      // Only the weekday is checked, as the date depends on today.
      Assert.Equal(DayOfWeek.Monday, Parse("en-US", "mon past")?.DayOfWeek);
      Assert.Null(Parse("en-US", "qqq"));
    }

    [Fact]
    public void Parse_SwedishAbsoluteAndRelativeDates()
    {
      Assert.Equal(new DateTime(2024, 3, 15), Parse("sv-SE", "2024-03-15"));
      Assert.Equal(DateTime.Today.AddDays(-1), Parse("sv-SE", "igår"));
      Assert.Equal(DateTime.Today.AddDays(1), Parse("sv-SE", "imorgon"));
    }
  }
}
