/*
 * When the control template is replaced by another non-null template, focus moves to the next
 * element at Background dispatcher priority, once the new template's visuals are built. The first
 * template application leaves focus alone.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Galbemex.UI.WPF.Primitives
{
    public class FocusRetainedControl : Control
    {
        protected override void OnTemplateChanged(ControlTemplate oldTemplate, ControlTemplate newTemplate)
        {
            base.OnTemplateChanged(oldTemplate, newTemplate);
            if (oldTemplate != null && newTemplate!=null)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                       new System.Action(() => MoveFocus(new TraversalRequest(FocusNavigationDirection.Next))));
            }
        }
    }
}
