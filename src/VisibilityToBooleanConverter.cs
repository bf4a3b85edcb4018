/*
 * Two converters for Visibility values. One maps Visibility to a bool and back. The other chooses
 * between two supplied texts depending on whether the first bound value is Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galbemex.UI.WPF
{
    [ValueConversion(typeof(Visibility), typeof(Nullable<bool>))]
    public class VisibilityToBooleanConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both give false.
            return (Visibility)value == Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is neither bool nor bool? stays false and yields Collapsed; ConvertBack
            // never returns Hidden.
            bool isVisible = false;
            if (value is bool)
            {
                isVisible = (bool)value;
            }
            else if (value is bool?)
            {
                bool? nullable = (bool?)value;
                // A null nullable counts as not visible.
                isVisible = nullable.HasValue ? nullable.Value : false;
            }

            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public class VisibilityToHideShowTextConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, Object parameter, CultureInfo culture)
        {
            // A binding that has not resolved yet delivers UnsetValue, so an empty string is shown
            // instead of failing the cast below.
            if (values[0] == DependencyProperty.UnsetValue)
            {
                return "";
            }

            // values[1] is the text for Visible and values[2] the text for any other state, so at
            // least three values must be bound.
            if ((Visibility)values[0] == Visibility.Visible)
            {
                return values[1];
            }

            return values[2];
        }

        public Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
