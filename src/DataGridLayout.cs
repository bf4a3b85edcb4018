/*
 * Stores a layout setting as three lists: per-column layouts, grouped property names and sort
 * descriptions. Each getter creates an empty list whenever its field is null, so callers can add
 * items without checking for null, even after null was assigned.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Galbemex.UI.WPF
{
    public class DataGridLayout : DataGridSetting
    {
        private List<ColumnLayout> _columnLayouts;
        private List<string> _groupPropertyNames;
        /// <summary>
        /// SortDescription is a struct, so changing an item read from this list changes only a
        /// copy. To change an entry, write a new value back into the list.
        /// </summary>
        private List<SortDescription> _sortDescriptions;

        public List<ColumnLayout> ColumnLayouts
        {
            get
            {
                if (_columnLayouts == null)
                {
                    _columnLayouts = new List<ColumnLayout>();
                }
                return _columnLayouts;
            }
            set { _columnLayouts = value; }
        }

        public List<string> GroupPropertyNames
        {
            get
            {
                if (_groupPropertyNames == null)
                {
                    _groupPropertyNames = new List<string>();
                }
                
                return _groupPropertyNames;
            }
            set { _groupPropertyNames = value; }
        }

        public List<SortDescription> SortDescriptions
        {
            get
            {
                if (_sortDescriptions == null)
                {
                    _sortDescriptions = new List<SortDescription>();
                }
                return _sortDescriptions;
            }
            set { _sortDescriptions = value; }
        }
    }
}
