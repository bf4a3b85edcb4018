using System;
using System.Collections;
using System.Linq;
using System.Windows.Data;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.Data
{
    /// <summary>
    /// A list view that can filter by a search text as well as by the filter that is set: an item
    /// passes the text when one of the given column getters holds a text that the text selects, as
    /// the expression filter reads it. Filter gives the two combined, which the view's refresh reads.
    /// </summary>
    public class NewListCollectionView : ListCollectionView
    {
        private Predicate<object> _filter;
        private Predicate<object> _textFilter;

        public NewListCollectionView(IList list) : base(list)
        {
        }

        public override Predicate<object> Filter
        {
            get { return base.Filter; }
            set
            {
                _filter = value;
                ApplyFilters();
            }
        }

        public void FilterByText(string searchText, Func<object, string>[] propertyGetters)
        {
            _textFilter = null;
            if (!string.IsNullOrEmpty(searchText) && propertyGetters != null)
            {
                var condition = new SimpleExpressionFilter(typeof(ColumnText))
                    .BuildFilterCondition(searchText, new[] { "Text" }, new[] { StringValuesFilterType.Contains });
                var matches = (Func<object, bool>)condition;
                _textFilter = item => propertyGetters.Any(g => matches(new ColumnText { Text = g(item) }));
            }

            ApplyFilters();
        }

        private void ApplyFilters()
        {
            var filter = _filter;
            var textFilter = _textFilter;
            base.Filter = filter == null && textFilter == null
                ? null
                : (Predicate<object>)(item => (filter == null || filter(item)) && (textFilter == null || textFilter(item)));
        }

        /// <summary>
        /// The text of one column of an item, as the search text is matched against it.
        /// </summary>
        private sealed class ColumnText
        {
            public string Text { get; set; }
        }
    }
}
