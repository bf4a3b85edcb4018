/*
 * Adds a FreezeAlignment attached flag that pins an element horizontally inside its nearest
 * ancestor ScrollViewer. When true, the element's RenderTransform becomes a TranslateTransform
 * whose X is a multi-binding on the viewer's ContentHorizontalOffset, ViewportWidth and
 * ExtentWidth through FreezeOffsetConverter. When false, the transform is removed. A value set
 * while no viewer is found and the element has not loaded yet is applied on its Loaded event
 * instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Galbemex.UI.WPF.Converters;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF.Primitives
{
    public class ScrollingGrid : SelectiveScrollingGrid
    {
        public static readonly DependencyProperty FreezeAlignmentProperty =
            DependencyProperty.RegisterAttached("FreezeAlignment", typeof (bool), typeof (ScrollingGrid),
                                                new UIPropertyMetadata(OnFreezeAlignmentChanged));

        public static bool GetFreezeAlignment(DependencyObject obj)
        {
            return (bool) obj.GetValue(FreezeAlignmentProperty);
        }

        public static void SetFreezeAlignment(DependencyObject obj, bool value)
        {
            obj.SetValue(FreezeAlignmentProperty, value);
        }

        private static void OnFreezeAlignmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uiElement = d as UIElement;

            bool isFrozen = (bool) e.NewValue;
            var scrollViewer = uiElement.FindVisualParent<ScrollViewer>(true);

            // Set in markup, before the element is in a tree: the flag is applied once it loads.
            var element = uiElement as FrameworkElement;
            if (scrollViewer == null && element != null && !element.IsLoaded)
            {
                // Removing the handler before adding it keeps a single handler when the value
                // changes several times before loading.
                element.Loaded -= ApplyFreezeAlignmentOnLoad;
                element.Loaded += ApplyFreezeAlignmentOnLoad;
                return;
            }

            if (scrollViewer != null && uiElement != null)
            {
                Transform renderTransform = uiElement.RenderTransform;

                // The old transform's bindings are cleared so that it stops following the scroll
                // viewer once it is replaced.
                if (renderTransform != null)
                {
                    BindingOperations.ClearBinding(renderTransform, TranslateTransform.XProperty);
                    BindingOperations.ClearBinding(renderTransform, TranslateTransform.YProperty);
                }

                if (!isFrozen)
                {
                    // Unfreezing discards the render transform entirely, including any transform
                    // the element had before.
                    uiElement.RenderTransform = null;
                    return;
                }

                var transform = new TranslateTransform();

                // Only X is bound, so vertical scrolling still moves the element; the converter
                // receives the viewport and extent widths as extra inputs.
                Binding offsetBind = new Binding("ContentHorizontalOffset")
                                         {
                                             Source = scrollViewer,
                                             Mode = BindingMode.OneWay
                                         };

                Binding widthBind = new Binding("ViewportWidth") {Source = scrollViewer};
                Binding totalWidthBind = new Binding("ExtentWidth") {Source = scrollViewer};

                MultiBinding mb = new MultiBinding();
                mb.Bindings.Add(offsetBind);
                mb.Bindings.Add(widthBind);
                mb.Bindings.Add(totalWidthBind);
                mb.Converter = new FreezeOffsetConverter(scrollViewer, uiElement as FrameworkElement);

                BindingOperations.SetBinding(transform, TranslateTransform.XProperty, mb);
                uiElement.RenderTransform = transform;
            }
        }

        private static void ApplyFreezeAlignmentOnLoad(object sender, RoutedEventArgs e)
        {
            var element = (FrameworkElement) sender;
            element.Loaded -= ApplyFreezeAlignmentOnLoad;
            bool isFrozen = GetFreezeAlignment(element);
            // The handler detaches itself and replays the current value; the old value passed is
            // just its opposite and is not read. If no ScrollViewer is found even now, the element
            // is loaded, so nothing is deferred again and nothing is applied.
            OnFreezeAlignmentChanged(element, new DependencyPropertyChangedEventArgs(FreezeAlignmentProperty, !isFrozen, isFrozen));
        }
    }
}
