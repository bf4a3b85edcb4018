/*
 * Turns per-column filter texts into one ExpressionFilter and puts the result on a collection
 * view. Single-property texts are kept in _filterExpressions, keyed by property, and each text is
 * fed to the ExpressionFilter. Then either a LINQ lambda goes to an IVirtualizedCollection source
 * (rewritten by LinqSearchMethodsVisitor when filtering is delegated) or a compiled predicate
 * becomes the view's Filter. EnsureFilter creates the ExpressionFilter lazily once the item type
 * can be found; until then the filter calls return without doing anything. After each filter
 * change, the grid's distinct values are recomputed when a grid is known.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Galbemex.UI.Data;
using Galbemex.UI.WPF.Extensions;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Integrated filter helper for the standard grid. Converts the expression filter into a predicate and sets the Filter of the view.
    /// </summary>
    public class DataGridIntegratedFilter : IDataGridFilter
    {
        private ICollectionView _collectionView;
        private ExpressionFilter _expressionFilter;
        /// <summary>
        /// The compiled predicate. The view's Filter is FilterItem, which reads this field, so the
        /// predicate can be replaced without replacing the delegate.
        /// </summary>
        private Func<object, bool> _filter;
        /// <summary>
        /// The last expression for each single property. It is used to skip unchanged texts, to
        /// reapply the filter in Apply and to build the distinct-values filter. Multiple-property
        /// filters are not stored here.
        /// </summary>
        private Dictionary<string, FilterInfo> _filterExpressions = new Dictionary<string, FilterInfo>();
        /// <summary>
        /// Null when the view constructor is used and SetDataGrid is never called. In that case
        /// SetFilter does not refresh the distinct values.
        /// </summary>
        private System.Windows.Controls.DataGrid _dataGrid;

        /// <summary>
        /// Initializes a new instance of the DataGridIntegratedFilter class.
        /// </summary>
        /// <param name="dataGrid">The standard data grid</param>
        public DataGridIntegratedFilter(System.Windows.Controls.DataGrid dataGrid)
        {
            _dataGrid = dataGrid;
            _collectionView = CollectionViewSource.GetDefaultView(dataGrid.Items);
        }

        /// <summary>
        /// Initializes a new instance of the DataGridIntegratedFilter class.
        /// </summary>
        /// <param name="collectionView">A collection view.</param>
        public DataGridIntegratedFilter(ICollectionView collectionView)
        {
            _collectionView = collectionView;
        }

        /// <inheritdoc/>
        public void SetFilter(string propertyName, string filterExpression)
        {
            // Text criteria default to Contains matching.
            SetFilter(propertyName, filterExpression, StringValuesFilterType.Contains);
        }

        /// <inheritdoc/>
        public void SetMultipleFilter(string expression, string[] properties, StringValuesFilterType[] stringValuesFilterTypes)
        {
            ClearUnusedExpressions();

            var filterInfo = new FilterInfo() 
            { 
                FilterExpression = expression, 
                Properties = properties,
                TextFilterTypes = stringValuesFilterTypes
            };

            // The combined filter is applied but not stored in _filterExpressions, so Apply and
            // GetFilter do not see it.
            SetFilter(filterInfo, true);
        }

        /// <inheritdoc/>
        public void SetFilter(string propertyName, string filterExpression, StringValuesFilterType stringValuesFilterType)
        {
            var previousFilter = string.Empty;
            ClearUnusedExpressions();
            FilterInfo previousFilterInfo;
            // A property with no stored entry counts as having an empty expression, so a first
            // call with an empty text for it does nothing.
            if (_filterExpressions.TryGetValue(propertyName, out previousFilterInfo))
            {
                previousFilter = previousFilterInfo.FilterExpression;
            }

            if (previousFilter != filterExpression)
            {
                SetFilter(propertyName, filterExpression, true, stringValuesFilterType);
            }
        }

        private void ClearUnusedExpressions()
        {
            // Runs only once an ExpressionFilter exists. If the view or source filter has been
            // removed elsewhere, the stored texts no longer apply, so each criterion is emptied
            // and the map is cleared.
            if (_expressionFilter != null)
            {
                var viewIsUnfiltered = true;
                var virtualizedCollection = _collectionView.SourceCollection as IVirtualizedCollection;
                if (virtualizedCollection != null)
                {
                    viewIsUnfiltered = virtualizedCollection.Filter == null;
                }
                else
                {
                    viewIsUnfiltered = _collectionView.Filter == null;
                }

                if (viewIsUnfiltered && _filterExpressions.Count > 0)
                {
                    foreach (var filterInfo in _filterExpressions)
                    {
                        _expressionFilter.UpdateCriterion(filterInfo.Key, string.Empty);
                    }

                    _filterExpressions.Clear();
                }
            }
        }

        /// <summary>
        /// Sets a property expression whose value will be used when filtering.
        /// </summary>
        /// <param name="propertyName">The property</param>
        /// <param name="propertyExpression">The expression for the property</param>
        public void SetPropertyExpression(string propertyName, string propertyExpression)
        {
            // Returns without doing anything until the item type is known.
            if (!EnsureFilter())
            {
                return;
            }

            _expressionFilter.SetPropertyExpression(propertyName, propertyExpression);
        }

        private void SetFilter(string propertyName, string filterExpression, bool applyFilter, StringValuesFilterType stringValuesFilterType = StringValuesFilterType.Contains)
        {
            var filterInfo = new FilterInfo()
            {
                FilterExpression = filterExpression,
                Properties = new[] { propertyName },
                TextFilterTypes = new[] { stringValuesFilterType }
            };

            // Stored before applying, so GetFilter and Apply see the new text even if EnsureFilter
            // fails below.
            _filterExpressions[propertyName] = filterInfo;

            SetFilter(filterInfo, applyFilter);
        }

        private void SetFilter(FilterInfo filterInfo, bool applyFilter)
        {
            if (!EnsureFilter())
            {
                return;
            }

            if (filterInfo.Properties.Length == 1)
            { 
                // One property goes through the single-criterion update; two or more go through
                // the multiple-criterion update with one match type per property.
                _expressionFilter.UpdateCriterion(filterInfo.Properties[0], filterInfo.FilterExpression, filterInfo.TextFilterTypes[0]);
            }
            else
            { 
                _expressionFilter.UpdateMultipleCriterion(filterInfo.Properties, filterInfo.FilterExpression, filterInfo.TextFilterTypes);
            }

            // When the filter cannot filter or applyFilter is false, the else branch removes the
            // view or source filter.
            if (_expressionFilter.CanFilter && applyFilter)
            {
                var virtualizedCollection = _collectionView.SourceCollection as IVirtualizedCollection;
                if (virtualizedCollection != null)
                {
                    var filter = _expressionFilter.BuildLambda();

                    //for delegated filtering, the view will be filtered in the database: 
                    //the linq expression will be converted to an SQL expression
                    if (virtualizedCollection.DelegatedFiltering)
                    {
                        // Delegated filtering runs in the database, so the lambda is rewritten by
                        // the visitor before it is handed over.
                        filter = new LinqSearchMethodsVisitor().Visit(filter) as System.Linq.Expressions.LambdaExpression;
                    }

                    virtualizedCollection.Filter = filter;
                }
                else
                {
                    // The predicate is rebuilt even when the view cannot take a new Filter right
                    // now; a view that already uses FilterItem picks it up on its next refresh.
                    _filter = _expressionFilter.Build();

                    if (CanChangeFilter())
                    {
                        _collectionView.Filter = FilterItem;
                    }
                }
            }
            else
            {
                var virtualizedCollection = _collectionView.SourceCollection as IVirtualizedCollection;
                if (virtualizedCollection != null)
                {
                    virtualizedCollection.Filter = null;
                }
                else if (CanChangeFilter())
                {
                    _collectionView.Filter = null;
                }
            }

            if (_dataGrid != null)
            {
                // Recomputes the value lists so they reflect the newly filtered rows.
                DataGridExtensions.UpdateDistinctValues(_dataGrid);
            }
        }

        private bool FilterItem(object obj)
        {
            return _filter(obj);
        }

        /// <inheritdoc/>
        public string GetFilter(string propertyName)
        {
            FilterInfo filterInfo;
            if (_filterExpressions.TryGetValue(propertyName, out filterInfo))
            {
                // Returns the stored text, or an empty string for properties without an entry.
                return filterInfo.FilterExpression;
            }

            return string.Empty;
        }

        /// <inheritdoc/>
        public System.Linq.Expressions.LambdaExpression GetFilterExpression(bool linqSqlCompatible)
        {
            if (!EnsureFilter())
            {
                return null;
            }

            var filter = _expressionFilter.BuildLambda();
            if (linqSqlCompatible)
            {
                // Same rewrite for SQL compatibility as the delegated-filtering path.
                filter = new LinqSearchMethodsVisitor().Visit(filter) as System.Linq.Expressions.LambdaExpression;
            }

            return filter;
        }

        /// <summary>
        /// Gets the expression for all filter expressions, excluding those for the specified property.
        /// </summary>
        /// <param name="linqSqlCompatible">True, if the expression has to be linq-to-sql compatible.</param>
        /// <param name="propertyName">The property.</param>
        /// <returns></returns>
        public System.Linq.Expressions.LambdaExpression GetDistinctValuesFilterExpression(bool linqSqlCompatible, string propertyName)
        {
            if (!EnsureFilter())
            {
                return null;
            }

            // Collects every stored property except the one given, and passes them to the lambda
            // builders.
            var exceptFor = _filterExpressions.Keys.Where(p => p != propertyName).ToArray();

            System.Linq.Expressions.LambdaExpression filter = null;
            // The SQL-compatible branch builds a plain lambda and rewrites it; the other branch
            // builds a predicate lambda.
            if (linqSqlCompatible)
            {
                filter = _expressionFilter.BuildLambda(exceptFor);
                filter = new LinqSearchMethodsVisitor().Visit(filter) as System.Linq.Expressions.LambdaExpression;
            }
            else
            {
                filter = _expressionFilter.BuildPredicateLambda(exceptFor);
            }

            return filter;
        }

        /// <inheritdoc/>
        public Dictionary<string, object> Externals
        {
            get
            {
                if (!EnsureFilter())
                {
                    // Null until the item type is known, so callers have to check before writing
                    // converters into it.
                    return null;
                }

                return _expressionFilter.Externals;
            }
        }

        /// <inheritdoc/>
        public Type GetItemType()
        {
            return GetItemType(_collectionView);
        }

        /// <inheritdoc/>
        public Type GetPropertyType(string propertyName)
        {
            if (!EnsureFilter())
            {
                return null;
            }

            // Reads the type of the expression registered for the property, so a property
            // expression set with SetPropertyExpression decides the result.
            var expression = _expressionFilter.GetPropertyExpression(propertyName);
            if (expression != null)
            {
                return expression.Type;
            }

            return null;
        }

        /// <inheritdoc/>
        public void Apply()
        {
            // Reapplies each stored entry, refreshing only at the last one. For example, with 3
            // entries, positions 0 and 1 take the branch that clears the view or source filter,
            // and position 2 installs the combined filter.
            int position = 0;
            foreach (var filterExpression in _filterExpressions.ToList())
            {
                //refresh the view just after the last criterion...
                bool refreshView = position == _filterExpressions.Count - 1;
                var filterInfo = filterExpression.Value;

                SetFilter(filterInfo, refreshView);
                position++;
            }

            //... but update the distinct values anyway if no regular criterion
            if (position == 0)
            {
                // With no stored entries, no SetFilter runs, so the distinct values are recomputed
                // here instead.
                DataGridExtensions.UpdateDistinctValues(_dataGrid);
            }
        }

        /// <summary>
        /// Gets the type of the items of the underlying collection of a CollectionView.
        /// </summary>
        /// <param name="collectionView">The CollectionView.</param>
        /// <returns>The type of the items or null if the collection is null or empty.</returns>
        public static Type GetItemType(ICollectionView collectionView)
        {
            Type itemType = null;
            if (collectionView == null)
            {
                return null;
            }

            //virtualized collection
            var virtualizedCollection = collectionView.SourceCollection as IVirtualizedCollection;
            if (virtualizedCollection != null)
            {
                // A virtualized source states its item type directly.
                itemType = virtualizedCollection.ItemType;
            }
            else
            {
                itemType = collectionView.GetItemType(true);
                if (itemType != null && itemType.IsAbstract)
                {
                    // An abstract declared type is replaced by the view's representative item
                    // type.
                    itemType = collectionView.GetRepresentativeItemType();
                }
            }

            return itemType;
        }

        /// <summary>
        /// Gets the type of a property.
        /// </summary>
        /// <param name="itemType">The type containing the property.</param>
        /// <param name="propertyPath">The property path (use '.' to separate properties).</param>
        /// <returns>The type of the property.</returns>
        public static Type GetPropertyType(Type itemType, string propertyPath)
        {
            if (itemType != null && !string.IsNullOrEmpty(propertyPath))
            {
                // Parses a dotted path, for example "Customer.Name", against a parameter of the
                // item type. A null result means the path could not be resolved.
                var expression = ExpressionParser.GenerateProperty(System.Linq.Expressions.Expression.Parameter(itemType), propertyPath);
                if (expression == null)
                {
                    return null;
                }

                return expression.Type;
            }

            return null;
        }

        /// <inheritdoc/>
        public ICollectionView DataSource
        {
            get
            {
                // Returns the source collection when it is itself a view, and otherwise the view
                // this filter wraps.
                return _collectionView.SourceCollection as ICollectionView ?? _collectionView;
            }
        }

        private bool CanChangeFilter()
        {
            bool changeFilter = false;
            if (_collectionView != null)
            {
                // A view that is not editable can always take a new filter; an editable one only
                // while it is not adding or editing an item.
                changeFilter = true;
                var editableView = _collectionView as IEditableCollectionView;
                if (editableView != null)
                {
                    //avoid error "Cannot change filter while adding new item or editing an item."
                    changeFilter = !editableView.IsAddingNew && !editableView.IsEditingItem;
                }
            }

            return changeFilter;
        }

        private bool EnsureFilter()
        {
            if (_expressionFilter == null)
            {
                var itemType = GetItemType();
                if (itemType != null)
                {
                    // Extra item properties are passed on when the view provides them.
                    var additionalProperties = _collectionView as IItemProperties;
                    var itemProperties = additionalProperties != null ? additionalProperties.ItemProperties : null;

                    _expressionFilter = new ExpressionFilter(itemType, itemProperties);
                }
            }

            return _expressionFilter != null;
        }

        internal void SetDataGrid(System.Windows.Controls.DataGrid dataGrid)
        {
            // Only the first grid is kept. The view comes from that grid only when no view was
            // given in the constructor.
            if (_dataGrid == null)
            {
                _dataGrid = dataGrid;

                if (_collectionView == null)
                {
                    _collectionView = CollectionViewSource.GetDefaultView(dataGrid.Items);
                }
            }
        }
    }
}
