/*
 * Closes a PopupButton's menu when a SettingsActionExecuted routed event bubbles up to the
 * DataGrid that contains the button. Setting the attached ClosesOnAction property to true creates
 * a behavior instance and stores it in the button's Tag. That instance registers a handler on the
 * nearest DataGrid ancestor. Setting the property to false detaches the button from the instance.
 * The handler stays on the grid but, with no button left, does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class SettingsPopupCloseBehavior
    {
        public static readonly DependencyProperty ClosesOnActionProperty =
            DependencyProperty.RegisterAttached(
                "ClosesOnAction",
                typeof(bool),
                typeof(SettingsPopupCloseBehavior),
                new UIPropertyMetadata(ClosesOnActionChanged));

        /// <summary>
        /// The Bubble strategy lets any element inside the grid raise the event and still reach the
        /// handler registered on the grid.
        /// </summary>
        public static readonly RoutedEvent SettingsActionExecutedEvent = EventManager.RegisterRoutedEvent(
            "SettingsActionExecuted", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SettingsPopupCloseBehavior));

        private PopupButton _popupButton;

        public SettingsPopupCloseBehavior(PopupButton popupButton)
        {
            _popupButton = popupButton;
            // The lookup runs only at the moment the property changes; if no DataGrid ancestor is
            // found then, no handler is added and actions never close this menu.
            var parentDataGrid = TreeHelper.FindVisualParent<DataGrid>(popupButton, true);
            if (parentDataGrid == null)
            {
                return;
            }

            // The delegate reads the _popupButton field rather than the constructor argument, so
            // ClearButton can later turn it into a no-op.
            RoutedEventHandler handler = delegate (object sender, RoutedEventArgs args)
            {
                if (_popupButton != null)
                {
                    _popupButton.IsMenuOpen = false;
                }
            };
            AddSettingsActionExecutedHandler(parentDataGrid, handler);
        }

        public static bool GetClosesOnAction(DependencyObject obj)
        {
            return (bool)obj.GetValue(ClosesOnActionProperty);
        }

        public static void SetClosesOnAction(DependencyObject obj, bool value)
        {
            obj.SetValue(ClosesOnActionProperty, value);
        }

        private static void ClosesOnActionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var popupButton = d as PopupButton;
            if (popupButton == null)
            {
                return;
            }

            var enableBehavior = (Boolean)e.NewValue;
            if (enableBehavior)
            {
                // The instance is kept alive through Tag, which replaces any other value the
                // button had in Tag.
                popupButton.Tag = new SettingsPopupCloseBehavior(popupButton);
            }
            else
            {
                var behavior = popupButton.Tag as SettingsPopupCloseBehavior;
                if (behavior != null)
                {
                    // Nulling the field silences the handler that is still attached to the grid.
                    behavior.ClearButton();
                }

                popupButton.Tag = null;
            }
        }

        private void ClearButton()
        {
            _popupButton = null;
        }

        public static void AddSettingsActionExecutedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            (d as UIElement).AddHandler(SettingsActionExecutedEvent, handler);
        }

        public static void RemoveSettingsActionExecutedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            (d as UIElement).RemoveHandler(SettingsActionExecutedEvent, handler);
        }
    }
}
