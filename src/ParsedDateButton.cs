/*
 * Button that, on click, accepts the pending typed date of the ExtendedDatePickerTextBox bound to
 * DatePickerTextBox, as pressing Enter in that box would. With no box bound, the click does only
 * the normal button handling.
 */
using System.Windows;
using System.Windows.Controls;
using Galbemex.UI.WPF.Utils;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.WPF
{
    public class ParsedDateButton : Button
    {
        public static readonly DependencyProperty DatePickerTextBoxProperty = DependencyProperty.Register("DatePickerTextBox", typeof(ExtendedDatePickerTextBox), typeof(ParsedDateButton));

        public ExtendedDatePickerTextBox DatePickerTextBox
        {
            get { return (ExtendedDatePickerTextBox)GetValue(DatePickerTextBoxProperty); }
            set { SetValue(DatePickerTextBoxProperty, value); }
        }

        protected override void OnClick()
        {
            base.OnClick();

            if (DatePickerTextBox != null)
            {
                DatePickerTextBox.AcceptParsedDate();
            }
        }
    }
}
