/*
 * Provides a predefined expression for choosing a group statistic. Each instance builds its own
 * option list: the first option has no formula, followed by count, average, sum, maximum and
 * minimum over decimals. The chosen option is exposed with change notification. Each option
 * carries a display name, two formula delegates and a lazily created values dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using Galbemex.UI.WPF.Localization;

namespace Galbemex.UI.WPF
{
    public class GroupStatisticsExpression : PredefinedFilterExpression
    {
        private GroupStatisticOption _selected;
        public GroupStatisticsExpression()
        {
            // The list is built per instance, so every expression has its own option objects and
            // Values dictionaries.
            AvailableStatistics = GetAvailableStatistics();
        }

        private List<GroupStatisticOption> GetAvailableStatistics()
        {
            // Callers must check for the null Formula on the first option. As an example, Average
            // over 2 and 4 gives 3, while the LINQ Average, Max and Min throw on an empty
            // sequence.
            return new List<GroupStatisticOption>()
            {
                new GroupStatisticOption() { DisplayName = LocalizedText.Get(TextId.None) },
                new GroupStatisticOption() { DisplayName = LocalizedText.Get(TextId.Count), Formula = (v) => v.Count() },
                new GroupStatisticOption() { DisplayName = LocalizedText.Get(TextId.Average), Formula = (v) => v.Average() },
                new GroupStatisticOption() { DisplayName = LocalizedText.Get(TextId.Sum), Formula = (v) => v.Sum() },
                new GroupStatisticOption() { DisplayName = LocalizedText.Get(TextId.Max), Formula = (v) => v.Max() },
                new GroupStatisticOption() { DisplayName = LocalizedText.Get(TextId.Min), Formula = (v) => v.Min() }};
        }

        public GroupStatisticOption SelectedStatistic
        {
            get { return _selected; }
            set 
            { 
                this.SetProperty(ref _selected, value, "SelectedStatistic");
            }
        }

        public List<GroupStatisticOption> AvailableStatistics { get; private set; }

        /// <summary>
        /// Returning true makes IsEditable true for this expression.
        /// </summary>
        protected override bool IsEditableInternal()
        {
            return true;
        }
    }

    public class GroupStatisticOption : NotificationObject
    {
        private string _displayName;
        private Dictionary<object, object> _values;

        public string DisplayName           
        {
            get { return _displayName; }
            set{ this.SetProperty(ref _displayName, value, "DisplayName"); }
        }

        public Func<IEnumerable<decimal>, decimal> Formula { get; internal set; }
        public Func<IEnumerable, decimal> GroupStatisticsFormula { get; set; }

        public Dictionary<object, object> Values
        {
            get
            {
                // The dictionary is created on first access and the same instance is returned
                // afterwards.
                return _values ?? (_values = new Dictionary<object, object>());
            }
        }

    }
}
