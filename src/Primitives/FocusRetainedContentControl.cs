/*
 * When the content is swapped for other non-null content, focus moves to the next element at
 * Background dispatcher priority, after the new content has gone through layout. Setting content
 * from null, or clearing it to null, leaves focus alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Galbemex.UI.WPF.Primitives
{
    public class FocusRetainedContentControl : ContentControl
    {
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (oldContent != null && newContent!=null)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                       new System.Action(() => MoveFocus(new TraversalRequest(FocusNavigationDirection.Next))));
            }
        }
    }
}
