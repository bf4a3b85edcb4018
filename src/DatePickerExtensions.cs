/*
 * Attached Watermark property for DatePicker. When it is set to a non-null value, a Loaded handler
 * copies the value into the template part named PART_Watermark, a ContentControl. The copy happens
 * only when Loaded fires, so a value changed after that appears on the next Loaded.
 */
using System.Windows;
using System.Windows.Controls;

using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class DatePickerExtensions
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached("Watermark", typeof(object), typeof(DatePickerExtensions),
                                                new UIPropertyMetadata(null, OnWatermarkChanged));

        public static object GetWatermark(DependencyObject obj)
        {
            return obj.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject obj, object value)
        {
            obj.SetValue(WatermarkProperty, value);
        }

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DatePicker datePicker = d as DatePicker;
            object watermark = e.NewValue;

            if (datePicker != null)
            {
                if (watermark != null)
                {
                    // One handler, however often the value changes; it writes the current value.
                    datePicker.Loaded -= new RoutedEventHandler(datePicker_Loaded);
                    datePicker.Loaded += new RoutedEventHandler(datePicker_Loaded);
                }
                else
                {
                    datePicker.Loaded -= new RoutedEventHandler(datePicker_Loaded);
                }
            }
        }

        private static void datePicker_Loaded(object sender, RoutedEventArgs e)
        {
            DatePicker datePicker = sender as DatePicker;
            // The property is read at load time, so the latest value is the one shown.
            object watermarkValue = GetWatermark(datePicker);

            // If the template has no ContentControl named PART_Watermark, nothing is shown.
            var watermarkControl = TreeHelper.FindChild<ContentControl>(datePicker, "PART_Watermark");
            if (watermarkControl != null)
            {
                watermarkControl.Content = watermarkValue;
            }
        }
    }
}
