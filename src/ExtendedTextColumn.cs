using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// The text column that ComboGrid builds from each bound column of DataGridColumns.
    /// </summary>
    public class ExtendedTextColumn : DataGridTextColumn
    {
    }
}
