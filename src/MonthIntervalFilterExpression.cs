/*
 * Builds a range covering one whole calendar month, offset from today by the given number of
 * months. Both ends are formatted in the current culture's short date pattern and joined by "::".
 */
using System;

namespace Galbemex.UI.WPF
{
    public class MonthIntervalFilterExpression : PredefinedFilterExpression
    {
        private int _monthDelta;

        public MonthIntervalFilterExpression(int monthDelta)
        {
            _monthDelta = monthDelta;
        }

        public override string GetFilterExpression()
        {
            // Only the year and month of the shifted date are used, so a delta of -1 in any
            // January gives December of the previous year.
            var dt = DateTime.Today.AddMonths(_monthDelta);
            var year = dt.Year;
            var month = dt.Month;
            var firstDayInMonth = new DateTime(year, month, 1);
            // DaysInMonth gives the true last day, from 28 to 31.
            var lastDayInMonth = new DateTime(year, month, DateTime.DaysInMonth(year, month));

            var first = firstDayInMonth.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
            var second = lastDayInMonth.ToString("d", System.Globalization.CultureInfo.CurrentCulture);

            return first + "::" + second;
        }
    }
}
