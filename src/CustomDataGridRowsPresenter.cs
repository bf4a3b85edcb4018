using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Custom grid rows presenter that invokes the attached resizer action after the rows are arranged.
    /// </summary>
    public class CustomDataGridRowsPresenter : DataGridRowsPresenter
    {
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            Size result = base.ArrangeOverride(arrangeSize);

            Action resizerElementAction = DataGridStatisticsPresenter.GetResizerElement(this);
            if (resizerElementAction != null)
            {
                resizerElementAction();
            }

            return result;
        }
    }
}
