/*
 * Text variant of the filter dialog: OnApplyTemplate finds the two TextBox parts by name, and on
 * Loaded focus goes to the box the user should fill next, with the existing from text selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galbemex.UI.WPF

{
    /// <summary>
    /// Logic for DataGridFilter filter dialog for text-values
    /// </summary>
    public class DataGridFilterDialogText : DataGridFilterDialogBase
    {
        private TextBox _fromTextBox;
        private TextBox _toTextBox;
    

        static DataGridFilterDialogText()
        {
            // Makes the window use the style, and so the template, keyed by this type instead of
            // the plain Window style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGridFilterDialogText), new FrameworkPropertyMetadata(typeof(DataGridFilterDialogText)));
        }

        public DataGridFilterDialogText(FilterOperator filterOperator, string dialogTitle, string searchText, string fromLabelText, string toLabelText ):
          base(filterOperator, dialogTitle, searchText, fromLabelText, toLabelText)
        {       
            // Focus is set on Loaded, after OnApplyTemplate has filled the text box fields.
            Loaded += DataGridFilterDialog_Loaded;
        }
     

        private void DataGridFilterDialog_Loaded(object sender, RoutedEventArgs e)
        {
            SetInitialFocus();
        }


        /// <summary>
        /// Without a from box nothing gets focus. For a Between filter with a start but no end, the
        /// end box gets focus; otherwise the start box does.
        /// </summary>
        private void SetInitialFocus()
        {
            if (_fromTextBox != null)
            {
                if (FilterOperator == FilterOperator.Between)
                {
                    if (!string.IsNullOrEmpty(FromTextBoxText) && string.IsNullOrEmpty(ToTextBoxText))
                    {
                        if (_toTextBox != null)
                        {
                            _toTextBox.Focus();
                            return;
                        }
                    }
                }
                _fromTextBox.Focus();
                // Selecting the whole text lets typing replace the existing filter value at once.
                _fromTextBox.SelectAll();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _fromTextBox =
              Template.FindName("PART_FromTextBox", this) as TextBox;
            // A missing or differently typed part leaves the field null, which SetInitialFocus
            // checks.
            _toTextBox =
              Template.FindName("PART_ToTextBox", this) as TextBox;
        }
      


        protected override FilterOperator GetDefaultOperator()
        {
            // Contains is written back without asterisks; IsMatchText reads unmarked text as a
            // case-insensitive substring search, so "abc" and "*abc*" filter the same.
            return FilterOperator.Contains;
        }
    }


}
