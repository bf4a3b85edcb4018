using System;
using System.Windows;

namespace Galbemex.UI.WPF.Utils
{
    /// <summary>
    /// TreeHelper's visual-parent searches as extension methods.
    /// </summary>
    public static class TreeExtensions
    {
        public static T FindVisualParent<T>(this UIElement element, bool handlePopupRoot = true) where T : UIElement
        {
            return TreeHelper.FindVisualParent<T>(element, handlePopupRoot);
        }

        public static T FindVisualParent<T>(this UIElement element, Func<T, bool> predicate, Func<UIElement, bool> stopPredicate = null) where T : UIElement
        {
            return TreeHelper.FindVisualParent<T>(element, predicate, stopPredicate);
        }
    }
}
