/*
 * Keeps a checklist of distinct column values whose selection the user toggles, and turns the
 * selected ones into a comma-separated list that it hands to the grid filter with Equals matching.
 * Selection state lives in three places that are kept in step: each FilterValue's IsSelected, the
 * running SelectedValuesCount and the AllValuesSelected flag. ApplyFilter copies IsSelected into
 * IsApplied, so Deactivate can roll back toggles that were never applied. SetDataGridFilter has to
 * run first: it wires the grid filter and column, takes the column's attached DistinctValues, and
 * calls Clear, which selects everything and applies. Load reads the text that ApplyFilter stored
 * in SelectedValuesText back into selections, and UpdateDistinctValues swaps in a new list while
 * keeping earlier choices.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Represents an autocomplete filter.
    /// </summary>
    public class AutoFilterCriterion : FilterCriterion, IDeactivate, IActivate, IFilterValues
    {
        /// <summary>
        /// Backing flag for AllValuesSelected. The property setter also changes every item, while
        /// MarkAllValuesSelected only updates this flag and raises the notification.
        /// </summary>
        private bool _allValuesSelected;
        private string _selectedValuesText;
        private bool _areDistinctValuesComputed;
        private int _selectedValuesCount;
        private bool _mustUpdateValues;
        /// <summary>
        /// Cached by GetIsText on first use. While it is null the type is looked up again, so a
        /// property whose type cannot be resolved is looked up on every call.
        /// </summary>
        private Type _propertyType;

        /// <summary>
        /// Gets the attached DistinctValues for a DataGridColumn.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static ObservableCollection<FilterValue> GetDistinctValues(DependencyObject obj)
        {
            // The list is stored as an attached value on the column, where SetDataGridFilter and
            // Activate read it.
            return (ObservableCollection<FilterValue>)obj.GetValue(DistinctValuesProperty);
        }

        /// <summary>
        /// Sets the attached DistinctValues for a DataGridColumn.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetDistinctValues(DependencyObject obj, ObservableCollection<FilterValue> value)
        {
            obj.SetValue(DistinctValuesProperty, value);
        }

        /// <summary>
        /// Identifies the DistinctValues dependency property.
        /// </summary>
        public static readonly DependencyProperty DistinctValuesProperty =
            DependencyProperty.RegisterAttached("DistinctValues", typeof(ObservableCollection<FilterValue>), typeof(AutoFilterCriterion), new FrameworkPropertyMetadata(OnDistinctValuesChanged));

        private static void OnDistinctValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// The list the UI shows. The DistinctValuesSource setter replaces it as a whole. It starts
        /// empty so that ApplyFilter, Deactivate and SelectAll can loop over it before any values
        /// arrive.
        /// </summary>
        private ObservableCollection<FilterValue> _distinctValues = new ObservableCollection<FilterValue>();

        /// <summary>
        /// Initializes a new instance of the AutoFilterCriterion class.
        /// </summary>
        public AutoFilterCriterion()
        {
            // Each item in the list binds this command with itself as the parameter, so a click
            // toggles that one value.
            ChooseValueCommand = new ActionCommand(ChooseValue);
            // Makes GetAllText return the localized "All" text. CombinedFilterCriterion turns this
            // off, and then the all-selected summary is an empty string.
            DisplayAllText = true;
        }

        /// <summary>
        /// Command for selecting/deselecting item.
        /// </summary>
        public ActionCommand ChooseValueCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the count of selected values.
        /// </summary>
        public int SelectedValuesCount
        {
            get
            {
                return _selectedValuesCount;
            }
            set
            {
                _selectedValuesCount = value;
                RaisePropertyChanged("SelectedValuesCount");
                // OnCanApplyFilter depends on this count, so the apply command has to re-query
                // CanExecute whenever the count changes.
                ApplyFilterCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Toggles one value and updates the count by one instead of recounting. For example, with
        /// 3 values all selected (count 3), unticking one gives count 2 and AllValuesSelected
        /// false; ticking it again gives count 3, and CheckIfAllAreSelected sets the flag back to
        /// true.
        /// </summary>
        private void ChooseValue(object parameter)
        {
            FilterValue value = parameter as FilterValue;
            if (value != null)
            {
                bool isSelected = !value.IsSelected;
                value.IsSelected = isSelected;
                if (!isSelected)
                {
                    SelectedValuesCount--;
                    // Uses MarkAllValuesSelected rather than the AllValuesSelected setter, because
                    // the setter calls SelectAll(false) and would untick every item.
                    MarkAllValuesSelected(false);
                }
                else
                {
                    SelectedValuesCount++;
                    CheckIfAllAreSelected();
                }
            }
        }

        private void MarkAllValuesSelected(bool newState)
        {
            _allValuesSelected = newState;
            RaisePropertyChanged("AllValuesSelected");
        }

        private void CheckIfAllAreSelected()
        {
            if (_distinctValues != null)
            {
                // One unselected item leaves the flag unchanged. An empty list has no unselected
                // item, so it marks everything as selected.
                if (_distinctValues.Any(value => !value.IsSelected))
                {
                    return;
                }

                MarkAllValuesSelected(true);
            }
        }

        /// <summary>
        /// Gets or sets the flag that indicates whether all values are selected.
        /// </summary>
        public bool AllValuesSelected
        {
            get
            {
                return _allValuesSelected;
            }
            set
            {
                _allValuesSelected = value;
                // Assigning the property selects or deselects every item and sets the count to the
                // list size or to 0.
                SelectAll(value);
                RaisePropertyChanged("AllValuesSelected");
            }
        }

        /// <summary>
        /// Gets or sets the flag that determines whether the all values are displayed (Control specific, eg AutoCompleteTextBox doesn't need this)
        /// </summary>
        public bool DisplayAllText
        {
            get;
            set;
        }

        private void SelectAll(bool newState)
        {
            // The count is set to the full list size or to zero before the items change, and the
            // count setter re-queries the apply command.
            SelectedValuesCount = newState ? _distinctValues.Count : 0;

            if (_distinctValues != null)
            {
                foreach (var value in _distinctValues)
                {
                    value.IsSelected = newState;
                }
            }
        }

        /// <inheritdoc/>
        protected override bool OnCanApplyFilter()
        {
            // Applying is allowed only while at least one value is ticked.
            return _selectedValuesCount > 0;
        }

        /// <summary>
        /// Resets all values.
        /// </summary>
        public override void Clear()
        {
            // With everything selected, ApplyFilter produces an empty filter string, so the column
            // ends up unfiltered and shows the all-text.
            AllValuesSelected = true;
            ApplyFilter();
        }

        /// <inheritdoc/>
        public override void ApplyFilter()
        {
            // Both builders stay null until the first selected value, so the list has no leading
            // comma. A null builder later means nothing was collected.
            System.Text.StringBuilder stringValues = null;
            System.Text.StringBuilder internalValues = null;
            bool allSelected = true;
            bool isText = GetIsText();

            foreach (var value in _distinctValues)
            {
                // Records the state at apply time so that Deactivate can restore it if the popup
                // closes without applying.
                value.IsApplied = value.IsSelected;

                if (!value.IsSelected)
                {
                    allSelected = false;
                }

                // When the flag already says everything is selected, no list is built and the
                // filter string stays empty.
                if (!AllValuesSelected && value.IsSelected)
                {
                    // The filter uses the raw Value, while the summary text uses DisplayValue;
                    // both are quoted by the same rule.
                    string internalValue = GetFilterValue(value.Value, isText);
                    string strValue = GetFilterValue(value.DisplayValue, isText);

                    if (stringValues == null)
                    {
                        stringValues = new System.Text.StringBuilder(strValue);
                        internalValues = new System.Text.StringBuilder(internalValue);
                    }
                    else
                    {
                        stringValues.Append(",").Append(strValue);
                        internalValues.Append(",").Append(internalValue);
                    }
                }
            }

            var internalValuesString = string.Empty;
            // Either the flag or the loop finding every item ticked counts as all selected. For
            // example, with values A and B both ticked but the flag false, allSelected is true:
            // the summary becomes the all-text and the filter string stays empty.
            if (AllValuesSelected | allSelected)
            {
                SelectedValuesText = GetAllText();
            }
            else
            {
                // When nothing is ticked and not all are selected, the builders are null and
                // SelectedValuesText keeps its previous value.
                if (stringValues != null)
                {
                    SelectedValuesText = stringValues.ToString();

                    if (DataGridFilter != null)
                        internalValuesString = internalValues.ToString();
                }
            }

            if (DataGridFilter != null)
            {
                var additionalProperty = DataGridColumnExtensions.GetAdditionalFilterProperty(Column);
                if (!string.IsNullOrEmpty(additionalProperty))
                {
                    // With an additional filter property, the same value list is matched with
                    // Equals against both properties through one multiple-property filter.
                    DataGridFilter.SetMultipleFilter(internalValuesString, new[] { PropertyName, additionalProperty }, new[] { Scripting.StringValuesFilterType.Equals, Scripting.StringValuesFilterType.Equals });
                }
                else
                {
                    // When all values are selected this passes the empty string for the property.
                    DataGridFilter.SetFilter(PropertyName, internalValuesString, Scripting.StringValuesFilterType.Equals);
                }
            }

            OnFilterApplied();
        }

        /// <summary>
        /// Quotes a value when the column is text, when the value is null or empty, or when it
        /// contains a comma. For example, "Smith" in a string column becomes "\"Smith\"", "12,5" in
        /// a numeric column becomes "\"12,5\"", "42" stays 42, and null becomes "\"\"".
        /// </summary>
        private string GetFilterValue(string value, bool isText)
        {
            //return quotes if property is string, if the value is null or empty, or if it holds a separator (a decimal comma)
            if (isText || string.IsNullOrEmpty(value) || value.Contains(","))
            {
                return "\"" + value + "\"";
            }

            return value;
        }

        private bool GetIsText()
        {
            if (_propertyType == null)
            {
                // DataGridFilter has to be set already, because the item type comes from it.
                Type modelType = DataGridFilter.GetItemType();
                _propertyType = DataGridIntegratedFilter.GetPropertyType(modelType, PropertyName);
            }

            // Only an exact string property counts as text, so other types are quoted only when
            // empty or when they contain a comma.
            return _propertyType == typeof(string);
        }

        /// <inheritdoc/>
        public override bool IsActive()
        {
            // Compares the summary with the all-text. When DisplayAllText is false, the all-text
            // is empty, so an empty summary counts as inactive.
            return SelectedValuesText != GetAllText();
        }

        /// <inheritdoc/>
        public override void SetDataGridFilter(IDataGridFilter value, string propertyName, System.Windows.Controls.DataGridColumn column)
        {
            base.SetDataGridFilter(value, propertyName, column);
            var values = GetDistinctValues(column);

            if (values == null)
            {
                // A column with no attached values gets an empty list, so later loops still have a
                // collection to iterate.
                values = new ObservableCollection<FilterValue>();
            }

            DistinctValuesSource = values;
            // A newly wired criterion therefore starts with every value selected and the filter
            // applied once.
            Clear();
        }

        /// <inheritdoc/>
        public override void Load(string filterInfo)
        {
            // Saved text is ApplyFilter's list: split at the commas outside quotes.
            var values = Regex.Split(filterInfo, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(v => v.Trim()).ToList();
            // Uses the same quoting rule as ApplyFilter, so the saved tokens can be compared
            // directly.
            bool isText = GetIsText();
            int count = 0;

            // Regex.Split returns at least one element for a non-null string, so this branch runs
            // for any loaded text.
            if (values.Count > 0)
            {
                // Fills the list from the column if it is still empty, so there is something to
                // match against.
                Activate();

                // The setter first unticks every value; the loop below then ticks only the values
                // that match.
                AllValuesSelected = false;
            }

            foreach (var value in DistinctValuesSource)
            {
                // Matches the quoted display form that ApplyFilter wrote into SelectedValuesText.
                // For example, the saved text "\"a,b\",42" splits into "\"a,b\"" and "42", which
                // tick the values displayed as a,b and 42.
                value.IsSelected = values.Contains(GetFilterValue(value.DisplayValue, isText));
                if (value.IsSelected)
                {
                    count++;
                }
            }

            // The count is set from the loop before applying, so OnCanApplyFilter and the text
            // built by ApplyFilter agree.
            SelectedValuesCount = count;
            ApplyFilter();
        }

        /// <inheritdoc/>
        public override string Save()
        {
            // Returns the display-value list, or the all-text (empty when DisplayAllText is
            // false), which is the input Load expects.
            return SelectedValuesText;
        }

        /// <summary>
        /// Marks distincts values to be recomputed when collapsed because of a refresh.
        /// </summary>
        public void RefreshValues()
        {
            _mustUpdateValues = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the distinct values are computed.
        /// </summary>
        public bool AreDistinctValuesComputed
        {
            get
            {
                return _areDistinctValuesComputed;
            }
            set
            {
                _areDistinctValuesComputed = value;
            }
        }

        /// <summary>
        /// Computes the distinct values again and tries to keep the current selected values.
        /// </summary>
        /// <param name="values">The values collection.</param>
        public void UpdateDistinctValues(ObservableCollection<FilterValue> values)
        {
            // Carries over selections from the current list. Values that are new default to
            // selected, and only a matched value that was unticked clears allAreSelected. For
            // example, old A (ticked) and B (unticked) plus new A, B and C gives A ticked, B
            // unticked, C ticked: count 2, all false.
            var allAreSelected = true;
            var count = 0;

            foreach (var filterValue in values)
            {
                // A value counts as the same only if both DisplayValue and Value are equal. The
                // lookup scans the old list once for each new value.
                var distinctValue = _distinctValues.FirstOrDefault(v => v.DisplayValue == filterValue.DisplayValue && v.Value == filterValue.Value);
                if (distinctValue != null)
                {
                    filterValue.IsSelected = distinctValue.IsSelected;
                    // The carried-over state is also marked as applied, so a later Deactivate
                    // keeps it.
                    filterValue.IsApplied = filterValue.IsSelected;

                    if (!distinctValue.IsSelected)
                    {
                        allAreSelected = false;
                    }
                }
                else
                {
                    filterValue.IsSelected = true;
                    filterValue.IsApplied = true;
                }

                if (filterValue.IsSelected)
                {
                    count++;
                }
            }

            // Replaced only after the loop, because the lookup above reads the old list.
            DistinctValuesSource = values;
            SelectedValuesCount = count;
            // MarkAllValuesSelected keeps the carried-over selections, which the AllValuesSelected
            // setter would overwrite.
            MarkAllValuesSelected(allAreSelected);
        }

        /// <summary>
        /// Gets or sets the Distincts values.
        /// </summary>
        public ObservableCollection<FilterValue> DistinctValuesSource
        {
            get
            {
                return _distinctValues;
            }
            set
            {
                _distinctValues = value;
                RaisePropertyChanged("DistinctValuesSource");
            }
        }

        /// <summary>
        /// Gets or sets the selected values info.
        /// </summary>
        public string SelectedValuesText
        {
            get
            {
                return _selectedValuesText;
            }
            set
            {
                _selectedValuesText = value;
                RaisePropertyChanged("SelectedValuesText");
            }
        }

        /// <summary>
        /// Activates the criterion.
        /// </summary>
        public void Activate()
        {
            // Only an empty list is filled from the column. A list that already has values is kept
            // as it is.
            if (_distinctValues == null || _distinctValues.Count == 0)
            {
                var distinctValues = GetDistinctValues(Column);
                if (distinctValues != null)
                {
                    UpdateDistinctValues(distinctValues);
                }
            }
        }

        /// <summary>
        /// Deactivates the criterion.
        /// </summary>
        public void Deactivate()
        {
            int count = 0;
            foreach (var value in _distinctValues)
            {
                // Restores the state from the last ApplyFilter and discards toggles that were
                // never applied.
                value.IsSelected = value.IsApplied;
                if (value.IsSelected)
                {
                    count++;
                }
            }

            SelectedValuesCount = count;
            // Can only set the flag to true. When any value stays unticked, the flag keeps its
            // current value.
            CheckIfAllAreSelected();
        }

        private string GetAllText()
        {
            if (DisplayAllText)
            {
                return Localization.LocalizedText.Get(Localization.TextId.All);
            }

            return string.Empty;
        }
    }
}
