/*
 * An editable predefined expression that substitutes one user-entered string into its formatter.
 * For example, "{0}*" with "ab" gives "ab*". Deactivate empties the value.
 */
namespace Galbemex.UI.WPF
{
    public class SingleValueFilterExpression : PredefinedFilterExpression
    {
        private string _value;
        private string _formatter;

        public SingleValueFilterExpression(string formatter)
        {
            _formatter = formatter;
        }

        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                RaisePropertyChanged("Value");
            }
        }

        public override string GetFilterExpression()
        {
            // A null Value formats as empty text, so "={0}" gives "=".
            return string.Format(_formatter, Value);
        }

        protected override bool IsEditableInternal()
        {
            return true;
        }

        public override void Deactivate()
        {
            Value = string.Empty;
        }
    }
}
