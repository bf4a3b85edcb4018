/*
 * Base class for filter criteria. Subclasses implement clearing, applying, IsActive, Load and
 * Save, while the base keeps the grid filter, property name and column passed to
 * SetDataGridFilter. On opted-in bound columns it also keeps the binding's converter settings. Its
 * ApplyFilterCommand runs ApplyFilter and then raises FilterApplied, which FilterCell uses to
 * close its drop-down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Base class for criterion used in filtering.
    /// </summary>
    public abstract class FilterCriterion : NotificationObject, IFilterCriterion
    {
        public FilterCriterion()
        {
            // Each instance creates the command once. Its enabled state comes from
            // OnCanApplyFilter, which is always true unless a subclass overrides it.
            _applyFilterCommand = new ActionCommand(OnApplyFilter, OnCanApplyFilter);
        }

        public abstract void Clear();
        public abstract void ApplyFilter();
        public abstract bool IsActive();

        protected virtual bool OnCanApplyFilter()
        {
            return true;
        }

        /// <summary>
        /// The filter is applied before the event is raised, so handlers see the applied state. An
        /// override that skips base also skips FilterApplied.
        /// </summary>
        protected virtual void OnApplyFilter()
        {
            ApplyFilter();
            OnFilterApplied();
        }

        /// <summary>
        /// Gets a command that can be used to invoke ApplyFilter on the criterion.
        /// </summary>
        public ActionCommand ApplyFilterCommand
        {
            get
            {
                return _applyFilterCommand;
            }
        }

        public virtual void SetDataGridFilter(IDataGridFilter value, string propertyName, DataGridColumn column)
        {
            _dataGridFilter = value;

            // The property name is kept once set. For example, if PropertyName was set to "Total",
            // a later call passing "Amount" keeps "Total".
            if (String.IsNullOrEmpty(_propertyName))
                _propertyName = propertyName;

            SetColumn(column);
        }

        private void SetColumn(DataGridColumn column)
        {
            _column = column;
            var bindingColumn = column as DataGridBoundColumn;

            // Converter settings are copied only for bound columns that opted in and whose binding
            // is a Binding; otherwise they stay at their current values.
            if (bindingColumn != null && FilterCell.GetIsFilterExpressionConverted(column))
            {
                var binding = bindingColumn.Binding as Binding;

                if (binding != null)
                {
                    _converter = binding.Converter;
                    _converterParameter = binding.ConverterParameter;
                    _converterCulture = binding.ConverterCulture;
                }
            }
        }

        /// <summary>
        /// Gets or sets the targeted property for the criterion.
        /// </summary>
        public string PropertyName
        {
            get
            {
                return _propertyName;
            }
            set
            {
                _propertyName = value;
            }
        }

        /// <summary>
        /// Loads the criterion with information.
        /// </summary>
        public abstract void Load(string filterInfo);

        /// <summary>
        /// Saves the criterion.
        /// </summary>
        /// <returns></returns>
        public abstract string Save();

        /// <summary>
        /// Occurs after the filter criterion has been applied.
        /// </summary>
        public event EventHandler FilterApplied;

        public IDataGridFilter DataGridFilter
        {
            get { return _dataGridFilter; }
        }

        public DataGridColumn Column
        {
            get { return _column; }
        }

        public IValueConverter Converter
        {
            get { return _converter; }
            protected set { _converter = value; }
        }

        public object ConverterParameter
        {
            get { return _converterParameter; }
        }

        public CultureInfo ConverterCulture
        {
            get { return _converterCulture; }
        }

        /// <summary>
        /// Raised with this as sender and empty arguments, and it does nothing when there are no
        /// subscribers.
        /// </summary>
        protected void OnFilterApplied()
        {
            if (FilterApplied != null)
            {
                FilterApplied(this, EventArgs.Empty);
            }
        }

        private IDataGridFilter _dataGridFilter;
        private string _propertyName;
        private DataGridColumn _column;
        private ActionCommand _applyFilterCommand;
        private IValueConverter _converter;
        private object _converterParameter;
        private CultureInfo _converterCulture;
    }
}
