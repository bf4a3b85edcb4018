/*
 * Declares three attached properties, an inner border brush, a text style and a corner radius,
 * which XAML can set on any element. Each property is read and written through the Get and Set
 * accessors named after it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galbemex.UI.WPF.Themes.NordicCool3
{
    public class StyleExtensions
    {

        /// <summary>
        /// Registered without metadata, so the default is null and a change runs no callback. The
        /// value has an effect only where something reads it.
        /// </summary>
        public static readonly DependencyProperty InnerBorderBrushProperty = DependencyProperty.RegisterAttached(
            "InnerBorderBrush",
            typeof(Brush),
            typeof(StyleExtensions));

        public static Brush GetInnerBorderBrush(DependencyObject obj)
        {
            return (Brush)obj.GetValue(InnerBorderBrushProperty);
        }

        public static void SetInnerBorderBrush(DependencyObject obj, Brush value)
        {
            obj.SetValue(InnerBorderBrushProperty, value);
        }

        /// <summary>
        /// Like InnerBorderBrush, this property has no metadata and defaults to null.
        /// </summary>
        public static readonly DependencyProperty TextStyleProperty = DependencyProperty.RegisterAttached(
            "TextStyle",
            typeof(Style),
            typeof(StyleExtensions));

        public static Style GetTextStyle(DependencyObject obj)
        {
            return (Style)obj.GetValue(TextStyleProperty);
        }

        public static void SetTextStyle(DependencyObject obj, Style value)
        {
            obj.SetValue(TextStyleProperty, value);
        }

        /// <summary>
        /// AddOwner returns the same identifier as Border.CornerRadiusProperty, so setting this on
        /// a Border sets the Border's own CornerRadius. The default and metadata are Border's,
        /// which gives a zero radius when nothing is set.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = Border.CornerRadiusProperty.AddOwner(
            typeof(StyleExtensions));

        public static CornerRadius GetCornerRadius(DependencyObject obj)
        {
            return (CornerRadius)obj.GetValue(CornerRadiusProperty);
        }

        public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
        {
            obj.SetValue(CornerRadiusProperty, value);
        }

    }
}
