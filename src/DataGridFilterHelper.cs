/*
 * Parses and evaluates the column filter syntax. A leading =, < or > asks for equality or
 * ordering, asterisks at the start and/or end ask for ends-with, contains or begins-with, and a
 * colon separates the bounds of a range. GetOperatorFromSearchText classifies the text,
 * RemoveOperatorFromSearchText strips the marker, and the two Between helpers split at the last
 * colon. The three IsMatch methods combine these to decide whether one cell value passes. An empty
 * search text matches every item, and date or number text that won't parse also lets every item
 * through.
 */
using System;

namespace Galbemex.UI.WPF
{
    public class DataGridFilterHelper

    {
        /// <summary>
        /// Markers are checked in a fixed order and the first one wins: "=a*" is Equals, "*a:b" is
        /// EndsWith, and a colon counts only when no other marker is present. Single-character
        /// text, even "*" or "=", is Undefined and so is taken literally; empty text falls through
        /// to Undefined as well.
        /// </summary>
        public static FilterOperator GetOperatorFromSearchText(string searchText)
        {
            if (searchText.Length == 1) { return FilterOperator.Undefined; }

            if (searchText.StartsWith("="))
            {
                return FilterOperator.Equals;
            }
            else if (searchText.StartsWith("<"))
            {
                return FilterOperator.LessThan;
            }
            else if (searchText.StartsWith(">"))
            {
                return FilterOperator.GreaterThan;
            }
            else if (searchText.StartsWith("*"))
            {
                // "*ab*" is Contains, while "*ab" is EndsWith.
                return searchText.EndsWith("*") ? FilterOperator.Contains : FilterOperator.EndsWith;
            }
            else if (searchText.EndsWith("*"))
            {
                return FilterOperator.BeginsWith;
            }
            else if (searchText.Contains(":"))
            {
                return FilterOperator.Between;
            }

            return FilterOperator.Undefined;
        }

        /// <summary>
        /// Returns the value part for the operator the text itself carries: "*ab*" gives "ab",
        /// "ab*" gives "ab", "&gt;10" gives "10", and "3:7" gives "3". Undefined text is returned
        /// unchanged.
        /// </summary>
        public static string RemoveOperatorFromSearchText(string searchText)
        {
            FilterOperator filterOperator = GetOperatorFromSearchText(searchText);
            switch (filterOperator)
            {
                case FilterOperator.Undefined:
                    {
                        return searchText;
                    }
                case FilterOperator.Equals:
                case FilterOperator.EndsWith:
                case FilterOperator.LessThan:
                case FilterOperator.GreaterThan:
                    {
                        // Drops the one-character prefix: "<b" gives "b".
                        return searchText.Length > 1 ? searchText.Substring(1, searchText.Length - 1) : "";
                    }
                case FilterOperator.BeginsWith:
                    {
                        return searchText.Length > 1 ? searchText.Substring(0, searchText.Length - 1) : "";

                    }
                case FilterOperator.Contains:
                    {
                        // Drops both asterisks; "**" gives an empty string, which every item
                        // contains.
                        return searchText.Length > 1 ? searchText.Substring(1, searchText.Length - 2) : "";
                    }
                case FilterOperator.Between:
                    {
                        // For a range only the low bound is returned; the high bound is read
                        // separately with GetBetweenHighValue.
                        return searchText.Length > 1 ? GetBetweenLowValue(searchText) : "";

                    }
            }

            return searchText;
        }

        /// <summary>
        /// Text before the last colon, or the whole text when there is none: "2:5" gives "2" and
        /// ":5" gives "".
        /// </summary>
        public static string GetBetweenLowValue(string searchText)
        {
            if (searchText.LastIndexOf(":") == -1)
            {
                return searchText;
            }
            else
            {
                return searchText.Substring(0, searchText.LastIndexOf(":"));
            }
        }

        /// <summary>
        /// Text after the last colon, or empty when there is none: "2:" gives "".
        /// </summary>
        public static string GetBetweenHighValue(string searchText)
        {
            if (searchText.LastIndexOf(":") == -1)
            {
                return "";
            }
            else
            {
                return searchText.Substring(searchText.LastIndexOf(":") + 1);
            }
        }

        #region Filter methods

        /// <summary>
        /// Empty search text returns true. Otherwise each case returns false on a mismatch and
        /// breaks out to the final return true. Both sides are upper-cased first, so "ab*" matches
        /// "Abc".
        /// </summary>
        public static bool IsMatchText(string searchText, string searchItem)
        {
            if (!string.IsNullOrEmpty(searchText))
            {
                // An item without a value matches no search, whatever its operator.
                if (searchItem == null)
                {
                    return false;
                }

                // Check filter
                switch (GetOperatorFromSearchText(searchText))
                {
                    case FilterOperator.BeginsWith:
                    {
                        if (!searchItem.ToUpper().
                            StartsWith(RemoveOperatorFromSearchText(searchText).ToUpper()))
                        {
                            return false;
                        }
                        break;
                    }
                    case FilterOperator.EndsWith:
                    {
                        if (!searchItem.ToUpper().
                            EndsWith(RemoveOperatorFromSearchText(searchText).ToUpper()))
                        {
                            return false;
                        }
                        break;
                    }

                    // Unmarked text, including a lone marker character, is searched for as a
                    // substring: "*" keeps only items that contain an asterisk.
                    case FilterOperator.Undefined:
                    {
                        if (searchItem == null)
                        {
                            return false;
                        }

                        if (!searchItem.ToUpper().Contains(searchText.ToUpper()))
                        {
                            return false;
                        }
                        break;
                    }
                    case FilterOperator.Contains:
                    {
                        if (!searchItem.ToUpper().Contains(RemoveOperatorFromSearchText(searchText).ToUpper()))
                        {
                            return false;
                        }
                        break;
                    }

                    case FilterOperator.Equals:
                    {
                        if (!searchItem.ToUpper().
                            Equals(RemoveOperatorFromSearchText(searchText).ToUpper()))
                        {
                            return false;
                        }
                        break;
                    }
                    // Comparison is string order, not numeric, and the bound is inclusive. With
                    // "<5" the item "10" passes, because "10" sorts before "5", and so does "5".
                    case FilterOperator.LessThan:
                    {
                        if (searchItem.ToUpper().
                            CompareTo(RemoveOperatorFromSearchText(searchText).ToUpper()) > 0)
                        {
                            return false;
                        }
                        break;
                    }
                    case FilterOperator.GreaterThan:
                    {
                        if (searchItem.ToUpper().
                            CompareTo(RemoveOperatorFromSearchText(searchText).ToUpper()) < 0)
                        {
                            return false;
                        }
                        break;
                    }
                    case FilterOperator.Between:
                    {
                        // Both bounds are inclusive: with "b:d", "C" passes, "A" fails on the low
                        // bound and "E" fails on the high one.
                        if (searchItem.ToUpper().
                            CompareTo(GetBetweenLowValue(searchText).ToUpper()) < 0)
                        {
                            return false;
                        }
                        // An empty upper bound leaves the range open, as for dates and numbers.
                        if (GetBetweenHighValue(searchText).Length > 0 && searchItem.ToUpper().
                            CompareTo(GetBetweenHighValue(searchText).ToUpper()) > 0)
                        {
                            return false;
                        }
                        break;
                    }
                    default:
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A test is applied only when the text left after the marker parses as a date under the
        /// current culture. Empty or unparsable text returns true, so the item is kept. Equality
        /// compares the full DateTime, so an item with a time of day differs from a date typed
        /// without one.
        /// </summary>
        public static bool IsMatchDate(string searchText, DateTime itemDate)
        {
            DateTime valueDate;

            if (!string.IsNullOrEmpty(searchText))
            {
                if (DateTime.TryParse(RemoveOperatorFromSearchText(searchText), out valueDate))
                {
                    FilterOperator filterOp = GetOperatorFromSearchText(searchText);

                    switch (filterOp)
                    {
                        case FilterOperator.Undefined:
                            {
                                if (!valueDate.Equals(itemDate))
                                {
                                    return false;
                                }
                                break;
                            }
                        case FilterOperator.Equals:
                            {
                                if (valueDate != itemDate)
                                {
                                    return false;
                                }
                                break;
                            }
                        case FilterOperator.LessThan:
                            {
                                if (itemDate > valueDate)
                                {
                                    return false;
                                }
                                break;
                            }
                        case FilterOperator.GreaterThan:
                            {
                                if (itemDate < valueDate)
                                {
                                    return false;
                                }
                                break;
                            }
                        // The low value parsed above came from RemoveOperatorFromSearchText, so a
                        // range whose low bound is empty or unparsable, such as ":2020-01-01",
                        // never gets here and matches every item.
                        case FilterOperator.Between:
                            {
                                DateTime lowValueDate;
                                if (DateTime.TryParse(GetBetweenLowValue(searchText), out lowValueDate))
                                {
                                    if (itemDate < lowValueDate)
                                    {
                                        return false;
                                    }
                                }

                                DateTime highValueDate;
                                // Each bound applies only if it parses, and both are inclusive; an
                                // empty high bound, as in "2020-01-01:", leaves the range open
                                // above.
                                if (DateTime.TryParse(GetBetweenHighValue(searchText), out highValueDate))
                                {
                                    if (itemDate > highValueDate)
                                    {
                                        return false;
                                    }
                                }
                                break;
                            }
                            default:
                            {
                                return false;
                            }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Follows the same flow as IsMatchDate, for decimals parsed under the current culture;
        /// empty or unparsable text keeps the item.
        /// </summary>
        public static bool IsMatchNumber(string searchText, decimal itemValue)
        {
            decimal valueNumber;

            if (!string.IsNullOrEmpty(searchText))
            {
                if (decimal.TryParse(RemoveOperatorFromSearchText(searchText), out valueNumber))
                {
                    FilterOperator filterOp = GetOperatorFromSearchText(searchText);

                    switch (filterOp)
                    {
                        case FilterOperator.Undefined:
                        {
                            // Unmarked numbers are tested for equality; decimal equality ignores
                            // scale, so "5" matches 5.00.
                            if (!valueNumber.Equals(itemValue))
                            {
                                return false;
                            }
                            break;
                        }
                        case FilterOperator.Equals:
                        {
                            if (valueNumber != itemValue)
                            {
                                return false;
                            }
                            break;
                        }
                        case FilterOperator.LessThan:
                        {
                            if (itemValue > valueNumber)
                            {
                                return false;
                            }
                            break;
                        }
                        case FilterOperator.GreaterThan:
                        {
                            if (itemValue < valueNumber)
                            {
                                return false;
                            }
                            break;
                        }
                        case FilterOperator.Between:
                        {
                            // The low bound is the same text that already parsed successfully
                            // above, so Parse succeeds here.
                            decimal lowValue = decimal.Parse(GetBetweenLowValue(searchText));
                            if (itemValue < lowValue)
                            {
                                return false;
                            }

                            decimal highValue;
                            // An empty or unparsable high bound leaves the range open: "5:" keeps
                            // every item of at least 5.
                            if (decimal.TryParse(GetBetweenHighValue(searchText), out highValue) && itemValue > highValue)
                            {
                                return false;
                            }
                            break;
                        }
                        default:
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        #endregion

    }
}
