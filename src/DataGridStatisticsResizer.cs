/*
 * A zero-size element whose measure pass asks the statistics presenter to invalidate the measure
 * and arrange of the grid's cells panel, so StatisticsPresenter must be set before layout.
 */
using System.Windows;

namespace Galbemex.UI.WPF
{
  
    public class DataGridStatisticsResizer : UIElement
    {
        public DataGridStatisticsPresenter StatisticsPresenter { get; set; }

        protected override Size MeasureCore(Size availableSize)
        {
            StatisticsPresenter.InvalidateDataGridCellsPanelMeasureAndArrange();
            return new Size();
        }
    }
}
