/*
 * Lets the user type a filter expression or pick one from a list of predefined ones, and sends it
 * to the grid filter for the column's property. Setting FilterExpression to a different value
 * stores it, notifies and applies it, while SetFilterExpression only stores and notifies. Applying
 * first runs the text through the column's converter, then lets BeforeExpressionApplied handlers
 * replace it, and finally calls SetFilter, or SetMultipleFilter with Contains matching when the
 * column names an additional property. The predefined list is filled from the column's filter type
 * in SetDataGridFilter, or from the property type on the first Activate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Controls;
using Galbemex.UI.WPF.Extensions;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Event raised when the filter expression will be applied.
    /// </summary>
    public delegate void FilterExpressionEvent(object sender, FilterExpressionArgs e);

    /// <summary>
    /// Informs that a selected filter expression will be applied.
    /// </summary>
    public class FilterExpressionArgs
    {
        /// <summary>
        /// Gets or sets the selected expression.
        /// </summary>
        public string Expression { get; set; }
    }

    /// <summary>
    /// Represents a filter that lets you type an expression.
    /// </summary>
    public class ExpressionFilterCriterion : FilterCriterion, IDeactivate, IActivate
    {
        private string _filterExpression;
        /// <summary>
        /// An expression the user has picked but not applied yet. ApplyFilter applies it and then
        /// clears it.
        /// </summary>
        private PredefinedFilterExpression _selectedExpression;
        private ObservableCollection<PredefinedFilterExpression> _predefinedExpressions = new ObservableCollection<PredefinedFilterExpression>();
        private ActionCommand _selectExpressionCommand;
        /// <summary>
        /// None means the type has not been decided yet; Activate then works it out from the
        /// property type.
        /// </summary>
        private FilterType _filterType;

        /// <summary>
        /// Event raised when the filter expression will be applied.
        /// </summary>
        public event FilterExpressionEvent BeforeExpressionApplied;

        /// <summary>
        /// Raises the BeforeExpressionApplied event.
        /// </summary>
        /// <param name="args">The args.</param>
        protected virtual void OnBeforeExpressionApplied(FilterExpressionArgs args)
        {
            if (BeforeExpressionApplied != null)
            {
                BeforeExpressionApplied(this, args);
            }
        }

        /// <summary>
        /// Initializes a new instance of the ExpressionFilterCriterion class.
        /// </summary>
        public ExpressionFilterCriterion()
        {
            _selectExpressionCommand = new ActionCommand(OnSelectExpressionExecuted);
        }

        /// <summary>
        /// Gets the command that sets the filter expression.
        /// </summary>
        public ActionCommand SelectExpressionCommand
        {
            get
            {
                return _selectExpressionCommand;
            }
        }

        /// <summary>
        /// Gets or sets a filter expression.
        /// </summary>
        public string FilterExpression
        {
            get
            {
                return _filterExpression;
            }
            set
            {
                // Assigning the same text again neither notifies nor reapplies.
                if (_filterExpression != value)
                {
                    SetFilterExpression(value);
                    ApplyFilterExpression();
                }
            }
        }

        private void OnSelectExpressionExecuted(object value)
        {
            var expression = (PredefinedFilterExpression)value;
            // An editable expression is only selected, and the current text is kept in the
            // single-value expression being left. A fixed expression is applied at once through
            // the FilterExpression setter.
            if (expression.IsEditable)
            {
                if (SelectedExpression is SingleValueFilterExpression)
                {
                    (SelectedExpression as SingleValueFilterExpression).Value = FilterExpression;
                }

                SelectedExpression = expression;
            }
            else
            {
                string newFilterExpression = expression.GetFilterExpression();
                FilterExpression = newFilterExpression;
            }
        }

        /// <summary>
        /// Sets the filter expression without applying it.
        /// </summary>
        /// <param name="value">The filter expression.</param>
        protected void SetFilterExpression(string value)
        {
            _filterExpression = value;
            RaisePropertyChanged("FilterExpression");
        }

        private void ApplyFilterExpression()
        {
            // Raised before the grid filter is updated, and also when no grid filter or property
            // is set.
            OnFilterApplied();

            if (DataGridFilter != null && !string.IsNullOrEmpty(PropertyName))
            {
                var expression = _filterExpression;
                var dict = FilterCell.GetTranslationDictionary(Column);

                if (Converter == null && dict != null)
                {
                    // A converter built from the translation dictionary is stored in Converter, so
                    // later calls reuse it.
                    Converter = new InternalTranslationConverter(dict);
                }

                if (Converter != null)
                {
                    //integrated filter defines a specified converter as an external
                    if (DataGridFilter.Externals != null)
                    {
                        // Where the grid filter has externals, the converter is registered as a
                        // named external and the property expression is rewritten to convert each
                        // item's value. The typed text is then left as it is. For example,
                        // "Customer.Name" gives the external "ConverterCustomerName" and
                        // "ConverterCustomerName.Convert(it.Customer.Name)".
                        var externalConverter = new FilteringConverter(Converter, typeof(string), ConverterParameter, ConverterCulture);
                        var converterName = "Converter" + PropertyName.Replace(".", "");
                        DataGridFilter.Externals[converterName] = externalConverter;
                        string newExpression = string.Concat(converterName, ".Convert(it.", PropertyName, ")");
                        this.DataGridFilter.SetPropertyExpression(PropertyName, newExpression);
                    }
                    else
                    {
                        // Without externals, the typed text is converted back to the raw value
                        // before filtering.
                        expression = Converter.ConvertBack(expression, typeof(string), ConverterParameter, ConverterCulture).ToString();
                    }
                }

                var args = new FilterExpressionArgs() { Expression = expression };
                OnBeforeExpressionApplied(args);
                // A handler can replace the text that gets filtered.
                expression = args.Expression;

                var additionalProperty = DataGridColumnExtensions.GetAdditionalFilterProperty(Column);
                if (!string.IsNullOrEmpty(additionalProperty))
                {
                    DataGridFilter.SetMultipleFilter(expression, new[] { PropertyName, additionalProperty }, new[] { StringValuesFilterType.Contains, StringValuesFilterType.Contains });
                }
                else
                {
                    DataGridFilter.SetFilter(PropertyName, expression);
                }
            }
        }

        private void SetGroupStatistics(GroupStatisticOption selectedStatistic)
        {
            // The statistic is stored on the column even when it cannot be applied here.
            DataGridColumnExtensions.SetGroupStatistics(Column, selectedStatistic);

            if (DataGridFilter != null && !string.IsNullOrEmpty(PropertyName) && selectedStatistic != null)
            {
                if (selectedStatistic.Formula != null)
                {
                    Func<System.Collections.IEnumerable, IEnumerable<decimal>> enumerateFunc = CreateFieldEnumerationFunc();
                    // Wraps the statistic's formula so that it receives the decimal value of this
                    // column for each item in a group.
                    Func<System.Collections.IEnumerable, decimal> groupStatFunc = (items) =>
                    {
                        var values = enumerateFunc(items);
                        return selectedStatistic.Formula(values);
                    };

                    selectedStatistic.GroupStatisticsFormula = groupStatFunc;
                }

                // Refreshes the source so the group statistics are computed again.
                DataGridFilter.DataSource.Refresh();
            }
        }

        private Func<System.Collections.IEnumerable, IEnumerable<decimal>> CreateFieldEnumerationFunc()
        {
            var itemType = DataGridFilter.DataSource.GetItemType(true);
            // Builds a getter that reads the property as a decimal, then compiles it into a
            // delegate that takes any item.
            var getter = DynamicExpressionHelper.ParsePropertyGet(itemType, typeof(decimal), PropertyName);
            var seriesValueFunc = DynamicExpressionHelper.BuildDelegate<Func<object, decimal>>(getter);

            return items =>
            {
                // The sequence is lazy, so the getter runs only while the formula enumerates it.
                return from x in items.Cast<object>() select seriesValueFunc(x);
            };
        }

        /// <summary>
        /// Gets the collection of predefined filter expressions that can be displayed by the UI.
        /// </summary>
        public ObservableCollection<PredefinedFilterExpression> PredefinedExpressions
        {
            get
            {
                return _predefinedExpressions;
            }
        }

        /// <summary>
        /// Gets or sets the selected, not applied yet, expression.
        /// </summary>
        public PredefinedFilterExpression SelectedExpression
        {
            get
            {
                return _selectedExpression;
            }
            set
            {
                _selectedExpression = value;
                RaisePropertyChanged("SelectedExpression");
            }
        }
        
        /// <inheritdoc/>
        public override void Clear()
        {
            // The selection is cleared first, then the emptied text is applied if it changed.
            SelectedExpression = null;
            FilterExpression = string.Empty;
        }

        /// <inheritdoc/>
        public override bool IsActive()
        {
            // Any text that is not empty, including a translated one, counts as an active filter.
            return !string.IsNullOrEmpty(FilterExpression);
        }

        /// <inheritdoc/>
        public override void SetDataGridFilter(IDataGridFilter value, string propertyName, System.Windows.Controls.DataGridColumn column)
        {
            base.SetDataGridFilter(value, propertyName, column);

            _filterType = DataGridColumnExtensions.GetFilterType(column);
            // With no explicit type on the column, filling the list waits for Activate.
            if (_filterType != FilterType.None)
            {
                PredefinedFilterExpression.Fill(_filterType, _predefinedExpressions);
            }
        }

        /// <inheritdoc/>
        public override void Load(string filterInfo)
        {
            // Goes through the setter, so the loaded text is applied unless it equals the current
            // one.
            FilterExpression = filterInfo;
        }

        /// <inheritdoc/>
        public override string Save()
        {
            return FilterExpression;
        }

        /// <inheritdoc/>
        public override void ApplyFilter()
        {
            if (SelectedExpression != null)
            {
                var expression = SelectedExpression;
                var filterExpression = expression.GetFilterExpression();
                // Applied through the setter, so an expression whose text equals the current one
                // is not reapplied.
                FilterExpression = filterExpression;

                var statExpression = expression as GroupStatisticsExpression;
                if (statExpression != null)
                {
                    SetGroupStatistics(statExpression.SelectedStatistic);
                }

                SelectedExpression = null;
            }

            OnFilterApplied();
        }

        /// <summary>
        /// Activates the criterion.
        /// </summary>
        public virtual void Activate()
        {
            if (_filterType == FilterType.None)
            {
                // Chooses the type on the first activation. Date and nullable date properties get
                // Date, floating-point properties get Numeric, and everything else gets Text.
                var propertyType = DataGridIntegratedFilter.GetPropertyType(DataGridFilter.GetItemType(), PropertyName);

                if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
                {
                    _filterType = FilterType.Date;
                }
                else if (ExpressionParser.IsFloatingPointType(propertyType))
                {
                    _filterType = FilterType.Numeric;
                }
                else
                {
                    _filterType = FilterType.Text;
                }

                PredefinedFilterExpression.Fill(_filterType, _predefinedExpressions);
            }
        }

        /// <summary>
        /// Deactivates the criterion.
        /// </summary>
        public virtual void Deactivate()
        {
            // Drops the unapplied pick and tells each predefined expression to deactivate.
            SelectedExpression = null;

            foreach (var expression in PredefinedExpressions)
            {
                expression.Deactivate();
            }
        }
    }
}
