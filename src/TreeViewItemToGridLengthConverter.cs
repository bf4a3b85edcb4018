/*
 * Converts a TreeViewItem into an indent width equal to its depth times a per-level width taken
 * from the converter parameter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Galbemex.UI.WPF
{
    public class TreeViewItemToGridLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            TreeViewItem tvi = value as TreeViewItem;
            if(tvi == null)
            {
                return Binding.DoNothing;
            }

            double parameterNumber = System.Convert.ToDouble(parameter);
            // A zero parameter, which includes a missing one, falls back to 19, the column width
            // the tree-line geometry uses; a depth-2 item then gets a width of 38.
            if(parameterNumber.CompareTo(0) == 0)
                parameterNumber = 19;

            return new GridLength(tvi.GetSubLevel() * parameterNumber);
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
