/*
 * Exposes TreeHelper's visual parent and child searches as extension methods on UIElement and
 * Visual; each one passes its arguments to the TreeHelper method of the same name and returns its
 * result unchanged.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Galbemex.UI.WPF.Utils
{
    /// <summary>
    /// TreeHelper's visual-parent and visual-child searches as extension methods.
    /// </summary>
    public static class TreeExtensions
    {
        /// <summary>
        /// Callers that omit handlePopupRoot pass true to TreeHelper.
        /// </summary>
        public static T FindVisualParent<T>(this UIElement element, bool handlePopupRoot = true) where T : UIElement
        {
            return TreeHelper.FindVisualParent<T>(element, handlePopupRoot);
        }

        public static T FindVisualParent<T>(this UIElement element, Func<T, bool> predicate, Func<UIElement, bool> stopPredicate = null) where T : UIElement
        {
            return TreeHelper.FindVisualParent<T>(element, predicate, stopPredicate);
        }

        public static T GetVisualChild<T>(this Visual parent) where T : Visual
        {
            return TreeHelper.GetVisualChild<T>(parent);
        }
    }
}
