/*
 * Supplies Swedish date input rules to DateParser through two overrides of
 * CustomDateFormatProvider. DateParser's constructor first calls AddKeywordPatterns with its own
 * SetRegexPattern, so each pattern here replaces the English default for the same keyword. It then
 * appends the formats from AddCustomDateFormats after the culture's own patterns, so these are
 * only tried when those fail.
 */
using System.Collections.Generic;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.WPF.Scripting
{
  internal class CustomDateFormatProviderSvse : CustomDateFormatProvider
  {
    public override void AddCustomDateFormats(List<string> dateFormats)
    {
      // Upper-case letters work because MatchPattern treats D, M and Y like their lower-case
      // forms, and a run of three M's, as in "DD MMM", reads a month name token instead of digits.
      // The compact forms split one digit run: "240315" under YYMMDD gives year 24 (widened by the
      // calendar), month 3 and day 15.
      dateFormats.Add("DD/MM");
      dateFormats.Add("DD/MM YY");
      dateFormats.Add("DD/MM YYYY");
      dateFormats.Add("DD MMM");
      dateFormats.Add("DD MMM YY");
      dateFormats.Add("DD MMM YYYY");
      dateFormats.Add("YYMMDD");
      dateFormats.Add("YYYYMMDD");
      dateFormats.Add("YY MM DD");
      dateFormats.Add("YYYY MM DD");
    }

    /// <summary>
    /// The tokenizer keeps the longest match over all keywords, so overlapping prefixes resolve by
    /// length. "igår" matches today only as "i" but yesterday as all four letters, and "måndag"
    /// beats the lone "m" of the month pattern.
    /// </summary>
    public override void AddKeywordPatterns(System.Action<DateKeywords, string> SetPattern)
    {
      SetPattern.Invoke(DateKeywords.jan, @"^jan(uari)?");
      SetPattern.Invoke(DateKeywords.feb, @"^feb(ruari)?");
      SetPattern.Invoke(DateKeywords.mar, @"^mar(s)?");
      SetPattern.Invoke(DateKeywords.apr, @"^apr(il)?");
      SetPattern.Invoke(DateKeywords.may, @"^maj");
      SetPattern.Invoke(DateKeywords.jun, @"^jun(i)?");
      SetPattern.Invoke(DateKeywords.jul, @"^jul(i)?");
      SetPattern.Invoke(DateKeywords.aug, @"^aug(usti)?");
      SetPattern.Invoke(DateKeywords.sep, @"^sep(t(ember)?)?");
      SetPattern.Invoke(DateKeywords.oct, @"^okt(ober)?");
      SetPattern.Invoke(DateKeywords.nov, @"^nov(ember)?");
      SetPattern.Invoke(DateKeywords.dec, @"^dec(ember)?");
      SetPattern.Invoke(DateKeywords.mon, @"^mån(dag)?");
      SetPattern.Invoke(DateKeywords.tue, @"^tis(dag)?");
      SetPattern.Invoke(DateKeywords.wed, @"^ons(dag)?");
      SetPattern.Invoke(DateKeywords.thu, @"^tor(s(dag)?)?");
      SetPattern.Invoke(DateKeywords.fri, @"^fre(dag)?");
      SetPattern.Invoke(DateKeywords.sat, @"^lör(dag)?");
      SetPattern.Invoke(DateKeywords.sun, @"^sön(dag)?");
      SetPattern.Invoke(DateKeywords.future, @"^n(ästa)?");
      SetPattern.Invoke(DateKeywords.past, @"^(sen(aste)?|förra|tidigare)");
      SetPattern.Invoke(DateKeywords.add, @"^(\+|\d|eft(er)?|från)");
      SetPattern.Invoke(DateKeywords.subtract, @"^(\-|inn(an)?|sedan)");
      SetPattern.Invoke(DateKeywords.yesterday, @"^i\s?g(år)?");
      SetPattern.Invoke(DateKeywords.today, @"^i\s?d?(ag)?");
      SetPattern.Invoke(DateKeywords.tomorrow, @"^i\s?m(orgon)?");
      SetPattern.Invoke(DateKeywords.day, @"^d(ag)?(ar)?");
      SetPattern.Invoke(DateKeywords.week, @"^v(eck)?(a|or)?");
      SetPattern.Invoke(DateKeywords.month, @"^m(ånad)?(er)?");
      SetPattern.Invoke(DateKeywords.year, @"^å(r)?");
    }
  }
}
