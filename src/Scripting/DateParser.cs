/*
 * Turns free-text date input into a DateTime in two stages that share instance state. GetTokens
 * splits the trimmed text into numbers, separators, whitespace, keywords (the longest matching
 * regex wins) and a trailing unknown token. ParseDate then walks that list with the _tokenPos
 * cursor. Input that starts with a non-month keyword, or with a number glued to a keyword, goes to
 * the relative parser; everything else is matched against each date pattern in turn, filling
 * _year, _month and _day. All of this lives in fields that Parse resets on every call, so one
 * instance handles one Parse at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Galbemex.UI.WPF.Scripting
{
  /// <summary>
  /// A class for parsing free text date expressions. Creating a new DateParser
  /// will precompile all regex patterns used to prepare for execution. Even if
  /// run time performance is not a problem it is recommended to create this
  /// instance as a static variable or singleton when parsing repeatedly.
  /// </summary>
  public class DateParser
  {
    /// <summary>
    /// Tokenizer cursors: _tokenStart is where the pending token begins and _textPos is the last
    /// character read (-1 before the first). _tokenPos is the parser's index into _tokens.
    /// </summary>
    private int _tokenStart, _textPos, _textLength, _tokenPos;
    private string _text;
    private char _ch;
    private List<DateToken> _tokens;
    /// <summary>
    /// One case-insensitive regex per keyword, filled with defaults and then overridden by the
    /// culture provider.
    /// </summary>
    private Dictionary<DateKeywords, Regex> _keywordPatterns = new Dictionary<DateKeywords, Regex>();
    /// <summary>
    /// ParseAbsoluteDate tries these in insertion order and takes the first one that yields a real
    /// date, so culture patterns take precedence over custom formats.
    /// </summary>
    private List<string> _datePatterns = new List<string>();
    /// <summary>
    /// A month's index plus one is its month number; SetMonth and ParseDate look keyword tokens up
    /// here with IndexOf.
    /// </summary>
    private readonly DateKeywords[] _months = new DateKeywords[]
    {
      DateKeywords.jan, DateKeywords.feb, DateKeywords.mar, DateKeywords.apr,
      DateKeywords.may, DateKeywords.jun, DateKeywords.jul, DateKeywords.aug,
      DateKeywords.sep, DateKeywords.oct, DateKeywords.nov, DateKeywords.dec
    };
    /// <summary>
    /// Indexes 0 to 6 line up with System.DayOfWeek starting at Sunday, which GetRelativeDate
    /// relies on when it subtracts today's DayOfWeek.
    /// </summary>
    private readonly DateKeywords[] _days = new DateKeywords[]
    {
      DateKeywords.sun, DateKeywords.mon, DateKeywords.tue, DateKeywords.wed,
      DateKeywords.thu, DateKeywords.fri, DateKeywords.sat, DateKeywords.sun
    };
    /// <summary>
    /// Set true before each parse and cleared by the absolute parser when no date can be built;
    /// Parse returns null when it is false.
    /// </summary>
    private bool _dateIsValid;
    private int relativeDirection;
    /// <summary>
    /// Working date fields for the pattern being tried. _indexInNumber is the offset inside the
    /// current number token, which lets compact forms such as YYYYMMDD read several fields from one
    /// digit run.
    /// </summary>
    private int _year, _month, _day, _indexInNumber;

    /// <summary>
    /// Create a new DateParser. The parser is initialized to use the current
    /// culture for its date patterns and, where a custom date format provider
    /// exists for that culture, its keyword patterns and date formats.
    /// </summary>
    public DateParser()
    {
      // Both setup methods accept a null provider and then use only the defaults and the culture
      // patterns. Keywords are set first, so the provider's patterns overwrite the defaults.
      var customDateFormatProvider = CustomDateFormatProvider.GetProvider(CultureInfo.CurrentCulture.Name);
      SetKeywordPatterns(customDateFormatProvider);
      SetDatePatterns(customDateFormatProvider);
    }

    private void SetDatePatterns(CustomDateFormatProvider customDateFormatProvider)
    {
      DateTimeFormatInfo dtfi = CultureInfo.CurrentCulture.DateTimeFormat;

      // The culture's month-day pattern has no year part, so a match through it keeps the current
      // year.
      _datePatterns.Add(dtfi.MonthDayPattern);
      foreach(string d in dtfi.GetAllDateTimePatterns('d')) // Short date patterns.
      {
        _datePatterns.Add(d);
      }

      // Add custom date formats.
      if(customDateFormatProvider != null)
      {
        // Appended last, after all culture patterns.
        customDateFormatProvider.AddCustomDateFormats(_datePatterns);
      }
    }

    private void SetKeywordPatterns(CustomDateFormatProvider customDateFormatProvider)
    {
      // These are the default keyword patterns used by the parser. Keywords are
      // defined as mon(day)? where everything within parenthesis is optional, e.g.
      // months could in short form be described as m(onth)?s? (MONTHS or M).
      SetRegexPattern(DateKeywords.jan, @"^jan(uary)?");
      SetRegexPattern(DateKeywords.feb, @"^feb(ruary)?");
      SetRegexPattern(DateKeywords.mar, @"^mar(ch)?");
      SetRegexPattern(DateKeywords.apr, @"^apr(il)?");
      SetRegexPattern(DateKeywords.may, @"^may");
      SetRegexPattern(DateKeywords.jun, @"^jun(e)?");
      SetRegexPattern(DateKeywords.jul, @"^jul(y)?");
      SetRegexPattern(DateKeywords.aug, @"^aug(ust)?");
      SetRegexPattern(DateKeywords.sep, @"^sep(t(ember)?)?");
      SetRegexPattern(DateKeywords.oct, @"^oct(ober)?");
      SetRegexPattern(DateKeywords.nov, @"^nov(ember)?");
      SetRegexPattern(DateKeywords.dec, @"^dec(ember)?");
      // Weekday abbreviations accept two letters. Because the longest match wins, "th" picks
      // Thursday over the one-letter today pattern "t", and "tom" picks tomorrow.
      SetRegexPattern(DateKeywords.mon, @"^mo(n(day)?)?");
      SetRegexPattern(DateKeywords.tue, @"^tu(e(s(day)?)?)?");
      SetRegexPattern(DateKeywords.wed, @"^we(d(nesday)?)?");
      SetRegexPattern(DateKeywords.thu, @"^th(u(r(s(day)?)?)?)?");
      SetRegexPattern(DateKeywords.fri, @"^fr(i(day)?)?");
      SetRegexPattern(DateKeywords.sat, @"^sa(t(urday)?)?");
      SetRegexPattern(DateKeywords.sun, @"^su(n(day)?)?");
      SetRegexPattern(DateKeywords.future, @"^next");
      SetRegexPattern(DateKeywords.past, @"^(last|past|prev(ious)?)");
      // A '+' reaches these patterns because it is not a separator. A '-' becomes subtract only as
      // the very first character (see GetTokens); anywhere else it is a date separator.
      SetRegexPattern(DateKeywords.add, @"^(\+|aft(er)?|from|hence)");
      SetRegexPattern(DateKeywords.subtract, @"^(\-|bef(ore)?|ago)");
      SetRegexPattern(DateKeywords.yesterday, @"^yes(terday)?");
      SetRegexPattern(DateKeywords.today, @"^t(od(ay)?)?");
      SetRegexPattern(DateKeywords.tomorrow, @"^tom(orrow)?");
      SetRegexPattern(DateKeywords.day, @"^d(ay)?s?");
      SetRegexPattern(DateKeywords.week, @"^w(eek)?s?");
      SetRegexPattern(DateKeywords.month, @"^m(onth)?s?");
      SetRegexPattern(DateKeywords.year, @"^y(ear)?s?");

      // Modify or add custom keyword patterns.
      if(customDateFormatProvider != null)
      {
        // Passing SetRegexPattern as the delegate lets the provider replace any default pattern or
        // add new ones.
        customDateFormatProvider.AddKeywordPatterns(SetRegexPattern);
      }
    }

    /// <summary>
    /// Replaces any existing regex for the keyword, so the last pattern set wins; matching ignores
    /// case.
    /// </summary>
    internal void SetRegexPattern(DateKeywords keyword, string pattern)
    {
      if(!_keywordPatterns.Keys.Contains(keyword))
      {
        _keywordPatterns.Add(keyword, new Regex(pattern, RegexOptions.IgnoreCase));
      }
      else
      {
        _keywordPatterns[keyword] = new Regex(pattern, RegexOptions.IgnoreCase);
      }

    }

    /// <summary>
    /// Takes a string and attempts to extract a valid date. The method will return
    /// null if unsuccessful.
    /// </summary>
    /// <param name="text">Text string to parse.</param>
    /// <returns>Nullable DateTime with the parsed value or null if unsuccessful.</returns>
    public DateTime? Parse(string text)
    {
      // Checked before trimming. Whitespace-only input trims to empty, yields no tokens and also
      // returns null.
      if(string.IsNullOrEmpty(text))
      {
        return null;
      }
      text = text.Trim();

      // Reset on each call so state from a previous parse does not carry over.
      _tokens = GetTokens(text);
      _tokenPos = 0;
      DateTextLength = 0;

      if(_tokens.Count > 0)
      {
        _dateIsValid = true;
        DateTime result = ParseDate();

        if(_dateIsValid)
        {
          // Set the finished text length
          DateToken relativeDateToken = PeekToken();
          // After parsing, the current token is the last one the date used, so its end offset is
          // the consumed length. With UsePartialText set and "12/03 abc" matched by a day/month
          // pattern, the cursor rests on "03" at offset 3, giving 5. When the cursor has passed
          // the last token, the whole text counts.
          DateTextLength = relativeDateToken != null ? relativeDateToken.pos + relativeDateToken.TextLength : text.Length;
          return result;
        }
      }
      return null;
    }

    /// <summary>
    /// Number of characters of the trimmed input used by the last successful Parse; 0 after a
    /// failed one.
    /// </summary>
    public int DateTextLength
    {
      get;
      set;
    }

    /// <summary>
    /// When true, an absolute pattern may match with tokens left over after it, so a date can be
    /// read from the start of longer text.
    /// </summary>
    public bool UsePartialText
    {
      get;
      set;
    }

    /// <summary>
    /// A number counts as relative only when a keyword token directly follows it, as in "3d"; with
    /// a space between, "3 d" goes to the absolute parser. Month names also go there, for patterns
    /// such as "d MMM".
    /// </summary>
    private DateTime ParseDate()
    {
      DateTokenType tokenType = TokenType();
      if(tokenType == DateTokenType.Keyword && _months.ToList<DateKeywords>().IndexOf(KeywordType()) == -1)
      {
        return ParseRelativeDate();
      }

      if(tokenType == DateTokenType.Number && TokenType(1) == DateTokenType.Keyword)
      {
        return ParseRelativeDate();
      }

      return ParseAbsoluteDate();
    }

    private DateTime ParseAbsoluteDate()
    {
      // Peeks the first token; the lone-number shortcuts below apply only when that token is the
      // entire input.
      DateToken relativeDateToken = PeekToken();
      DateTime today = DateTime.Today;

      _year = today.Year;
      _month = today.Month;
      _day = today.Day;

      DateTokenType tokenType = TokenType();
      // One or two digits alone mean a day of the current month, as in "15". "0", or a day past
      // the month's length such as "31" in a 30-day month, fails.
      if(tokenType == DateTokenType.Number && relativeDateToken.Text.Length <= 2 && TokenType(1) == DateTokenType.End)
      {
        _day = int.Parse(relativeDateToken.Text);
        if(_day <= DateTime.DaysInMonth(_year, _month) && _day > 0)
        {
          return new DateTime(_year, _month, _day);
        }
        else
        {
          _dateIsValid = false;
          return DateTime.Today;
        }
      }
      // "2020" Free format YYYY, the first day of that year
      if(tokenType == DateTokenType.Number && relativeDateToken.Text.Length == 4 && TokenType(1) == DateTokenType.End)
      {
        _year = int.Parse(relativeDateToken.Text);
        _month = 1;
        _day = 1;
        return new DateTime(_year, _month, _day);
      }

      // Fields are reset to today before each pattern. Parts a pattern lacks, usually the year,
      // then default to today, and values from a failed pattern do not leak into the next one.
      foreach(string pattern in _datePatterns)
      {
        _year = today.Year;
        _month = today.Month;
        _day = today.Day;

        if(MatchPattern(pattern))
        {
          // SetDay only bounds the day to 1-31, so dates such as 31 April are rejected here and
          // the next pattern is tried.
          if(_day <= DateTime.DaysInMonth(_year, _month) && _day > 0)
          {
            return new DateTime(_year, _month, _day);
          }
        }
      }

      _dateIsValid = false;
      return DateTime.Today;
    }

    /// <summary>
    /// Walks the pattern left to right, consuming one run of identical field letters or one literal
    /// at a time while moving the token cursor, and reports whether the tokens fit. Only a
    /// mismatched literal returns early; field failures end the loop through patternIsValid.
    /// </summary>
    private bool MatchPattern(string pattern)
    {
      _tokenPos = 0;
      _indexInNumber = 0;

      DateToken token = PeekToken();

      // A single digit run shorter than the pattern cannot hold all of its fields, e.g. "240315"
      // against "yyyy-MM-dd".
      if(_tokens.Count == 1 && pattern.Length > token.Text.Length)
      {
        return false;
      }

      int patternPos = 0;
      bool patternIsValid = true;
      int patternLength = 0;
      bool patternAllowsPartialText = false;

      while(patternPos < pattern.Length)
      {
        char patternChar = pattern[patternPos];
        // We need to find the last occurence of the specified pattern char,
        // e.g. on "MMMM" we want to parse the entire length in one go; "MMMM dd" etc.
        int lastIndexOfPattern = pattern.LastIndexOf(patternChar);
        // Width of the field run, e.g. 3 for "MMM", which SetMonth reads as a month name instead
        // of digits.
        int patternTokenLength = lastIndexOfPattern - patternPos + 1;

        switch(patternChar)
        {
          case 'M':
          case 'm':
            patternLength = SetMonth(patternTokenLength);
            // Advances inside the current number, so in a compact form the next field starts after
            // these digits.
            _indexInNumber += patternLength;
            bool monthInRange = _month >= 1 && _month <= 12;
            if(patternLength == 0 || !monthInRange)
            {
              patternIsValid = false;
            }
            break;
          case 'D':
          case 'd':
            patternLength = SetDay(patternTokenLength);
            _indexInNumber += patternLength;
            bool dayInRange = _day >= 1 && _day <= 31;
            if(patternLength == 0 || !dayInRange)
            {
              patternIsValid = false;
            }
            break;
          case 'Y':
          case 'y':
            // If this year pattern is not directly followed by a day or month
            // pattern it is permitted to parse yy to yyyy or YY to YYYY etc.
            if(!patternAllowsPartialText && lastIndexOfPattern < pattern.Length - 1)
            {
              char ch = pattern[lastIndexOfPattern + 1];
              patternAllowsPartialText = ch != 'd' && ch != 'D'
                && ch != 'm' && ch != 'M';
            }
            patternLength = SetYear(patternTokenLength, patternAllowsPartialText);
            _indexInNumber += patternLength;
            if(patternLength == 0)
            {
              patternIsValid = false;
            }
            break;
          default:
            // A literal is one pattern character. The cursor moves exactly one token without
            // skipping whitespace, so spacing in the input must line up with spacing in the
            // pattern.
            lastIndexOfPattern = patternPos;
            NextToken(false);

            DateTokenType tokenType = TokenType();

            // Only the token kind is compared: any separator satisfies any non-space literal, so a
            // "/" in the pattern also accepts "12-03" or "12.03".
            if((char.IsWhiteSpace(patternChar) && tokenType != DateTokenType.Whitespace)
              || (!char.IsWhiteSpace(patternChar) && tokenType != DateTokenType.DateSeparator))
            {
              return false;
            }

            // Skips any further whitespace to reach the next field and restarts at the beginning
            // of that token. From here on a year field reads all remaining digits of its token,
            // and the full-length check at the end no longer applies.
            NextToken(true);
            _indexInNumber = 0;
            patternAllowsPartialText = true;

            break;
        }

        if(!patternIsValid)
        {
          break;
        }
        else
        {
          // Move to the next pattern section.
          patternPos = lastIndexOfPattern + 1;
        }
      }

      // Without any separator the first number must be used up, so "2403155" fails YYMMDD.
      // Otherwise, tokens left after the cursor are accepted only when UsePartialText is set.
      if((!patternAllowsPartialText && _indexInNumber < token.Text.Length)
        || (!UsePartialText && patternAllowsPartialText && _tokenPos < _tokens.Count - 1))
      {
        patternIsValid = false;
      }

      return patternIsValid;
    }

    /// <summary>
    /// With useEntireLength the rest of the digit run is read, so "yy" at the end of "dd/MM/yy"
    /// still takes "2024". Otherwise at most partLength digits are read, and fewer than partLength
    /// fails, as with "yyyy" on "24". Two-digit values are widened by the current calendar's
    /// ToFourDigitYear.
    /// </summary>
    private int SetYear(int partLength, bool useEntireLength)
    {
      if(TokenType() != DateTokenType.Number)
      {
        return 0;
      }
      string year = PeekToken().Text;
      int textLength = useEntireLength ? year.Length - _indexInNumber : Math.Min(partLength, year.Length - _indexInNumber);
      string text = year.Substring(_indexInNumber, textLength);
      if(text.Length < partLength)
      {
        return 0;
      }
      int yearNumber = int.Parse(text);

      if(yearNumber >= 1 && yearNumber <= 9999)
      {
        _year = CultureInfo.CurrentCulture.Calendar.ToFourDigitYear(yearNumber);
        return partLength;
      }
      else
      {
        return 0;
      }
    }

    /// <summary>
    /// Reads up to two digits from the current offset whatever the pattern width, so "d" takes "15"
    /// and "dd" takes "5"; the caller checks the 1-31 range. Returns the number of digits read so
    /// that _indexInNumber stays in step.
    /// </summary>
    private int SetDay(int partLength)
    {
      if(TokenType() != DateTokenType.Number)
      {
        return 0;
      }
      string day = PeekToken().Text;
      string dayText = day.Substring(_indexInNumber, Math.Min(2, day.Length - _indexInNumber));

      if(dayText.Length == 0)
      {
        return 0;
      }

      _day = int.Parse(dayText);

      return dayText.Length;
    }

    /// <summary>
    /// A run of three or more M's takes the month from a month-name keyword token; shorter runs
    /// read up to two digits.
    /// </summary>
    private int SetMonth(int partLength)
    {
      if(partLength > 2)
      {
        int m = _months.ToList<DateKeywords>().IndexOf(KeywordType());
        if(m > -1)
        {
          _month = m + 1;
          return partLength;
        }
        else
        {
          return 0;
        }
      }
      else
      {
        if(TokenType() != DateTokenType.Number)
        {
          return 0;
        }

        string month = PeekToken().Text;
        string monthText = month.Substring(_indexInNumber, Math.Min(2, month.Length - _indexInNumber));

        if(monthText.Length == 0)
        {
          return 0;
        }

        int monthNumber = int.Parse(monthText);

        // With a single M, a value above 12 keeps only its first digit and consumes one digit, so
        // "13" gives January; with "MM" it fails.
        if(monthNumber > 12)
        {
          if(partLength == 1)
          {
            _month = monthNumber / 10;
            return 1;
          }
          else
          {
            return 0;
          }
        }

        _month = monthNumber;
        return monthText.Length;
      }
    }

    /// <summary>
    /// Dispatches on the first keyword. Direction words and add/subtract first move to the
    /// following token, skipping whitespace, and read the unit, weekday or count there; today,
    /// tomorrow and yesterday need nothing more.
    /// </summary>
    private DateTime ParseRelativeDate()
    {
      switch(KeywordType())
      {
        case DateKeywords.past:
          NextToken();
          return GetRelativeDate(-1);

        case DateKeywords.future:
          NextToken();
          return GetRelativeDate(1);

        case DateKeywords.add:
          NextToken();
          return DateTime.Today.AddDays(GetDaysInterval());

        case DateKeywords.subtract:
          NextToken();
          return DateTime.Today.AddDays(-GetDaysInterval());

        case DateKeywords.today:
          return DateTime.Today;

        case DateKeywords.tomorrow:
          return DateTime.Today.AddDays(1);

        case DateKeywords.yesterday:
          return DateTime.Today.AddDays(-1);

        // A number glued to a unit, as in "3d", counts forward. A bare weekday or unit uses offset
        // 0, i.e. the current week.
        default:
          if(TokenType() == DateTokenType.Number)
          {
            return DateTime.Today.AddDays(GetDaysInterval());
          }
          return GetRelativeDate(0);
      }
    }

    /// <summary>
    /// The count defaults to 1 when the current token is not a number. The unit is looked up
    /// exactly one token ahead without skipping whitespace, so "+2w" gives 14, and only a week
    /// keyword scales the count.
    /// </summary>
    private double GetDaysInterval()
    {
      int interval = 1;

      if(TokenType() == DateTokenType.Number)
      {
        interval = int.Parse(PeekToken().Text);
      }

      if(KeywordType(1) == DateKeywords.week)
      {
        interval *= 7;
      }

      return interval;
    }

    /// <summary>
    /// Offset is -1, 0 or 1, depending on the direction keyword.
    /// </summary>
    private DateTime GetRelativeDate(int offset)
    {
      DateKeywords unit = KeywordType();
      int daysOffset = offset;

      if(unit == DateKeywords.week)
      {
        // Lands on the Monday of the target week. On a Wednesday (DayOfWeek 3), "next week" gives
        // 7 - 3 + 1 = 5 days and a bare "week" gives -2.
        daysOffset = 7 * offset - (int)DateTime.Today.DayOfWeek + 1;
      }

      // dayType is the weekday's DayOfWeek value, or -1 for any other unit.
      int dayType = _days.ToList<DateKeywords>().IndexOf(unit);

      if(dayType > -1)
      {
        int currentDayType = (int)DateTime.Today.DayOfWeek;
        int dayDifference = dayType - currentDayType;
        // With a direction, a weekday on or before today moves forward a week and one on or after
        // today moves back, so the result is always strictly ahead or behind. On a Wednesday,
        // "next mon" is 1 - 3 + 7 = 5 days and "last fri" is 5 - 3 - 7 = -5.
        if(dayDifference <= 0 && offset > 0 || dayDifference >= 0 && offset < 0)
        {
          dayDifference += 7 * offset;
        }

        daysOffset = dayDifference;
      }

      return DateTime.Today.AddDays(daysOffset);
    }

    /// <summary>
    /// Scans character by character. Each branch leaves _textPos on the token's last character
    /// before AddToken slices the token out.
    /// </summary>
    private List<DateToken> GetTokens(string text)
    {
      List<DateToken> tokens = new List<DateToken>();

      if(string.IsNullOrEmpty(text))
      {
        return tokens;
      }

      _tokenStart = 0;
      _textPos = -1;
      _textLength = text.Length;
      _text = text;

      while(_textPos < _textLength - 1)
      {
        NextChar();

        // Only a leading '-' means subtract, so "-5" is five days ago while "12-03" keeps '-' as a
        // separator.
        if(_ch == '-' && tokens.Count == 0)
        {
          AddToken(tokens, DateTokenType.Keyword).Keyword = DateKeywords.subtract;
          continue;
        }

        if(char.IsWhiteSpace(_ch))
        {
          AddToken(tokens, DateTokenType.Whitespace);
          continue;
        }

        if(IsSeparator(_ch))
        {
          AddToken(tokens, DateTokenType.DateSeparator);
          continue;
        }

        if(char.IsDigit(_ch))
        {
          do
          {
            NextChar();
          } while(char.IsDigit(_ch));

          // The loop stops one character past the last digit; stepping back leaves that character
          // for the next iteration.
          _textPos--;
          AddToken(tokens, DateTokenType.Number);
          continue;
        }

        // These rules are for regex matching patterns keywords. If the expression
        // does not yield any results, the token is stored as unknown. If a best
        // match was found, the array is advanced to the end of the match position.
        Match bestMatch = null;
        DateKeywords bestMatchKeyword = DateKeywords.none;
        // The current character is not whitespace, so trimming only drops trailing spaces and
        // match offsets still start at _textPos.
        string searchString = text.Substring(_textPos).Trim();

        foreach(var keywordPattern in _keywordPatterns)
        {
          Regex pattern = keywordPattern.Value;
          if(pattern != null)
          {
            Match match = pattern.Match(searchString);

            if(match.Success)
            {
              // Only a strictly longer match replaces the current best, so between equal lengths
              // the first keyword enumerated is kept.
              if(bestMatch == null || match.Length > bestMatch.Length)
              {
                bestMatch = match;
                bestMatchKeyword = keywordPattern.Key;
              }
            }
          }
        }

        if(bestMatch != null)
        {
          // Jumps to the last matched character.
          _textPos = _textPos + bestMatch.Length - 1;
          AddToken(tokens, DateTokenType.Keyword).Keyword = bestMatchKeyword;
        }
        else
        {
          // No keyword fits, so the rest of the text becomes one Unknown token; moving _textPos to
          // the end of the text ends the loop.
          _textPos = _textLength - 1;
          AddToken(tokens, DateTokenType.Unknown);
          _textPos++;
        }
      }

      return tokens;
    }

    private bool IsSeparator(char ch)
    {
      return "/:-.".Contains(ch);
    }

    /// <summary>
    /// Token text runs from _tokenStart through _textPos inclusive. pos records the token's start
    /// offset in the trimmed text, which DateTextLength uses, and the next token starts right after
    /// it.
    /// </summary>
    private DateToken AddToken(List<DateToken> tokens, DateTokenType dateTokenType)
    {
      DateToken token = new DateToken
      {
        Text = GetTokenText(),
        TokenType = dateTokenType,
      };

      tokens.Add(token);
      token.pos = _tokenStart;

      _tokenStart = _textPos + 1;

      return token;
    }

    private string GetTokenText()
    {
      return _text.Substring(_tokenStart, _textPos - _tokenStart + 1);
    }

    /// <summary>
    /// Never moves past _textLength, and yields '\0' there so the digit loop stops at the end of
    /// the text.
    /// </summary>
    private void NextChar()
    {
      if(_textPos < _textLength)
      {
        _textPos++;
      }
      _ch = _textPos < _textLength ? _text[_textPos] : '\0';
    }

    private char PeekChar(int offset = 0)
    {
      int pos = _textPos + offset;

      if(pos >= _textLength)
      {
        return '\0';
      }

      return _text[pos];
    }

    /// <summary>
    /// With skipWhitespaces false it moves exactly one token; otherwise it also passes any
    /// whitespace tokens. It may move past the end, where the peek helpers below report null, End
    /// or none.
    /// </summary>
    private void NextToken(bool skipWhitespaces = true)
    {
      _tokenPos++;
      while(_tokenPos < _tokens.Count)
      {
        if(!skipWhitespaces || TokenType() != DateTokenType.Whitespace)
        {
          break;
        }

        _tokenPos++;
      }
    }

    private DateToken PeekToken(int offset = 0)
    {
      int pos = _tokenPos + offset;
      return pos < _tokens.Count ? _tokens[pos] : null;
    }

    private DateTokenType TokenType(int offset = 0)
    {
      int pos = _tokenPos + offset;
      return pos < _tokens.Count ? _tokens[pos].TokenType : DateTokenType.End;
    }

    private DateKeywords KeywordType(int offset = 0)
    {
      int pos = _tokenPos + offset;
      return pos < _tokens.Count ? _tokens[pos].Keyword : DateKeywords.none;
    }
  }
}
