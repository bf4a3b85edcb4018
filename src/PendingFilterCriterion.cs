/*
 * A placeholder criterion that never filters and always reports itself inactive. It only keeps the
 * string given to Load and returns it from Save, so saved state passes through it unchanged.
 */
using System;
using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// A non-functional implementation of IFilterCriterion.
    /// </summary>
    public class PendingFilterCriterion : IFilterCriterion
    {
        public void Clear()
        {
        }

        public void ApplyFilter()
        {
        }

        public bool IsActive()
        {
            return false;
        }

        public string PropertyName
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        public void SetDataGridFilter(IDataGridFilter value, string propertyName, DataGridColumn column)
        {
        }

        public event EventHandler FilterApplied;

        public void Load(string filterInfo)
        {
            // The string is stored as given, null included.
            _filterInfo = filterInfo;
        }

        public string Save()
        {
            return _filterInfo;
        }
        
        private string _filterInfo;
    }
}
