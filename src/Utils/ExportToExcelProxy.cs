using System;
using System.Windows;
using System.Windows.Controls;

namespace Galbemex.UI.WPF.Utils
{
    public class ExportToExcelProxy
    {
        static Action<DataGrid, bool> _executeExportToExcel;

        ///<summary>
        ///Initialize the export to excel source.
        ///<param name="executeExport">Command to execute.</param>
        /// </summary> 
        public static void Initialize(Action<DataGrid, bool> executeExport)
        {
            _executeExportToExcel = executeExport;
        }

        ///<summary>
        ///Check is Initialize method called with command to execute.
        /// </summary> 
        public static bool CanExecute()
        {
            return _executeExportToExcel != null;
        }

        ///<summary>
        ///Execute method to execute the export.
        ///<param name="dataGrid">Datagrid object to bind the data.</param>
        ///<param name="copyToClipboard">Boolean value to bind to Data or clipboard</param>
        /// </summary> 
        public static void Execute(DataGrid dataGrid, bool copyToClipboard = false)
        {
            if (CanExecute())
            {
                _executeExportToExcel(dataGrid, copyToClipboard);
            }
        }
    }
}
