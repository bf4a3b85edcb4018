/*
 * Keeps every placeholder in one DataGrid at a common width, stored in the grid's RowAdornerWidth
 * attached value. The owner grid is found when the placeholder loads. Each size change then either
 * raises the stored width to this placeholder's width or sets this placeholder's Width to the
 * stored one.
 */
using System.Windows;
using System.Windows.Controls;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF.Primitives
{
    public class RowAdornerPlaceholder : ContentControl
    {
        public RowAdornerPlaceholder()
        {
           Loaded += DataGridRowCommandsPlaceholderLoaded;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            TryUpdateWidth();
        }

        DataGrid _ownerGrid;
        private void DataGridRowCommandsPlaceholderLoaded(object sender, RoutedEventArgs e)
        {
            _ownerGrid = this.FindVisualParent<DataGrid>(true);
            TryUpdateWidth();
        } 

        private void TryUpdateWidth()
        {
            if(_ownerGrid!=null)
            {
                var width = DataGridExtensions.GetRowAdornerWidth(_ownerGrid);
                // With a stored width of 80: an actual width of 95 raises the grid value to 95,
                // while an actual width of 60 sets Width to 80.
                if(ActualWidth-width > double.Epsilon)
                {
                    DataGridExtensions.SetRowAdornerWidth(_ownerGrid, ActualWidth);
                }
                else
                {
                    Width = width;
                }
            }
        }
    }
}
