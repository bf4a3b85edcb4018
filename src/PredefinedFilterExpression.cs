using Galbemex.UI.WPF.Localization;  
using System;
using System.Collections.Generic;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Describes a predefined filter expression.
    /// </summary>
    public class PredefinedFilterExpression : NotificationObject, IDeactivate, IActivate
    {
        static PredefinedFilterExpression()
        {
            _registeredExpressions = new Dictionary<FilterType, List<Func<PredefinedFilterExpression>>>();

            //Text
            Register(FilterType.Text, () => new SingleValueFilterExpression("{0}*") { Name = TextId.BeginsWith, Symbol = "x*" });
            Register(FilterType.Text, () => new SingleValueFilterExpression("*{0}") { Name = TextId.EndsWith, Symbol = "*x" });
            Register(FilterType.Text, () => new SingleValueFilterExpression("={0}") { Name = TextId.EqualsId, Symbol = "=" });
            Register(FilterType.Text, () => new SingleValueFilterExpression("<{0}") { Name = TextId.Before, Symbol = "<" });
            Register(FilterType.Text, () => new SingleValueFilterExpression(">{0}") { Name = TextId.After, Symbol = ">" });

            Register(FilterType.Text, () => new IntervalFilterExpression("{0}::{1}") { Name = TextId.Between, Symbol = "::" });
            Register(FilterType.Text, () => new SingleValueFilterExpression("{0}") { Name = TextId.Contains });

            //Numeric
            Register(FilterType.Numeric, () => new SingleValueFilterExpression("={0}") { Name = TextId.EqualsId, Symbol = "=" });
            Register(FilterType.Numeric, () => new SingleValueFilterExpression("<{0}") { Name = TextId.LessThan, Symbol = "<" });
            Register(FilterType.Numeric, () => new SingleValueFilterExpression(">{0}") { Name = TextId.GreaterThan, Symbol = ">" });
            Register(FilterType.Numeric, () => new IntervalFilterExpression("{0}::{1}") { Name = TextId.Between, Symbol = "::" });
            Register(FilterType.Numeric, () => new SingleValueFilterExpression("{0}") { Name = TextId.Contains });
            Register(FilterType.Numeric, () => new GroupStatisticsExpression() { Name = TextId.GroupStatistics });

            //Date
            Register(FilterType.Date, () => new SingleDateFilterExpression("={0}") { Name = TextId.EqualsId, Symbol = "=" });
            Register(FilterType.Date, () => new SingleDateFilterExpression("<{0}") { Name = TextId.Before, Symbol = "<" });
            Register(FilterType.Date, () => new SingleDateFilterExpression(">{0}") { Name = TextId.After, Symbol = ">" });

            Register(FilterType.Date, () => new IntervalDateFilterExpression("{0}::{1}") { Name = TextId.Between, Symbol = "::" });
            Register(FilterType.Date, () => new SingleValueFilterExpression("{0}") { Name = TextId.Contains });

            Register(FilterType.Date, () => new MonthIntervalFilterExpression(0) { Name = TextId.CurrentMonth });
            Register(FilterType.Date, () => new MonthIntervalFilterExpression(-1) { Name = TextId.PreviousMonth });
            Register(FilterType.Date, () => new MonthIntervalFilterExpression(1) { Name = TextId.NextMonth });
        }

        /// <summary>
        /// Fills a list with the predefined filter expressions registered for a given data type.
        /// </summary>
        /// <param name="filterType"></param>
        /// <param name="predefinedExpressions"></param>
        public static void Fill(FilterType filterType, IList<PredefinedFilterExpression> predefinedExpressions)
        {
            if (!_registeredExpressions.ContainsKey(filterType))
                filterType = FilterType.Text;

            List<Func<PredefinedFilterExpression>> feCreators;

            if (_registeredExpressions.TryGetValue(filterType, out feCreators))
            {
                feCreators.ForEach(feCreator =>
                {
                    var filterExpression = feCreator();
                    predefinedExpressions.Add(filterExpression);
                    filterExpression.UpdateDisplayName();
                });
            }
        }

        /// <summary>
        /// Registers a predefined filter expression.
        /// </summary>
        /// <param name="filterType"></param>
        /// <param name="predefinedFilter"></param>
        public static void Register(FilterType filterType, Func<PredefinedFilterExpression> predefinedFilter)
        {
            List<Func<PredefinedFilterExpression>> feCreators;

            if (!_registeredExpressions.TryGetValue(filterType, out feCreators))
            {
                feCreators = new List<Func<PredefinedFilterExpression>>();
                _registeredExpressions[filterType] = feCreators;
            }

            feCreators.Add(predefinedFilter);
        }

        /// <summary>
        /// Takes values that the user provided for this filtering expression
        /// and replaces the placeholders with a syntactically correct filtering expression.
        /// The default implematation returns empty string.
        /// </summary>
        /// <returns></returns>
        public virtual string GetFilterExpression()
        {
            return string.Empty;
        }

        /// <summary>
        /// Gets whether this expression contains textboxes for user input.
        /// </summary>
        public bool IsEditable
        {
            get
            {
                return IsEditableInternal();
            }
        }

        protected virtual bool IsEditableInternal()
        {
            return false;
        }

        internal void UpdateDisplayName()
        {
            DisplayName = LocalizedText.Get(Name);
        }

        /// <summary>
        /// Gets and sets the name of the expression.
        /// This value is localized.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the filter symbol reflecting the operation used by this expression 
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// Gets the localized, composed name of the expression.
        /// </summary>
        public string DisplayName { get; private set; }

        public virtual void Activate()
        {
        }

        public virtual void Deactivate()
        {
        }

        private static Dictionary<FilterType, List<Func<PredefinedFilterExpression>>> _registeredExpressions;
    }
}
