/*
 * Stores a filter setting as a list of per-column filters. The getter replaces a null field with a
 * new empty list, so it never returns null.
 */
using System.Collections.Generic;

namespace Galbemex.UI.WPF
{
    public class DataGridFilter : DataGridSetting
    {
        private List<ColumnFilter> _columnFilters;

        public List<ColumnFilter> ColumnFilters
        {
            get
            {
                if (_columnFilters == null)
                {
                    _columnFilters = new List<ColumnFilter>();
                }
                return _columnFilters;
            }
            set { _columnFilters = value; }
        }
    }
}
