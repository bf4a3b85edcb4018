/*
 * Supplies the shared state and behaviour of the modal filter dialogs. Four string dependency
 * properties hold the two captions and the from/to values, and FilterOperator fixes which
 * comparison the dialog edits. The constructor splits an existing search text into the from/to
 * values, so the dialog opens showing the current filter. It also binds the static Ok and Cancel
 * commands to handlers that set DialogResult. After the dialog closes, the caller reads
 * GetFilterText, which rebuilds a search string in the marker syntax that DataGridFilterHelper
 * parses. Subclasses choose the one operator that is written back without a marker.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Galbemex.UI.WPF
{
    public abstract class DataGridFilterDialogBase : Window
    {
        /// <summary>
        /// Shared by every dialog instance; each constructor adds its own CommandBinding, so
        /// executing the command acts on the dialog it is executed in.
        /// </summary>
        public static RoutedCommand CancelCommand = new RoutedCommand();
        public static RoutedCommand OkCommand = new RoutedCommand();

        /// <summary>
        /// None of the four properties has a default value, so each reads as null until it is set.
        /// </summary>
        public static readonly DependencyProperty FromLabelTextProperty = DependencyProperty.Register(
          "FromLabelText",
          typeof(string),
          typeof(DataGridFilterDialogBase));

        public static readonly DependencyProperty ToLabelTextProperty = DependencyProperty.Register(
          "ToLabelText",
          typeof(string),
          typeof(DataGridFilterDialogBase));

        /// <summary>
        /// The two values the user edits; GetFilterText reads only these, so an edit reaches the
        /// result only by changing these properties.
        /// </summary>
        public static readonly DependencyProperty FromTextBoxTextProperty = DependencyProperty.Register(
          "FromTextBoxText",
          typeof(string),
          typeof(DataGridFilterDialogBase));

        public static readonly DependencyProperty ToTextBoxTextProperty = DependencyProperty.Register(
          "ToTextBoxText",
          typeof(string),
          typeof(DataGridFilterDialogBase));

        public string FromLabelText
        {
            get { return (string)GetValue(FromLabelTextProperty); }
            set { SetValue(FromLabelTextProperty, value); }
        }

         public string ToLabelText
        {
            get { return (string)GetValue(ToLabelTextProperty); }
            set { SetValue(ToLabelTextProperty, value); }
        }

        public string FromTextBoxText
        {
            get { return (string)GetValue(FromTextBoxTextProperty); }
            set { SetValue(FromTextBoxTextProperty, value); }
        }

        public string ToTextBoxText
        {
            get { return (string)GetValue(ToTextBoxTextProperty); }
            set { SetValue(ToTextBoxTextProperty, value); }
        }

        /// <summary>
        /// Fixed at construction, it decides both how SetFilterText splits the incoming text and
        /// which marker GetFilterText adds.
        /// </summary>
        public FilterOperator FilterOperator { get; private set; }

        protected DataGridFilterDialogBase(FilterOperator filterOperator, string dialogTitle, string searchText, string fromLabelText, string toLabelText)
        {
            // Must be assigned before SetFilterText below, which switches on it.
            FilterOperator = filterOperator;
            FromLabelText = fromLabelText;
            ToLabelText = toLabelText;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Title = dialogTitle;

            // Runs before any template is applied, so the values are already present when the
            // template's controls bind to them.
            SetFilterText(searchText);

            CommandBinding commandBindingCancel = new CommandBinding(CancelCommand, CancelCommandHandler);
            this.CommandBindings.Add(commandBindingCancel);

            CommandBinding commandBindingOk = new CommandBinding(OkCommand, OkCommandHandler);
            this.CommandBindings.Add(commandBindingOk);
        }

      
        #region Command handling

        private void OkCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
            // return this value.
            DialogResult = true;
        }

        private void CancelCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            DialogResult = false;
        }

        #endregion

        /// <summary>
        /// The operator whose filter text GetFilterText returns without a marker: Contains in the
        /// text dialog and Equals in the date dialog.
        /// </summary>
        protected abstract FilterOperator GetDefaultOperator();

        #region Filtering helpers

        /// <summary>
        /// Null or empty text leaves both values unset, and so does any operator not listed, such
        /// as Undefined.
        /// </summary>
        private void SetFilterText(string searchText)
        {
            if (!string.IsNullOrEmpty(searchText))
            {
                switch (FilterOperator)
                {
                    case FilterOperator.Equals:
                    case FilterOperator.BeginsWith:
                    case FilterOperator.EndsWith:
                    case FilterOperator.Contains:
                    case FilterOperator.LessThan:
                    case FilterOperator.GreaterThan:
                    case FilterOperator.Before:
                    case FilterOperator.After:
                        {
                            // The marker removed is the one the helper detects in the text itself,
                            // not FilterOperator; for example ">10" becomes "10".
                            FromTextBoxText = DataGridFilterHelper.RemoveOperatorFromSearchText(searchText);
                            break;
                        }
                    case FilterOperator.Between:
                        {
                            // Example: "1:5" gives from "1" and to "5". Only the last colon splits
                            // the range, so "a:b:c" gives from "a" and to "c".
                            FromTextBoxText = DataGridFilterHelper.GetBetweenLowValue(DataGridFilterHelper.RemoveOperatorFromSearchText(searchText));
                            ToTextBoxText = DataGridFilterHelper.GetBetweenHighValue(searchText);
                            break;
                        }
                }
            }
        }

        public string GetFilterText()
        {
            // An empty from value yields an empty filter even for Between, whatever ToTextBoxText
            // holds.
            if (string.IsNullOrEmpty(FromTextBoxText)) { return ""; }

            if (FilterOperator == GetDefaultOperator()) { return FromTextBoxText; }

            string filterStringValue;
            switch (FilterOperator)
            {
                case FilterOperator.Contains:
                    // Only the missing asterisks are added: "abc" becomes "*abc*", "*abc" becomes
                    // "*abc*", and "*abc*" is kept.
                    if (FromTextBoxText.StartsWith("*"))
                    {
                        filterStringValue = FromTextBoxText.EndsWith("*")
                          ? FromTextBoxText
                          : string.Format("{0}*", FromTextBoxText);
                    }
                    else
                    {
                        filterStringValue = FromTextBoxText.EndsWith("*")
                          ? string.Format("*{0}", FromTextBoxText)
                          : string.Format("*{0}*", FromTextBoxText);
                    }
                    break;
                case FilterOperator.Equals:
                    // Each prefix case keeps text that already starts with its marker, so a marker
                    // the user typed isn't doubled: "5" becomes "=5" and "=5" stays.
                    filterStringValue = FromTextBoxText.StartsWith("=")
                      ? FromTextBoxText
                      : string.Format("{0}{1}", "=", FromTextBoxText);
                    break;
                case FilterOperator.GreaterThan:
                case FilterOperator.After:
                    // After and Before reuse the > and < markers, which IsMatchDate reads as later
                    // or earlier than the date.
                    filterStringValue = FromTextBoxText.StartsWith(">")
                      ? FromTextBoxText
                      : string.Format("{0}{1}", ">", FromTextBoxText);
                    break;
                case FilterOperator.LessThan:
                case FilterOperator.Before:
                    filterStringValue = FromTextBoxText.StartsWith("<")
                      ? FromTextBoxText
                      : string.Format("{0}{1}", "<", FromTextBoxText);
                    break;
                case FilterOperator.EndsWith:
                    filterStringValue = FromTextBoxText.StartsWith("*")
                      ? FromTextBoxText
                      : string.Format("{0}{1}", "*", FromTextBoxText);
                    break;
                case FilterOperator.BeginsWith:
                    // FromTextBoxText is non-empty here, so Length - 1 is a valid index; "ab"
                    // becomes "ab*".
                    filterStringValue = FromTextBoxText.Substring(FromTextBoxText.Length - 1, 1) == "*"
                      ? FromTextBoxText
                      : string.Format("{0}{1}", FromTextBoxText, "*");
                    break;
                case FilterOperator.Between:
                    // Without an upper value only the from text is returned, with no colon, so the
                    // helper no longer classifies it as Between.
                    if (!string.IsNullOrEmpty(ToTextBoxText))
                    {
                        filterStringValue = string.Format("{0}:{1}", FromTextBoxText, ToTextBoxText);
                    }
                    else
                    {
                        filterStringValue = FromTextBoxText;
                    }
                    break;
                default:
                    // Operators without a marker, such as Undefined, return the raw text.
                    filterStringValue = FromTextBoxText;
                    break;
            }
            return filterStringValue;
        }
        #endregion

    }


}
