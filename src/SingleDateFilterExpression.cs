/*
 * A single-value expression edited as a nullable date. Setting DateValue also writes the
 * short-date text into Value, which the base formatter uses.
 */
using System;

namespace Galbemex.UI.WPF
{
    public class SingleDateFilterExpression : SingleValueFilterExpression
    {
        private DateTime? _dateValue;

        public SingleDateFilterExpression(string formatter)
            : base(formatter)
        {
        }

        public DateTime? DateValue
        {
            get
            {
                return _dateValue;
            }
            set
            {
                _dateValue = value;
                // A null date gives an empty Value, so the formatter "={0}" yields "=".
                Value = _dateValue.HasValue ? _dateValue.Value.ToString("d", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                RaisePropertyChanged("DateValue");
            }
        }

        public override void Deactivate()
        {
            // Clearing goes through the setter, so both DateValue and Value are reset.
            DateValue = null;
        }
    }
}
