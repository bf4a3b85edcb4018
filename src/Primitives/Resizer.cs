/*
 * A content control that the user resizes by dragging the ResizeGrip found as PART_Grip in its
 * template. Mouse down on the grip captures the mouse and records the start point and the current
 * size. Each move while captured sets Width and Height to that size plus the pointer's travel,
 * with signs chosen by ResizeDirection. Mouse up ends the drag and releases capture.
 * Double-clicking the grip returns to automatic sizing when IsAutoSizeEnabled is true, and
 * IsGripVisible shows or hides the grip.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Galbemex.UI.WPF.Primitives
{
    /// <summary>
    /// The template part must be a ResizeGrip; any other element under that name is ignored, and
    /// the control then cannot be resized by mouse.
    /// </summary>
    [TemplatePartAttribute(Name = _gripName, Type = typeof(FrameworkElement))]
    public class Resizer : ContentControl
    {
        #region Dependency Properties

        public static readonly DependencyProperty IsGripEnabledProperty =
            DependencyProperty.Register("IsGripEnabled", typeof(bool), typeof(Resizer), new FrameworkPropertyMetadata(true));
 
        public static readonly DependencyProperty IsGripVisibleProperty =
            DependencyProperty.Register("IsGripVisible", typeof(bool), typeof(Resizer), new FrameworkPropertyMetadata(true, IsGripVisible_Changed));

        public static readonly DependencyProperty IsAutoSizeEnabledProperty =
            DependencyProperty.Register("IsAutoSizeEnabled", typeof(bool), typeof(Resizer), new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty ResizeDirectionProperty =
            DependencyProperty.Register("ResizeDirection", typeof(ResizeDirection), typeof(Resizer), new FrameworkPropertyMetadata(ResizeDirection.SouthEast));

        
        public bool IsGripEnabled
        {
            get { return (bool)GetValue(IsGripEnabledProperty); }
            set { SetValue(IsGripEnabledProperty, value); }
        }

        public bool IsGripVisible
        {
            get { return (bool)GetValue(IsGripVisibleProperty); }
            set { SetValue(IsGripVisibleProperty, value); }
        }

        public bool IsAutoSizeEnabled
        {
            get { return (bool)GetValue(IsAutoSizeEnabledProperty); }
            set { SetValue(IsAutoSizeEnabledProperty, value); }
        }

        public ResizeDirection ResizeDirection
        {
            get { return (ResizeDirection)GetValue(ResizeDirectionProperty); }
            set { SetValue(ResizeDirectionProperty, value); }
        }

        #endregion
        #region Private members

        private ResizeGrip _grip;
        private bool _isResizing;

        /// <summary>
        /// The screen-space pointer position and actual size are captured at mouse down. Every move
        /// computes the new size from these values, not from the previous move.
        /// </summary>
        private Point _resizeOrigin;
        private double _originalWidth;
        private double _originalHeight;
        private const string _gripName = "PART_Grip";

        #endregion
        #region Constructors

        /// <summary>
        /// The default style key lets a theme style supply the template. Stretch content alignment
        /// makes the content fill the size the user drags to.
        /// </summary>
        static Resizer()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                    typeof(Resizer),
                    new FrameworkPropertyMetadata(typeof(Resizer)));

            Control.HorizontalContentAlignmentProperty.OverrideMetadata(
                                typeof(Resizer),
                                new FrameworkPropertyMetadata(HorizontalAlignment.Stretch));

            Control.VerticalContentAlignmentProperty.OverrideMetadata(
                                typeof(Resizer),
                                new FrameworkPropertyMetadata(VerticalAlignment.Stretch));
        }

        #endregion

        #region Methods

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Handlers are removed from the grip of an earlier template, so that grip no longer
            // drives resizing after a template change.
            if (_grip != null)
            {
                _grip.MouseDown -= _grip_MouseDown;
                _grip.MouseUp -= _grip_MouseUp;
                _grip.MouseMove -= _grip_MouseMove;
                _grip.MouseDoubleClick -= _grip_MouseDoubleClick;
            }

            _grip = Template.FindName(_gripName, this) as ResizeGrip;

            if (_grip != null)
            {
                _grip.MouseDown += _grip_MouseDown;
                _grip.MouseUp += _grip_MouseUp;
                _grip.MouseMove += _grip_MouseMove;
                _grip.MouseDoubleClick += _grip_MouseDoubleClick;
                // A flag set before the template applied reaches the new grip now.
                IsGripVisible_Changed(this, new DependencyPropertyChangedEventArgs());
            }
        }

        private void _grip_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DoAutoSize();
        }

        private void DoAutoSize()
        {
            if (IsAutoSizeEnabled)
            {
                // NaN means Auto for Width and Height, so layout sizes the control to its content
                // again.
                Width = double.NaN;
                Height = double.NaN;
            }
        }

        private void _grip_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isResizing)
            {
                OnUpdateSize();
            }
        }

        private void _grip_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OnEndResize();
        }

        private void _grip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OnStartResize();
        }

        private static void IsGripVisible_Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Resizer me = (Resizer)sender;

            // Hidden, unlike Collapsed, keeps the grip's space in layout.
            if (me._grip != null) me._grip.Visibility = me.IsGripVisible ? Visibility.Visible : Visibility.Hidden;
        }

        private void OnStartResize()
        {
            _isResizing = true;
            _grip.CaptureMouse();
            // Screen coordinates are used because the grip moves with the edge being dragged; a
            // position relative to the grip would shift as the control resizes.
            _resizeOrigin = _grip.PointToScreen(Mouse.GetPosition(_grip));

            // Actual size is used because Width and Height may be NaN before the first drag.
            _originalWidth = ActualWidth;
            _originalHeight = ActualHeight;
        }

        private void OnUpdateSize()
        {
            if (_grip != null && _grip.IsMouseCaptured)
            {
                Point currentPoint = _grip.PointToScreen(Mouse.GetPosition(_grip));

                double addWidth = 0;
                double addHeight = 0;

                // Example: original size 200x150, origin (100,100), pointer at (130,90). SouthEast
                // adds 30 and -10, giving 230x140; NorthWest adds -30 and 10, giving 170x160. Only
                // the size changes here; the control's position is not moved.
                switch (ResizeDirection)
                {
                    case ResizeDirection.NorthEast:
                        addWidth = currentPoint.X - _resizeOrigin.X;
                        addHeight = _resizeOrigin.Y - currentPoint.Y;
                        break;
                    case ResizeDirection.NorthWest:
                        addWidth = _resizeOrigin.X - currentPoint.X;
                        addHeight = _resizeOrigin.Y - currentPoint.Y;
                        break;
                    case ResizeDirection.SouthEast:
                        addWidth = currentPoint.X - _resizeOrigin.X;
                        addHeight = currentPoint.Y - _resizeOrigin.Y;
                        break;
                    case ResizeDirection.SouthWest:
                        addWidth = _resizeOrigin.X - currentPoint.X;
                        addHeight = currentPoint.Y - _resizeOrigin.Y;
                        break;
                }

                // Sizes are floored at zero, so dragging past the opposite edge cannot produce a
                // negative Width or Height.
                Width = Math.Max(0, _originalWidth + addWidth);
                Height = Math.Max(0, _originalHeight + addHeight);
            }
        }

        private void OnEndResize()
        {
            _isResizing = false;
            _grip.ReleaseMouseCapture();
        }
        #endregion
    }
}
