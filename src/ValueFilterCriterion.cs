/*
 * Filters a grid column by equality against a chosen value from a list of distinct values. The
 * value is either one selected FilterValue or, in multiple-selection mode, the raw
 * SelectedValuesText. Setting either selection reapplies the filter through the IDataGridFilter
 * given to SetDataGridFilter. Without that filter and a property name, ApplyFilter only calls
 * OnFilterApplied. Save and Load round-trip the selection by its DisplayValue.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    public class ValueFilterCriterion : FilterCriterion, IFilterValues
    {
        private FilterValue _defaultValue;
        private FilterValue _selectedValue;
        private bool _mustUpdateValues;
        private Type _propertyType;
        private bool _isMultipleSelection;
        private string _selectedValuesText;
        private ObservableCollection<FilterValue> _filterValues = new ObservableCollection<FilterValue>();

        /// <summary>
        /// The caller's collection replaces the field's initial one, so UpdateDistinctValues later
        /// refills that same caller-owned collection in place. Setting SelectedValue and
        /// SelectedValuesText here runs ApplyFilter twice.
        /// </summary>
        public ValueFilterCriterion(ObservableCollection<FilterValue> filterValues, FilterValue defaultValue)
        {
            _filterValues = filterValues;
            _defaultValue = defaultValue;
            SelectedValue = defaultValue;
            SelectedValuesText = (defaultValue?.Value);
        }

        public bool IsMultipleSelection
        {
            get => _isMultipleSelection;
            set
            {
                _isMultipleSelection = value;
                RaisePropertyChanged("IsMultipleSelection");
            }
        }

        public FilterValue SelectedValue
        {
            get => _selectedValue;
            set
            {
                _selectedValue = value;
                ApplyFilter();
                RaisePropertyChanged("SelectedValue");
            }
        }

        public string SelectedValuesText
        {
            get => _selectedValuesText;
            set
            {
                _selectedValuesText = value;
                RaisePropertyChanged("SelectedValuesText");
                ApplyFilter();
            }
        }

        public ObservableCollection<FilterValue> FilterValues => _filterValues;

        public override void Clear()
        {
        }

        public override void ApplyFilter()
        {
            if (DataGridFilter != null && !String.IsNullOrEmpty(PropertyName))
            {
                var filterValue = String.Empty;
                var isText = GetIsText();
                if (IsMultipleSelection)
                {
                    // In multiple mode the text is passed on unchanged, except that "*" becomes
                    // the same empty value that single mode sends when nothing is selected.
                    filterValue = SelectedValuesText;
                    if (filterValue == "*")
                    {
                        filterValue = "";
                    }
                }
                else
                {
                    if (SelectedValue != null)
                    {
                        // The value is quoted when the property type is string or the value
                        // contains a comma. For example, on a numeric column 1,5 becomes "1,5"
                        // while 15 stays 15.
                        filterValue = GetFilterValue(SelectedValue.Value, isText);
                    }
                }

                DataGridFilter.SetFilter(PropertyName, filterValue, Scripting.StringValuesFilterType.Equals);
            }

            OnFilterApplied();
        }

        public override bool IsActive()
        {
            return false;
        }

        public override void SetDataGridFilter(
            IDataGridFilter value,
            string propertyName,
            DataGridColumn column)
        {
            base.SetDataGridFilter(value, propertyName, column);
            ApplyFilter();
        }

        public override void Load(string filterInfo)
        {
            // Matches on DisplayValue, the same text Save returns. With no match, SelectedValue
            // becomes null, which in single mode applies an empty filter value.
            var selectedValue = FilterValues.FirstOrDefault(fv => fv.DisplayValue == filterInfo);
            SelectedValue = selectedValue;
        }

        public override string Save()
        {
            if (SelectedValue == null)
                return String.Empty;

            return SelectedValue.DisplayValue;
        }

        public void RefreshValues()
        {
            _mustUpdateValues = true;
        }

        public bool AreDistinctValuesComputed { get; set; }

        /// <summary>
        /// The existing collection is cleared and refilled rather than replaced, so anything bound
        /// to FilterValues or DistinctValuesSource keeps the same instance. If values is that same
        /// collection, clearing it first leaves it empty.
        /// </summary>
        public void UpdateDistinctValues(ObservableCollection<FilterValue> values)
        {
            _filterValues.Clear();
            foreach (var item in values)
            {
                _filterValues.Add(item);
            }
        }

        public ObservableCollection<FilterValue> DistinctValuesSource => FilterValues;

        private string GetFilterValue(string value, bool isText)
        {
            if (isText || (value != null && value.Contains(",")))
                return "\"" + value + "\"";

            return value;
        }

        private bool GetIsText()
        {
            // The property type is looked up from the filter's item type on the first call and
            // cached, so later changes to the filter or property name keep the first result.
            if (_propertyType == null)
            {
                var type = DataGridFilter.GetItemType();
                _propertyType = DataGridIntegratedFilter.GetPropertyType(type, PropertyName);
            }

            return _propertyType == typeof (string);
        }
    }
}
