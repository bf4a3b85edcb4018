/*
 * Pairs a column name with that column's filter text.
 */
namespace Galbemex.UI.WPF
{
    public class ColumnFilter
    {
        public string ColumnName;
        public string Filter;
    }
}
