/*
 * An editable predefined expression with two string bounds that GetFilterExpression substitutes
 * into its formatter. With "{0}::{1}", bounds 1 and 5 give "1::5".
 */
namespace Galbemex.UI.WPF
{
    public class IntervalFilterExpression : PredefinedFilterExpression
    {
        private string _firstValue;
        private string _lastValue;
        private string _formatter;

        public IntervalFilterExpression(string formatter)
        {
            _formatter = formatter;
        }

        public string FirstValue
        {
            get
            {
                return _firstValue;
            }
            set
            {
                _firstValue = value;
                RaisePropertyChanged("FirstValue");
            }
        }

        public string LastValue
        {
            get
            {
                return _lastValue;
            }
            set
            {
                _lastValue = value;
                RaisePropertyChanged("LastValue");
            }
        }

        public override string GetFilterExpression()
        {
            // A null bound formats as empty text, so "{0}::{1}" with FirstValue "a" and no
            // LastValue gives "a::".
            return string.Format(_formatter, FirstValue, LastValue);
        }

        protected override bool IsEditableInternal()
        {
            return true;
        }

        public override void Deactivate()
        {
            // Clearing goes through the setters so change notifications reach any bound inputs.
            FirstValue = string.Empty;
            LastValue = string.Empty;
        }
    }
}
