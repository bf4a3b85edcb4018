/*
 * A button meant to sit inside a SplitButton. It closes that SplitButton's drop-down before
 * running its own click. An access key opens and focuses the enclosing MenuItem's submenu instead
 * of clicking; outside a MenuItem it clicks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class MenuControllerButton : Button
    {
        protected override void OnAccessKey(AccessKeyEventArgs e)
        {
            var parentOfTheSplitButton = TreeHelper.FindVisualParent<MenuItem>(this);
            if (parentOfTheSplitButton == null)
            {
                // Outside a menu item, as on a toolbar, the access key clicks as on any button.
                base.OnAccessKey(e);
                return;
            }
            parentOfTheSplitButton.IsSubmenuOpen = true;
            Keyboard.Focus(parentOfTheSplitButton);
        }

        protected override void OnClick()
        {
            // Close is necessary here.
            var splitParent = TreeHelper.FindVisualParent<SplitButton>(this);
            splitParent.IsMenuOpen = false;

            base.OnClick();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            // Passing capture to an enclosing Menu lets that menu keep receiving mouse input after
            // this button releases it.
            var menu = TreeHelper.FindVisualParent<Menu>(this);
            if (menu != null)
            {
                Mouse.Capture(menu, CaptureMode.SubTree);
            }

            base.OnLostMouseCapture(e);
        }
    }
}
