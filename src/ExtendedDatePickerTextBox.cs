/*
 * Text box for a DatePicker template that parses typed text into a date but passes it to the
 * owning DatePicker only when the entry is accepted. Each edit runs DateParser and stores the
 * result in ParsedDate and a formatted preview in ParsedDateText. Enter, Tab with a parsed date,
 * losing focus, or ParsedDateButton then call AcceptParsedDate. In the other direction, a change
 * of SelectedDate rewrites the text in the picker's short or long format. It also adds
 * Ctrl+plus/minus to step one day and Alt+Down to toggle the calendar, reaching DatePicker
 * internals through reflection.
 */
using System;
using System.Globalization;
using System.Reflection;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;

using Galbemex.UI.WPF.Utils;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.WPF
{
    public class ExtendedDatePickerTextBox : TextBox
    {
        /// <summary>
        /// Changes to SelectedDate are the only path from a date value into the text; its callback
        /// reformats the text through SetDate.
        /// </summary>
        public static readonly DependencyProperty SelectedDateProperty = DependencyProperty.Register("SelectedDate", typeof(Nullable<DateTime>),
                                                 typeof(ExtendedDatePickerTextBox), new UIPropertyMetadata(null, OnSelectedDateChanged));

        /// <summary>
        /// Holds the pending, not yet accepted result of parsing; null means the text is empty or
        /// could not be parsed.
        /// </summary>
        public static readonly DependencyProperty ParsedDateProperty = DependencyProperty.Register("ParsedDate", typeof(Nullable<DateTime>), typeof(ExtendedDatePickerTextBox));

        public static readonly DependencyProperty ParsedDateTextProperty = DependencyProperty.Register("ParsedDateText", typeof(string), typeof(ExtendedDatePickerTextBox));

        private DatePicker _owner;
        private DateParser _dateParser;
        /// <summary>
        /// True only while SetDate writes Text, so that OnTextChanged does not parse text the box
        /// formatted itself.
        /// </summary>
        private bool _isUpdatingText;
        /// <summary>
        /// Set by every parse and cleared by AcceptParsedDate; without it, accepting would push a
        /// stale or null ParsedDate over a date the user never edited.
        /// </summary>
        private bool _dateHasChanged;

        public Nullable<DateTime> SelectedDate
        {
            get { return (Nullable<DateTime>)GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ExtendedDatePickerTextBox datePickerTextBox = (ExtendedDatePickerTextBox)d;
            Nullable<DateTime> newDate = (Nullable<DateTime>)e.NewValue;

            datePickerTextBox.SetDate(newDate);
        }

        public Nullable<DateTime> ParsedDate
        {
            get { return (Nullable<DateTime>)GetValue(ParsedDateProperty); }
            set { SetValue(ParsedDateProperty, value); }
        }

        public String ParsedDateText
        {
            get { return (String)GetValue(ParsedDateTextProperty); }
            set { SetValue(ParsedDateTextProperty, value); }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            _dateParser = new DateParser();
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);

            // Selecting all on focus lets a new date be typed straight over the old one.
            if (this.IsEnabled && !String.IsNullOrEmpty(this.Text))
            {
                SelectAll();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            bool ctrl = (e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            Key key = e.Key;
            switch (key)
            {
                case Key.Tab:
                    {
                        // Tab without a parsed date keeps normal focus movement, and the edit is
                        // still accepted by OnLostFocus.
                        if (this.ParsedDate != null)
                        {
                            this.AcceptParsedDate();
                            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                            e.Handled = true;
                        }
                    } break;
                case Key.Return:
                    {
                        // Enter also accepts a null ParsedDate, which clears the picker's date
                        // when the edited text is empty or unreadable.
                        this.AcceptParsedDate();
                        e.Handled = true;
                    } break;
                case Key.OemPlus:
                case Key.Add:
                    {
                        // Steps from the date currently selected, not from pending text; AddDays
                        // handles month and year rollover, so the last day of a month steps to the
                        // first of the next.
                        if (ctrl && this.SelectedDate != null)
                        {
                            this.Owner.SelectedDate = this.SelectedDate.Value.AddDays(1);
                            // The stepped date replaces a typed date that was not accepted.
                            this._dateHasChanged = false;
                        }
                    } break;
                case Key.OemMinus:
                case Key.Subtract:
                    {
                        if (ctrl && this.SelectedDate != null)
                        {
                            this.Owner.SelectedDate = this.SelectedDate.Value.AddDays(-1);
                            this._dateHasChanged = false;
                        }
                    } break;
                // With Alt held, WPF reports the key as Key.System and puts the real key in
                // SystemKey.
                case Key.System:
                    {
                        Key systemKey = e.SystemKey;
                        switch (systemKey)
                        {
                            case Key.Down:
                                {
                                    if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                                    {
                                        this.TogglePopUp();
                                        e.Handled = true;
                                    }
                                } break;
                        }
                    }
                    break;
            }
        }

        private void TogglePopUp()
        {
            Type ownerType = typeof(DatePicker);
            // TogglePopUp is non-public on DatePicker, so it is invoked on the owner by reflection
            // by name.
            ownerType.InvokeMember("TogglePopUp", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, this.Owner, null);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            if (!this._isUpdatingText)
            {
                this.ParseDate();
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            this.AcceptParsedDate();
        }

        private void ParseDate()
        {
            string newText = this.Text;
            DateTime? parsedDate = null;

            if (!String.IsNullOrEmpty(newText))
            {
                // Colons become slashes before parsing, so "5:3" is parsed as "5/3".
                newText = newText.Replace(':', '/');

                parsedDate = this.ParseText(newText);
            }
            else
            {
                // Clear default date
                Type ownerType = typeof(DatePicker);
                // Reflection on DatePicker's non-public _defaultText field; clearing it when the
                // text is emptied keeps the picker from bringing back its earlier text.
                FieldInfo f = ownerType.GetField("_defaultText", BindingFlags.NonPublic | BindingFlags.Instance);
                f.SetValue(this.Owner, null);
            }

            // A pending change is marked even when parsing failed, so a later accept pushes null.
            _dateHasChanged = true;
            this.ParsedDate = parsedDate;
            // The preview uses the same format as an accepted date and is empty when parsing
            // failed.
            string parsedText = parsedDate != null ? DateTimeToString((DateTime)parsedDate) : String.Empty;
            this.ParsedDateText = parsedText;
        }

        private DateTime? ParseText(string newText)
        {
            return _dateParser.Parse(newText);
        }

        private void SetDate(Nullable<DateTime> nullableDate)
        {
            string newText = null;

            if (nullableDate != null)
            {
                DateTime date = (DateTime)nullableDate;

                newText = DateTimeToString(date);
            }

            _isUpdatingText = true;
            try
            {
                // SetCurrentValue changes Text without replacing a binding or local value on it.
                this.SetCurrentValue(TextBox.TextProperty, newText);
            }
            finally
            {
                // Placed in finally so the flag is reset even if a TextChanged handler throws.
                _isUpdatingText = false;
            }
        }

        private string DateTimeToString(DateTime date)
        {
            // Use the thread culture to use correct calendar.
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;

            DateTimeFormatInfo datePickerDateTimeFormat = culture.DateTimeFormat;

            // With no owner, or a format other than Short or Long, this returns null, and SetDate
            // then clears the text.
            if (this.Owner != null)
            {
                switch (this.Owner.SelectedDateFormat)
                {
                    case DatePickerFormat.Long:
                        {
                            return String.Format(culture,
                                date.ToString(datePickerDateTimeFormat.LongDatePattern, datePickerDateTimeFormat));
                        }
                    case DatePickerFormat.Short:
                        {
                            return String.Format(culture,
                                date.ToString(datePickerDateTimeFormat.ShortDatePattern, datePickerDateTimeFormat));
                        }
                }
            }

            return null;
        }

        private DatePicker Owner
        {
            get
            {
                // The owner is cached after the first successful lookup; a null result is looked
                // up again on the next access.
                if (_owner == null)
                {
                    _owner = TreeHelper.FindVisualParent<DatePicker>(this, true);
                }
                return _owner;
            }
        }

        public void AcceptParsedDate()
        {
            if (this._dateHasChanged)
            {
                // If the parsed date equals the selected one, assigning it would raise no change,
                // so the text is reformatted here instead, rewriting input such as "5:3" in the
                // picker's format.
                if (Owner.SelectedDate != this.ParsedDate)
                {
                    Owner.SelectedDate = this.ParsedDate;
                }
                else
                {
                    this.SetDate(ParsedDate);
                }

                // Resetting the pending state makes a second accept do nothing until the text is
                // edited again.
                this.ParsedDate = null;
                this._dateHasChanged = false;
            }
        }
    }
}
