/*
 * A plain list of DataGrid columns with no members of its own.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    public class ColumnsCollection : List<DataGridColumn>
    {
    }
}
