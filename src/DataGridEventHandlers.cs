using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Container for DataGrid event handlers that cannot be set globally with event setters in resource file.
    /// </summary>
    public class DataGridEventHandlers
    {

        public void UpdateSelectedItems(object sender, RoutedEventArgs e)
        {
            var dataGrid = sender as MultiSelector;
            var selectedItems = DataGridExtensions.GetSelectedItems(dataGrid);
            selectedItems.Clear();
            foreach (var item in dataGrid.SelectedItems)
            {
                selectedItems.Add(item);
            }
        }
    }
}
