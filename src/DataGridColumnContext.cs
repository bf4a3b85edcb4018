using System.Windows;
using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Columns are not in the visual tree and get no DataContext. Creating one of these registers,
    /// once, a handler that hands the DataContext of every loaded grid with AttachDataContext set
    /// on to its columns (DataGridColumnExtensions.DataContext), and again when it changes.
    /// </summary>
    internal class DataGridColumnContext
    {
        static DataGridColumnContext()
        {
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnDataGridLoaded));
        }

        private static void OnDataGridLoaded(object sender, RoutedEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            if (DataGridExtensions.GetAttachDataContext(dataGrid))
            {
                dataGrid.DataContextChanged -= OnDataGridDataContextChanged;
                dataGrid.DataContextChanged += OnDataGridDataContextChanged;
                OnDataGridDataContextChanged(dataGrid, new DependencyPropertyChangedEventArgs());
            }
        }

        private static void OnDataGridDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            foreach (var column in dataGrid.Columns)
            {
                column.SetDataContext(dataGrid.DataContext);
            }
        }
    }
}
