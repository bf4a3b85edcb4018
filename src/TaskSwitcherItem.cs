/*
 * A combo box item that turns a UIElement assigned to TaskVisual into a scaled preview, shown
 * through TaskView. Setting TaskVisual queues CreateThumbnail on the dispatcher at Background
 * priority. CreateThumbnail wraps the visual in a VisualBrush, paints it into a cached Rectangle
 * and stores that Rectangle in TaskView for the item's template to show. IsHighlighted is a plain
 * flag with no behavior in this class.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Galbemex.UI.WPF
{
    public class TaskSwitcherItem : ComboBoxItem
    {
        /// <summary>
        /// Typed as object so it can hold the Rectangle built by CreateThumbnail or any other
        /// content; it has no change callback.
        /// </summary>
        public static readonly DependencyProperty TaskViewProperty = DependencyProperty.Register(nameof(TaskView), typeof(object), typeof(TaskSwitcherItem), new UIPropertyMetadata());

        public static readonly DependencyProperty TaskVisualProperty = DependencyProperty.Register(nameof(TaskVisual), typeof(UIElement), typeof(TaskSwitcherItem), new FrameworkPropertyMetadata(null, TaskVisualChanged));

        public static readonly DependencyProperty IsHighlightedProperty = DependencyProperty.Register(nameof(IsHighlighted), typeof(bool), typeof(TaskSwitcherItem));

        static TaskSwitcherItem()
        {
            // Points the default style lookup at this type, so a theme style keyed on
            // TaskSwitcherItem replaces the inherited ComboBoxItem style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TaskSwitcherItem), new FrameworkPropertyMetadata(typeof(TaskSwitcherItem)));
        }

        public object TaskView
        {
            get
            {
                return GetValue(TaskViewProperty);
            }
            set
            {
                SetValue(TaskViewProperty, value);
            }
        }

        public UIElement TaskVisual
        {
            get
            {
                return (UIElement)GetValue(TaskVisualProperty);
            }
            set
            {
                SetValue(TaskVisualProperty, value);
            }
        }

        private static void TaskVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TaskSwitcherItem taskItem = (TaskSwitcherItem)d;
            UIElement newVisual = e.NewValue as UIElement;
            // A null or non-UIElement value creates nothing and leaves the previous TaskView in
            // place.
            if (newVisual != null)
            {
                // Deferred to Background priority so that higher-priority dispatcher work already
                // queued, such as layout and render, runs before RenderSize is read.
                taskItem.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() => taskItem.CreateThumbnail(newVisual)));
            }
        }

        public bool IsHighlighted
        {
            get
            {
                return (bool)GetValue(IsHighlightedProperty);
            }
            set
            {
                SetValue(IsHighlightedProperty, value);
            }
        }

        private void CreateThumbnail(UIElement visual)
        {
            Rectangle rect = new Rectangle();
            // Renders the rectangle through a bitmap cache instead of drawing the brush content
            // directly.
            rect.CacheMode = new BitmapCache();
            double visualWidth = visual.RenderSize.Width;
            double visualHeight = visual.RenderSize.Height;

            // The viewbox covers the visual's whole rendered area and the viewport is half that
            // size. For an 800 by 600 visual, the content maps into a 400 by 300 region at the
            // rectangle's top-left corner, kept in proportion by Uniform stretch.
            Rect viewBox = new Rect(0, 0, visualWidth, visualHeight);
            VisualBrush brush = new VisualBrush(visual);
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.Viewbox = viewBox;
            brush.Viewport = new Rect(0, 0, visualWidth / 2, visualHeight / 2);
            brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.Stretch = Stretch.Uniform;

            rect.Fill = brush;
            this.TaskView = rect;
        }
    }
}
