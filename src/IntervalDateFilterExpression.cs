/*
 * Adds nullable date bounds to an interval filter. Each date is mirrored into the base string
 * value as a current-culture short date, and clearing a date sets that string to empty.
 */
using System;
using System.Globalization;

namespace Galbemex.UI.WPF
{
    public class IntervalDateFilterExpression : IntervalFilterExpression
    {
        private DateTime? _firstDateValue;
        private DateTime? _lastDateValue;

        public IntervalDateFilterExpression(string formatter)
            : base(formatter)
        {
        }

        public DateTime? FirstDateValue
        {
            get => _firstDateValue;
            set
            {
                _firstDateValue = value;
                // The string is written before this property raises its own notification, so a
                // FirstDateValue listener already sees FirstValue updated. Under en-US the "d"
                // pattern gives the M/d/yyyy form.
                FirstValue = _firstDateValue.HasValue
                    ? _firstDateValue.Value.ToString("d", CultureInfo.CurrentCulture)
                    : String.Empty;
                RaisePropertyChanged("FirstDateValue");
            }
        }

        public DateTime? LastDateValue
        {
            get => _lastDateValue;
            set
            {
                _lastDateValue = value;
                LastValue = _lastDateValue.HasValue
                    ? _lastDateValue.Value.ToString("d", CultureInfo.CurrentCulture)
                    : String.Empty;
                RaisePropertyChanged("LastDateValue");
            }
        }

        /// <summary>
        /// Deactivation goes through the date setters, so both base strings are cleared as well.
        /// </summary>
        public override void Deactivate()
        {
            FirstDateValue = null;
            LastDateValue = null;
        }
    }
}
