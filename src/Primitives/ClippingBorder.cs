/*
 * Clips the Border's single child to a rounded rectangle that matches the border's inner top-left
 * corner, so the content stays inside the rounded edge. Each render rebuilds one shared
 * RectangleGeometry from the child's RenderSize and sets it as the child's Clip. Swapping the
 * child gives the previous child back its own local Clip value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galbemex.UI.WPF.Primitives
{
    public class ClippingBorder : Border
    {
        private readonly RectangleGeometry _clipRect = new RectangleGeometry();
        private Object _oldClip;

        protected override void OnRender(DrawingContext dc)
        {
            // The clip is refreshed before base rendering so that it follows the child's latest
            // RenderSize.
            OnApplyChildClip();
            base.OnRender(dc);
        }

        public override UIElement Child
        {
            get { return base.Child; }
            set
            {
                if (Child != value)
                {
                    if (Child != null)
                    {
                        // Restore child's old Clip
                        Child.SetValue(Border.ClipProperty, _oldClip);
                    }
                    if (value != null)
                    {
                        // Store old Clip too
                        _oldClip = value.ReadLocalValue(Border.ClipProperty);
                    }
                    else
                    {
                        _oldClip = null;
                    }
                    base.Child = value;
                }
            }
        }

        protected virtual void OnApplyChildClip()
        {
            UIElement child = Child;

            if (child != null)
            {
                // The inner radius is the top-left radius minus half the left thickness, floored
                // at zero. Radius 8 with thickness 4 gives 6; radius 1 with thickness 4 gives 0.
                _clipRect.RadiusY = _clipRect.RadiusX = Math.Max(0.0, CornerRadius.TopLeft - (BorderThickness.Left*0.5));

                _clipRect.Rect = new Rect(child.RenderSize);
                child.Clip = _clipRect;
            }
        }
    }
}
