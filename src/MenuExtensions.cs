/*
 * Attached bool MDIButtonsVisible with no change callback; it only stores a flag for styles or
 * templates to read and defaults to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    public static class MenuExtensions
    {
        public static readonly DependencyProperty MDIButtonsVisibleProperty =
            DependencyProperty.RegisterAttached("MDIButtonsVisible", typeof(bool), typeof(MenuExtensions));
        
        public static bool GetMDIButtonsVisible(DependencyObject obj)
        {
            return (bool)obj.GetValue(MDIButtonsVisibleProperty);
        }

        public static void SetMDIButtonsVisible(DependencyObject obj, bool value)
        {
            obj.SetValue(MDIButtonsVisibleProperty, value);
        }

    }
}
