/*
 * Lets the user widen the owning DataGrid's row header by dragging or double-clicking a Thumb
 * named PART_RowHeaderResizer in the control's template. The header's width when first captured
 * acts as a floor: dragging never sets a width at or below it, and a double click sizes the header
 * to fit the item count but not below that floor. Handlers are removed from any earlier gripper
 * before the new template's gripper is hooked up, so reapplying the template does not subscribe
 * twice.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class RowHeaderWidthResizer : Control
    {
        private Thumb _rowHeaderGripper;
        private DataGrid _ownerGrid;
        private double _rowHeaderWidth;
        private double _originalHeaderWidth;
        private const string RowHeaderGripperTemplateName = "PART_RowHeaderResizer";

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            HookupGripperEvents();
        }

        private void HookupGripperEvents()
        {
            UnhookGripperEvents();

            _rowHeaderGripper = GetTemplateChild(RowHeaderGripperTemplateName) as Thumb;
            if (_rowHeaderGripper != null)
            {
                _rowHeaderGripper.DragStarted += OnRowHeaderGripperDragStarted;
                _rowHeaderGripper.DragDelta += OnRowHeaderResize;
                _rowHeaderGripper.DragCompleted += OnRowHeaderGripperDragCompleted;
                _rowHeaderGripper.MouseDoubleClick += OnRowHeaderGripperDoubleClicked;
            }
        }

        private void OnRowHeaderGripperDoubleClicked(object sender, MouseButtonEventArgs e)
        {
            
            // Measures the item count as text in the grid's font family, size and flow direction,
            // and adds 8 units of padding. For example, with 1500 items the text "1500" is
            // measured. If that width plus 8 exceeds the floor, it becomes the header width.
            // Otherwise a header that was widened earlier is set back to the floor.
            var rowCount = new FormattedText(
                OwnerGrid.Items.Count.ToString(CultureInfo.InvariantCulture), 
                CultureInfo.CurrentUICulture, 
                OwnerGrid.FlowDirection,
                new Typeface(OwnerGrid.FontFamily.ToString()),
                OwnerGrid.FontSize,
                Brushes.Black);

            double newWidth = rowCount.Width + 8;

            EnsureOriginalHeaderWidth();

            if (newWidth > _originalHeaderWidth)
            {
                OwnerGrid.RowHeaderWidth = newWidth;
            }
            else if(OwnerGrid.RowHeaderActualWidth > _originalHeaderWidth)
            {
                OwnerGrid.RowHeaderWidth = _originalHeaderWidth;
            }
        }

        protected DataGrid OwnerGrid
        {
            get
            {
                // Found on the first read and cached for every later read.
                return _ownerGrid ?? (_ownerGrid = TreeHelper.FindVisualParent<DataGrid>(this, true));
            }
        }

        void OnRowHeaderGripperDragCompleted(object sender, DragCompletedEventArgs e)
        {
        }

        void OnRowHeaderResize(object sender, DragDeltaEventArgs e)
        {
            var delta = e.HorizontalChange;
            // The running width starts at the header's width when the drag began, and each delta
            // is added to it. A step that would reach the floor or go below it changes neither the
            // header nor the running width.
            var newWidth = _rowHeaderWidth + delta;

            if (newWidth > _originalHeaderWidth)
            {
                OwnerGrid.RowHeaderWidth = newWidth;
                // The gripper moves with the header, so the next delta counts from here.
                _rowHeaderWidth = newWidth;
            }
        }

        private void OnRowHeaderGripperDragStarted(object sender, DragStartedEventArgs e)
        {
            EnsureOriginalHeaderWidth();
            _rowHeaderWidth = OwnerGrid.RowHeaderActualWidth;
        }

        private void EnsureOriginalHeaderWidth()
        {
            // Zero means no width has been captured yet. The first drag start or double click
            // records the header's actual width, and a nonzero value is never replaced.
            if (Math.Abs(_originalHeaderWidth - 0.0) < Double.Epsilon)
            {
                _originalHeaderWidth = OwnerGrid.RowHeaderActualWidth;
            }
        }

        private void UnhookGripperEvents()
        {
            if (_rowHeaderGripper != null)
            {
                _rowHeaderGripper.DragStarted -= OnRowHeaderGripperDragStarted;
                _rowHeaderGripper.DragDelta -= OnRowHeaderResize;
                _rowHeaderGripper.DragCompleted -= OnRowHeaderGripperDragCompleted;
                _rowHeaderGripper.MouseDoubleClick -= OnRowHeaderGripperDoubleClicked;
                _rowHeaderGripper = null;
            }
        }
    }
}
