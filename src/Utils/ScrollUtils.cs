/*
 * Attached properties that tie elements to the scrolling of a ScrollViewer. NewSyncScroll makes
 * the viewer it is set on follow every scroll of another viewer. SynchronizeScroll shifts an
 * element horizontally with its host viewer through a multi-bound TranslateTransform.
 * ComputeScrollAvailability enables a button only while its enclosing viewer can still scroll in
 * the chosen direction. The last two find the host with TreeHelper.FindVisualParent, which tests
 * the element itself first, so they take effect only if a viewer is already at or above the
 * element when the value is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Galbemex.UI.WPF.Converters;
using DelegateValueConverter = Galbemex.UI.WPF.Converters.DelegateValueConverter;

namespace Galbemex.UI.WPF.Utils
{
    /// <summary>
    /// Contains attached properties used to synchronize scrolling between two scroll views.
    /// </summary>
    public class ScrollUtils : DependencyObject
    {
        public static DependencyProperty SynchronizeScrollProperty =
            DependencyProperty.RegisterAttached("SynchronizeScroll", typeof(bool), typeof(ScrollUtils),
                new PropertyMetadata(false, OnSynchronizeScrollChanged));

        public static DependencyProperty NewSyncScrollProperty =
            DependencyProperty.RegisterAttached("NewSyncScroll", typeof(ScrollViewer), typeof(ScrollUtils),
                new PropertyMetadata(null, OnNewSyncScrollChanged));

        public static void SetNewSyncScroll(DependencyObject d, ScrollViewer val)
        {
            d.SetValue(NewSyncScrollProperty, val);
        }

        public static ScrollViewer GetNewSyncScroll(DependencyObject d)
        {
            return (ScrollViewer)d.GetValue(NewSyncScrollProperty);
        }

        /// <summary>
        /// Acts only when the target and the new value are both ScrollViewers; the value's
        /// ScrollChanged handler copies both offsets onto the target, so scrolling the value moves
        /// the target but not the reverse.
        /// </summary>
        private static void OnNewSyncScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var target = d as ScrollViewer;
            var source = e.NewValue as ScrollViewer;
            if (target != null && source != null)
            {
                source.ScrollChanged += (sender, args) =>
                {
                    target.ScrollToHorizontalOffset(args.HorizontalOffset);
                    target.ScrollToVerticalOffset(args.VerticalOffset);
                };
            }
        }

        /// <summary>
        /// Sets up scroll synchronization to the host ScrollViewer.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnSynchronizeScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // d is a columnheader, or some other type of FrameworkElement.
            // Binds the X property of the TranslateTransform of d to the HorizontalOffset of the DataGrid scrollviewer host.
            var element = d as FrameworkElement;
            // True sets up the tracking and false stops it; nothing happens unless a ScrollViewer
            // is found at or above the element.
            var hostScrollViewer = TreeHelper.FindVisualParent<ScrollViewer>(element, true);
            if (element != null && hostScrollViewer != null)
            {
                var transform = element.RenderTransform;
                // Clearing X on the old transform stops it from tracking the host before it is
                // replaced.
                if (transform != null)
                    BindingOperations.ClearBinding(transform, TranslateTransform.XProperty);
                if (!(bool)e.NewValue)
                    return;

                var translateTransform = new TranslateTransform();

                // Offset, viewport width and extent width are all bound so that the converter
                // reruns whenever any of them changes; the converter is built with the viewer and
                // the element and turns these values into X.
                var hostScrollOffsetBinding = new Binding("ContentHorizontalOffset") { Source = hostScrollViewer, Mode = BindingMode.OneWay };
                var hostViewportWidthBinding = new Binding("ViewportWidth") { Source = hostScrollViewer };
                var hostExtentWidthBinding = new Binding("ExtentWidth") { Source = hostScrollViewer };

                var multiBinding = new MultiBinding();
                multiBinding.Bindings.Add(hostScrollOffsetBinding);
                multiBinding.Bindings.Add(hostViewportWidthBinding);
                multiBinding.Bindings.Add(hostExtentWidthBinding);
                multiBinding.Converter = new ScrollTransformConverter(hostScrollViewer, element);

                BindingOperations.SetBinding(translateTransform, TranslateTransform.XProperty, multiBinding);

                // The new transform replaces any RenderTransform the element already had,
                // including one set in markup.
                element.RenderTransform = translateTransform;

                // The null-conditional call makes this a no-op when the element holds no binding
                // expression for that property.
                var binding = BindingOperations.GetBindingExpression(element, TranslateTransform.XProperty);
                binding?.UpdateSource();
            }
        }

        public static void SetSynchronizeScroll(DependencyObject d, bool val)
        {
            d.SetValue(SynchronizeScrollProperty, val);
        }

        public static bool GetSynchronizeScroll(DependencyObject d)
        {
            return (bool)d.GetValue(SynchronizeScrollProperty);
        }

        /// <summary>
        /// Gets the computed scroll availability of a scrollviewer.
        /// </summary>
        public static readonly DependencyProperty ComputeScrollAvailabilityProperty =
            DependencyProperty.RegisterAttached(
                "ComputeScrollAvailability", typeof(ScrollDirection), typeof(ScrollUtils),
                new UIPropertyMetadata(OnComputeScrollAvailabilityChanged));

        public static ScrollDirection GetComputeScrollAvailability(DependencyObject obj)
        {
            return (ScrollDirection)obj.GetValue(ComputeScrollAvailabilityProperty);
        }

        public static void SetComputeScrollAvailability(DependencyObject obj, ScrollDirection value)
        {
            obj.SetValue(ComputeScrollAvailabilityProperty, value);
        }

        private static void OnComputeScrollAvailabilityChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // A target that is not a ButtonBase, or a button with no ScrollViewer at or above it,
            // is left untouched.
            var b = d as ButtonBase;
            var scrollViewer = TreeHelper.FindVisualParent<ScrollViewer>(b, true);
            if (b != null && scrollViewer != null)
            {
                var val = (ScrollDirection)e.NewValue;
                // None removes the IsEnabled binding, so IsEnabled falls back to whatever other
                // source sets it.
                if (val == ScrollDirection.None)
                {
                    BindingOperations.ClearBinding(b, UIElement.IsEnabledProperty);
                    return;
                }


                // Each converter ignores the bound value and reads the viewer directly; the bound
                // offset only decides when the converter reruns.
                Func<object, Type, object, System.Globalization.CultureInfo, object> converter = null;
                switch (val)
                {
                    case ScrollDirection.Up:
                        converter = (v, t, p, c) => scrollViewer.VerticalOffset > 0;
                        break;
                    case ScrollDirection.Down:
                        // Down is enabled while there is room below, or when ScrollableHeight
                        // truncates to 0: with ScrollableHeight 0.6 the int cast gives 0, the test
                        // passes, and content that fits still leaves Down enabled.
                        converter = (v, t, p, c) => scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight ||
                                                    Math.Abs((int)scrollViewer.ScrollableHeight) < double.Epsilon;
                        break;
                    case ScrollDirection.Left:
                        converter = (v, t, p, c) => scrollViewer.HorizontalOffset > 0;
                        break;
                    case ScrollDirection.Right:
                        // Right applies the same rule on the horizontal axis.
                        converter = (v, t, p, c) => scrollViewer.HorizontalOffset < scrollViewer.ScrollableWidth ||
                                                    Math.Abs((int)scrollViewer.ScrollableWidth) < double.Epsilon;
                        break;
                }


                // Up and Down listen to VerticalOffset, and Left and Right to HorizontalOffset; a
                // change in ScrollableHeight or ScrollableWidth alone, such as from a resize, does
                // not re-evaluate the binding.
                var bindingPath = "HorizontalOffset";
                if (val == ScrollDirection.Up || val == ScrollDirection.Down)
                {
                    bindingPath = "VerticalOffset";
                }

                var binding = new Binding(bindingPath)
                {
                    Source = scrollViewer,
                    Converter = new DelegateValueConverter(converter)
                };
                // Setting the binding replaces any earlier one on IsEnabled, so changing the
                // direction rebinds instead of stacking.
                BindingOperations.SetBinding(b, UIElement.IsEnabledProperty, binding);
            }
        }
    }
}
