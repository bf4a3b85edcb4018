/*
 * An adorner that hosts one Control as its visual child over the adorned element. Its DataContext
 * is set to that element, so the hosted control binds to it directly. Measuring gives the child
 * unlimited space and reports the child's desired size. Arranging fills the final size and then
 * moves the adorner by its transform to the Placeholder, which places the child over that
 * placeholder. Assigning a Placeholder calls Setup on it; clearing Child or calling DoCleanup
 * calls its CleanUp.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;

namespace Galbemex.UI.WPF.Primitives
{
    public class ControlAdorner : Adorner
    {
        public AdornedPlaceholder Placeholder
        {
            get { return _placeHolder; } 
            set
            {
                _placeHolder = value;
                // Setup runs on every assignment, including when the same placeholder is assigned
                // again.
                _placeHolder.Setup();
            }
        }

        public ControlAdorner(UIElement adornedElement) : base(adornedElement)
        {
            DataContext = adornedElement;
        }

        AdornedPlaceholder _placeHolder;
        

        #region VisualChildren

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException();

            return _child;
        }
        Control _child = null;
        public Control Child
        {
            get { return _child; }
            set
            {
                // The old child is detached before the new one is attached, so the adorner parents
                // only one visual at a time.
                if (_child != null) RemoveVisualChild(_child);

                _child = value;

                if (_child != null) AddVisualChild(_child);

                if (value == null && Placeholder!=null)
                {
                    Placeholder.CleanUp();
                }
            }
        }
        
        #endregion VisualChildren

        #region Arrange Override

        protected override Size MeasureOverride(Size constraint)
        {
            if (_child != null)
            {
                // Infinite space lets the child take its content size, whatever the adorned
                // element's size is.
                _child.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                return _child.DesiredSize;
            }
            return base.MeasureOverride(constraint);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (_child != null)
            {
                _child.Arrange(new Rect(new Point(0, 0), finalSize));

                UpdateLocation();

                return new Size(_child.ActualWidth, _child.ActualHeight);
            }
            return base.ArrangeOverride(finalSize);
        }

        #endregion Arrange Override

        #region Helper Methods

        private void UpdateLocation()
        {
            if (Placeholder == null) return;

            var transform = (Transform)TransformToDescendant(Placeholder);

            // An identity transform means the adorner already sits on the placeholder.
            if (transform == Transform.Identity) return;

            Transform renderTransform = RenderTransform;

            if (renderTransform == null || renderTransform == Transform.Identity)
            {
                RenderTransform = transform;
            }
            else
            {
                // An existing render transform is kept, and the placeholder offset is composed
                // after it and flattened into one MatrixTransform.
                TransformGroup g = new TransformGroup();
                g.Children.Add(renderTransform);
                g.Children.Add(transform);
                RenderTransform = new MatrixTransform(g.Value);
            }
        }

        internal void DoCleanup()
        {
            if (Placeholder != null)
            {
                Placeholder.CleanUp();
            }
        }
        #endregion
    }
}
