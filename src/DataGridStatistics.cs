/*
 * A content control that holds one column's statistics, and the statistics panel sizes and places
 * it by that column.
 */
using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    internal class DataGridStatistics: ContentControl
    {        
        public DataGridColumn Column { get; set; }
    }
}
