/*
 * Date variant of the filter dialog: its template supplies two DatePicker parts, which
 * OnApplyTemplate looks up by name, and on Loaded keyboard focus moves to the one the user should
 * fill next.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Logic for DataGridFilter date filter dialog
    /// </summary>
    public class DataGridFilterDialogDate : DataGridFilterDialogBase
    {
        private DatePicker _fromDatePicker;
        private DatePicker _toDatePicker;

        static DataGridFilterDialogDate()
        {
            // Makes the window use the style, and so the template, keyed by this type instead of
            // the plain Window style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGridFilterDialogDate), new FrameworkPropertyMetadata(typeof(DataGridFilterDialogDate)));
        }

        public DataGridFilterDialogDate(FilterOperator filterOperator, string dialogTitle, string searchText, string fromLabelText, string toLabelText) :
            base(filterOperator, dialogTitle, searchText, fromLabelText, toLabelText)
        {
        
            // Focus is set on Loaded, after OnApplyTemplate has filled the picker fields.
            Loaded += DataGridFilterDialog_Loaded;
        }



        private void DataGridFilterDialog_Loaded(object sender, RoutedEventArgs e)
        {
            SetInitialFocus();
        }


        /// <summary>
        /// Without a from picker nothing gets focus. For a Between filter whose start is filled and
        /// whose end is empty, the end picker gets focus, so the user continues with the missing
        /// bound; otherwise the start picker does.
        /// </summary>
        private void SetInitialFocus()
        {
            if (_fromDatePicker != null)
            {
                if (FilterOperator == FilterOperator.Between)
                {
                    if (!string.IsNullOrEmpty(FromTextBoxText) && string.IsNullOrEmpty(ToTextBoxText))
                    {
                        if (_toDatePicker != null)
                        {
                            _toDatePicker.Focus();
                            return;
                        }
                    }
                }
                _fromDatePicker.Focus();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // A missing or differently typed part leaves the field null, which SetInitialFocus
            // checks.
            _fromDatePicker =
              Template.FindName("PART_FromDatePicker", this) as DatePicker;
            _toDatePicker =
              Template.FindName("PART_ToDatePicker", this) as DatePicker;
        }

     

        /// <summary>
        /// A date typed with Equals is returned unmarked; IsMatchDate also treats unmarked dates as
        /// equality, so both forms filter the same.
        /// </summary>
        protected override FilterOperator GetDefaultOperator()
        {
            return FilterOperator.Equals;
        }
    }
}
