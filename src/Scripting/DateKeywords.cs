namespace Galbemex.UI.WPF.Scripting
{
  /// <summary>
  /// The words that DateParser recognizes: months, week days, relative words and units.
  /// </summary>
  public enum DateKeywords
  {
    none,
    jan, feb, mar, apr, may, jun, jul, aug, sep, oct, nov, dec,
    mon, tue, wed, thu, fri, sat, sun,
    future, past, add, subtract,
    yesterday, today, tomorrow,
    day, week, month, year
  }

  /// <summary>
  /// The kinds of token that DateParser's tokenizer produces.
  /// </summary>
  public enum DateTokenType
  {
    Unknown,
    Whitespace,
    DateSeparator,
    Number,
    Keyword,
    End
  }
}
