/*
 * An attached IsEnabled property that, when set true on an element, handles AccessKeyPressed on
 * it. It narrows the access key scope to that element whenever TryHandleAccessKey says the key
 * should not pass under the current keyboard focus. Setting it false removes the same handler.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Galbemex.UI.WPF.Utils
{
    public static class AccessKeysManagerScoping
    {
        public static readonly DependencyProperty IsEnabledProperty =
                DependencyProperty.RegisterAttached(
                        "IsEnabled",
                        typeof(Boolean), 
                        typeof(AccessKeysManagerScoping),
                        new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Lets designers offer the property on any DependencyObject.
        /// </summary>
        [AttachedPropertyBrowsableForType(typeof(DependencyObject))]
        public static Boolean GetIsEnabled(DependencyObject d)
        {
            return (Boolean)d.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject d, Boolean value)
        {
            d.SetValue(IsEnabledProperty, value);
        }

        private static void OnIsEnabledChanged(
                        DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d == null)
                return;

            if ((bool)e.NewValue)
            {
                AccessKeyManager.AddAccessKeyPressedHandler(d, HandleAccessKeyPressed);
            }
            else
            {
                AccessKeyManager.RemoveAccessKeyPressedHandler(d, HandleAccessKeyPressed);
            }
        }

        private static void HandleAccessKeyPressed(object sender, AccessKeyPressedEventArgs e)
        {
            // Setting Scope to the sender confines access key matching to that element; a true
            // result leaves the scope as it is.
            if (!TryHandleAccessKey(sender))
            {
                e.Scope = sender;
            }
        }

		internal static bool TryHandleAccessKey(object targetObject)
		{
            var focusedElement = Keyboard.FocusedElement as FrameworkElement;
            // No focused FrameworkElement, or focus on the target itself, lets the key through
            // unchanged.
            if (focusedElement == null)
                return true;

            if (targetObject == focusedElement)
                return true;

            var target = targetObject as UIElement;

            // True when no Menu is found above the focused element, or when the lookup from the
            // target matches the focused element among its ancestors.
            bool isFocusedWithinMenuRegion = TreeHelper.FindVisualParent<Menu>(focusedElement, true) == null || 
                TreeHelper.FindVisualParent<UIElement>(target, uie => uie == focusedElement, null) != null;

			//Special case for hotbars, give access to access keys for parent hotbar
            if (target is HotBarItem)
            {
                if (isFocusedWithinMenuRegion)
                {
                    HotBar targetHotbar = TreeHelper.FindVisualParent<HotBar>(target, true);
                    // A HotBarItem with no HotBar ancestor returns false, so its scope is
                    // narrowed.
                    if (targetHotbar==null)
                        return false;

	                HotBarItem focusedItem = TreeHelper.FindVisualParent<HotBarItem>(target,
                                                    hi => hi.Role == MenuItemRole.TopLevelHeader && hi != target, null);
                    HotBarItem lastExpanded = targetHotbar.LastExpandedItem;
                       
					// A last-expanded item that is no longer loaded is treated as if none were
					// recorded.
					if(lastExpanded !=null && !lastExpanded.IsLoaded)
						lastExpanded = null;

	                // Lets the key through when the target's top-level header ancestor is the
	                // hotbar's last expanded item. It also does so when there is no such ancestor
	                // and the last expanded item is either absent or the target itself.
	                if ((focusedItem != null && focusedItem == lastExpanded) ||
	                    (focusedItem == null && (lastExpanded == null || lastExpanded == target)))
	                {
		                return true;
	                }
                }
            }
            else if(isFocusedWithinMenuRegion)
                return true;

			return false;
		}
    }
}
