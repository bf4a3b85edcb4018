/*
 * Button that, after its normal click handling, closes the nearest Popup among its visual
 * ancestors, such as a calendar drop-down; outside a popup it does nothing extra.
 */
using System.Windows;
using System.Windows.Controls;
using Galbemex.UI.WPF.Utils;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.WPF
{
    public class CalendarCancelButton : Button
    {
        protected override void OnClick()
        {
            base.OnClick();
            var popup = TreeHelper.FindVisualParent<System.Windows.Controls.Primitives.Popup>(this, true);
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }
    }
}
