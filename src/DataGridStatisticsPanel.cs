/*
 * Lays out statistics cells in a single row so each one lines up under its DataGrid column.
 * Measuring sizes every child and takes the tallest as the row height, while the width is the sum
 * of the visible columns' widths. Arranging then places the children left to right in child order,
 * each as wide as its column. Children are expected to be DataGridStatistics.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class DataGridStatisticsPanel : Panel
    {
        private DataGrid _dataGridOwner;

        protected override Size MeasureOverride(Size availableSize)
        {
            var maxHeight = 0.0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(availableSize);
                maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
            }

            var width = 0.0;
            // Width comes from the grid's columns rather than the children, so the row matches the
            // grid's visible width; for example, visible columns of 100 and 50 give 150.
            foreach (var column in DataGridOwner.Columns)
            {
                if (column.Visibility == Visibility.Visible)
                {
                    width += column.ActualWidth;
                }
            }

            return new Size(width, maxHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var rect = new Rect(0, 0, 0, finalSize.Height);
            foreach (UIElement child in InternalChildren)
            {
                var stats = child as DataGridStatistics;

                if (stats.Column.Visibility != Visibility.Visible)
                {
                    // A hidden column's statistics take no room, so they don't stay at their old place.
                    child.Arrange(new Rect());
                    continue;
                }

                rect.Width = stats.Column.ActualWidth;
                child.Arrange(rect);

                // Only visible columns advance the offset, so a hidden column leaves no gap.
                rect.X += rect.Width;
            }

            return finalSize;
        }

        private DataGrid DataGridOwner =>
            _dataGridOwner ?? (_dataGridOwner = TreeHelper.FindVisualParent<DataGrid>(this, true));
    }
}
