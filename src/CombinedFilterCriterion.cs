/*
 * Joins an expression filter with an inner AutoFilterCriterion value list for the same column. The
 * inner criterion's PropertyChanged events drive this one: each new SelectedValuesText is copied
 * into the expression text without applying it, and count changes re-query the apply-values
 * command. SetDataGridFilter, Activate, Deactivate and Clear each forward to both parts. Activate
 * also asks DataGridExtensions to recompute the distinct values on its first run and again after
 * RefreshValues.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// ExpressionFilterCriterion that can be expanded to an AutoFilterCriterion
    /// </summary>
    public class CombinedFilterCriterion : ExpressionFilterCriterion, IFilterValues
    {
        private AutoFilterCriterion _valuesCriterion;
        private ActionCommand _applyValuesFilterCommand;
        private bool _mustUpdateValues;

        /// <summary>
        /// ctor
        /// </summary>
        public CombinedFilterCriterion()
        {
            _valuesCriterion = new AutoFilterCriterion();
            _valuesCriterion.PropertyChanged += ValuesCriterionOnPropertyChanged;
            // With no all-text, selecting every value leaves the copied expression text empty.
            _valuesCriterion.DisplayAllText = false;

            // The values part can be applied only while at least one value is ticked.
            _applyValuesFilterCommand = new ActionCommand(ApplyValuesFilter, CanApplyValuesFilter);
            // Starts true, so the first Activate computes the distinct values.
            _mustUpdateValues = true;
        }
        
        private bool CanApplyValuesFilter()
        {
            return _valuesCriterion.SelectedValuesCount > 0;
        }

        private void ApplyValuesFilter()
        {
            // The inner criterion sets the grid filter itself, and this criterion then reports
            // that a filter was applied.
            _valuesCriterion.ApplyFilter();
            OnFilterApplied();
        }

        private void ValuesCriterionOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedValuesText")
            {
                // Uses SetFilterExpression rather than the FilterExpression setter, so the value
                // list is shown as text without being applied again as a Contains expression.
                SetFilterExpression(_valuesCriterion.SelectedValuesText);
            }

            if (e.PropertyName == "SelectedValuesCount")
            {
                // Forwards the count change so that the apply-values command re-checks
                // CanApplyValuesFilter.
                _applyValuesFilterCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets the autofilter part.
        /// </summary>
        public AutoFilterCriterion ValuesCriterion
        {
            get { return _valuesCriterion; }
        }

        /// <summary>
        /// Apply values filter command.
        /// </summary>
        public ActionCommand ApplyValuesFilterCommand
        {
            get { return _applyValuesFilterCommand; }
        }

        /// <inheritdoc/>
        public override void SetDataGridFilter(IDataGridFilter value, string propertyName, System.Windows.Controls.DataGridColumn column)
        {
            base.SetDataGridFilter(value, propertyName, column);
            _valuesCriterion.SetDataGridFilter(value, propertyName, column);
        }


        /// <summary>
        /// Activates the criterion.
        /// </summary>
        public override void Activate()
        {
            base.Activate();

            _valuesCriterion.Activate();

            if (_mustUpdateValues)
            {
                // The flag is cleared before the recompute, so only a later RefreshValues triggers
                // another one.
                _mustUpdateValues = false;
                DataGridExtensions.UpdateDistinctValues(this.DataGridFilter, this);
            }
        }

        /// <summary>
        /// Deactivates the criterion.
        /// </summary>
        public override void Deactivate()
        {
            base.Deactivate();
            _valuesCriterion.Deactivate();
        }

        /// <summary>
        /// Clears the criterion.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            // The base Clear empties the expression and applies it. The inner Clear then selects
            // all values and applies, which raises SelectedValuesText and copies its empty summary
            // back into the expression.
            _valuesCriterion.Clear();
        }

        /// <inheritdoc/>
        public void RefreshValues()
        {
            _mustUpdateValues = true;
        }

        /// <inheritdoc/>
        public bool AreDistinctValuesComputed
        {
            get;
            set;
        }

        /// <inheritdoc/>
        public void UpdateDistinctValues(ObservableCollection<FilterValue> values)
        {
            if (Converter != null)
            {
                foreach (var value in values)
                {
                    // Rebuilds each DisplayValue from the raw Value through the converter before
                    // the inner list matches old selections on DisplayValue and Value.
                    value.DisplayValue = Converter.Convert(value.Value, typeof(string), ConverterParameter, ConverterCulture).ToString();
                }
            }

            _valuesCriterion.UpdateDistinctValues(values);
        }

        /// <inheritdoc/>
        public ObservableCollection<FilterValue> DistinctValuesSource
        {
            get
            {
                return _valuesCriterion.DistinctValuesSource;
            }
        }
    }
}
