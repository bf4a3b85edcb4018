using System;
using System.Collections;
using System.Linq;
using System.Windows.Data;

namespace Galbemex.UI.Data
{
    /// <summary>
    /// A list view that can filter by a search text as well as by its Filter: an item passes the
    /// text when one of the given column getters contains it, ignoring case.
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
            get { return _filter; }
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
                _textFilter = item => propertyGetters.Any(g => (g(item) ?? string.Empty).IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0);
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
    }
}
