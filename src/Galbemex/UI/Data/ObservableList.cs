/*
 * Provides WPF data-view helpers: a collection that can hold back and merge its change
 * notifications, a comparer compiled from sort descriptions, an enumerator that adds a new-item
 * placeholder and an in-progress new item to a base sequence, and an index-first comparer for
 * item/index pairs. NewSortFieldComparer turns a SortDescriptionCollection into one compiled
 * delegate, and ObservableList<T>.Sort can take it (or any IComparer) to reorder in place. While
 * any DeferChangedEvent scope is open, collection-changed events are stored rather than raised.
 * Closing the outermost scope raises the stored event, and two or more changes in one scope merge
 * into a single Reset.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Data;
using System.ComponentModel;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.Data
{
    /// <summary>
    /// Pairs an item with its position so SearchItemComparer can order by position before content.
    /// </summary>
    internal struct SearchItem
    {
        public int Index;
        public object Item;

        public SearchItem(int index, object item)
        {
            Index = index;
            Item = item;
        }
    }

    internal class SearchItemComparer : IComparer
    {
        private IComparer _itemComparer;

        public SearchItemComparer(IComparer itemComparer)
        {
            this._itemComparer = itemComparer;
        }
        /// <summary>
        /// Orders by Index alone and consults the item comparer only on a tie, e.g. (1, "z") sorts
        /// before (2, "a") whatever the items are. Both arguments must be boxed SearchItem values,
        /// or the cast fails.
        /// </summary>
        public int Compare(object x, object y)
        {
            SearchItem tx = (SearchItem)x;
            SearchItem ty = (SearchItem)y;
            int c = tx.Index.CompareTo(ty.Index);
            if (c == 0 && this._itemComparer != null)
                c = this._itemComparer.Compare(tx.Item, ty.Item);
            return c;
        }
    }

    /// <summary>
    /// Yields the base items with the new item moved out of its place and the placeholder added at
    /// the chosen end, so neither shows up twice.
    /// </summary>
    internal class PlaceholderAwareEnumerator : IEnumerator
    {
        /// <summary>
        /// States are visited in a fixed order, and AfterPlaceholder means only the remaining base
        /// items are left.
        /// </summary>
        enum Position { BeforePlaceholder, OnPlaceholder, OnNewItem, AfterPlaceholder }

        private CollectionView _collectionView;
        private IEnumerator _baseEnumerator;
        private NewItemPlaceholderPosition _placeholderPosition;
        /// <summary>
        /// Starts as BeforePlaceholder, the enum's default, so a new enumerator behaves like one
        /// that has just been reset.
        /// </summary>
        private Position _position;
        private object _newItem;
        private int _timestamp;

        public PlaceholderAwareEnumerator(CollectionView collectionView,
                IEnumerator baseEnumerator,
                NewItemPlaceholderPosition placeholderPosition, object newItem)
        {
            this._collectionView = collectionView;
            this._baseEnumerator = baseEnumerator;
            this._placeholderPosition = placeholderPosition;
            this._newItem = newItem;
        }

        /// <summary>
        /// Example with base [x, N, y], new item N and AtEnd: yields x, y, N, placeholder. With
        /// None it yields x, y, N, and with no new item and None just x, y.
        /// </summary>
        public bool MoveNext()
        {
            switch (this._position)
            {
                case Position.BeforePlaceholder:
                    // At the beginning the placeholder comes first; otherwise base items are
                    // passed through, skipping one occurrence of the new item (by reference),
                    // until the base runs out.
                    if (this._placeholderPosition == NewItemPlaceholderPosition.AtBeginning)
                        this._position = Position.OnPlaceholder;
                    else if (!this._baseEnumerator.MoveNext() ||
                        (this._newItem != null && this._baseEnumerator.Current == this._newItem && !this._baseEnumerator.MoveNext()))
                    {
                        // reached end of base collection
                        if (this._newItem != null)
                            this._position = Position.OnNewItem;
                        else
                        {
                            // With no new item and no placeholder there is nothing to append, so
                            // the sequence ends with the base.
                            if (this._placeholderPosition == NewItemPlaceholderPosition.None)
                                return false;
                            this._position = Position.OnPlaceholder;
                        }
                    }
                    return true;
                // With AtBeginning the new item follows the placeholder. Example with base [x, N,
                // y]: placeholder, N, x, y.
                case Position.OnPlaceholder:
                    if (this._newItem != null && this._placeholderPosition == NewItemPlaceholderPosition.AtBeginning)
                    {
                        this._position = Position.OnNewItem;
                        return true;
                    }
                    break;
                // At the end the placeholder comes after the new item. In every other case control
                // drops to the base-advancing code below.
                case Position.OnNewItem:
                    if (this._placeholderPosition == NewItemPlaceholderPosition.AtEnd)
                    {
                        this._position = Position.OnPlaceholder;
                        return true;
                    }
                    break;
            }

            // From here only base items remain, and the new item is skipped again by stepping past
            // it.
            this._position = Position.AfterPlaceholder;
            return this._baseEnumerator.MoveNext() &&
                (this._newItem == null || this._baseEnumerator.Current != this._newItem ||
                this._baseEnumerator.MoveNext());
        }

        public object Current
        {
            get
            {
                switch (this._position)
                {
                    case Position.OnPlaceholder: return CollectionView.NewItemPlaceholder;
                    case Position.OnNewItem: return this._newItem;
                    default: return this._baseEnumerator.Current;
                }
            }
        }

        /// <summary>
        /// Rewinds both this state machine and the base, so the next MoveNext starts over from the
        /// first state.
        /// </summary>
        public void Reset()
        {
            this._position = Position.BeforePlaceholder;
            this._baseEnumerator.Reset();
        }
    }

    /// <summary>
    /// Compiles the sort descriptions once, in the constructor, into a single delegate, so each
    /// Compare is one delegate call.
    /// </summary>
    public class NewSortFieldComparer : IComparer
    {
        SortDescriptionCollection _sortFields;
        Type _itemType;
        Comparison<object> _comparer;
        ReadOnlyCollection<ItemPropertyInfo> _itemProperties;
        ConstantExpression _defaultComparer;
        private ListSortDirection sortDirection;
        private Type type;
        private ReadOnlyCollection<ItemPropertyInfo> itemProperties;

        public NewSortFieldComparer(SortDescriptionCollection sortFields, Type itemType, ReadOnlyCollection<ItemPropertyInfo> itemProperties)
        {
            this._sortFields = sortFields;
            this._itemType = itemType;
            this._itemProperties = itemProperties;
            _comparer = CreateComparer();

            _defaultComparer = Expression.Constant(Comparer.Default);
        }

        public NewSortFieldComparer(SortDescription sortDescription, Type itemType, ReadOnlyCollection<ItemPropertyInfo> itemProperties)
        {
            this._sortFields = new SortDescriptionCollection();
            this._sortFields.Add(sortDescription);
            this._itemType = itemType;
            this._itemProperties = itemProperties;
            _comparer = CreateComparer();

            _defaultComparer = Expression.Constant(Comparer.Default);
        }

        /// <summary>
        /// Builds a lambda over two typed locals that compares each sort property in turn. Fields
        /// whose property expression ExpressionParser cannot build are left out.
        /// </summary>
        private Comparison<object> CreateComparer()
        {
            var a = Expression.Parameter(_itemType);
            var b = Expression.Parameter(_itemType);

            Expression compares = null;

            for (int i = 0; i < _sortFields.Count; ++i)
            {
                var name = _sortFields[i].PropertyName;
                bool descending = _sortFields[i].Direction == ListSortDirection.Descending;

                var ea = ExpressionParser.GenerateProperty(a, name, _itemProperties);
                var eb = ExpressionParser.GenerateProperty(b, name, _itemProperties);

                if (ea != null && eb != null)
                {
                    var compare = GetCompareMethod(ea, eb);

                    // Negation flips the sign, e.g. a CompareTo result of 1 becomes -1.
                    if (descending)
                        compare = Expression.Negate(compare);

                    // Earlier fields win and later ones only break ties: for fields A and B the
                    // result is (cmpA == 0 ? cmpB : cmpA).
                    if (compares == null)
                        compares = compare;
                    else
                        compares = Expression.Condition(ExpressionParser.GenerateEqual(compares, Expression.Constant(0)), compare, compares);
                }
            }

            if (compares != null)
            {
                // The delegate takes object arguments and converts them to the item type inside
                // the block, so it fits Comparison<object>.
                var oa = Expression.Parameter(typeof(object));
                var ob = Expression.Parameter(typeof(object));

                var exp = Expression.Lambda<Comparison<object>>(
                    Expression.Block(new ParameterExpression[] { a, b },
                        Expression.Assign(a, Expression.Convert(oa, _itemType)),
                        Expression.Assign(b, Expression.Convert(ob, _itemType)),
                        compares
                        ), oa, ob
                    );

                return exp.Compile();
            }

            // When no field gave a usable expression, items are compared with Comparer.Default.
            return new Comparison<object>(Comparer.Default.Compare);
        }

        /// <summary>
        /// The checks run in order: string, IComparable (value types are boxed for CompareTo),
        /// Nullable&lt;T&gt; through Nullable.Compare (Nullable&lt;T&gt; itself is not
        /// IComparable), and otherwise both sides are turned into strings and compared.
        /// </summary>
        private Expression GetCompareMethod(Expression left, Expression right)
        {
            Expression e = null;

            if (left.Type == typeof(string))
                e = ExpressionParser.GenerateStaticMethodCall("Compare", left, right);
            else if (typeof(IComparable).IsAssignableFrom(left.Type))
            {
                var compareTo = typeof(IComparable).GetMethod("CompareTo");
                e = Expression.Call(left, compareTo, Expression.Convert(right, typeof(object)));
            }
            else if (ExpressionParser.IsNullableType(left.Type))
                e = Expression.Call(typeof(Nullable), "Compare", new Type[] { ExpressionParser.GetNonNullableType(left.Type) }, left, right);
            else
                e = ExpressionParser.GenerateStaticMethodCall("Compare", ExpressionParser.PromoteToString(left), ExpressionParser.PromoteToString(right));
            return e;
        }

        public int Compare(object x, object y)
        {
            return _comparer(x, y);
        }
    }

    /// <summary>
    /// Adds bulk add, in-place sort and a deferral scope that holds back CollectionChanged.
    /// PropertyChanged is not held back.
    /// </summary>
    public class ObservableList<T> : ObservableCollection<T>, ISortable, IDeferrable
    {
        /// <summary>
        /// Nesting depth of open DeferChangedEvent scopes. Held-back events go out only when it
        /// returns to zero.
        /// </summary>
        int _deferLevel;
        /// <summary>
        /// The single event waiting to be raised when deferral ends. It is null when nothing
        /// changed.
        /// </summary>
        NotifyCollectionChangedEventArgs _pendingChangedEvent;
        NotifyCollectionChangedAction _pendingAction;

        public ObservableList()
        {
        }

        public ObservableList(List<T> list)
            : base(list)
        {
        }

        public ObservableList(IEnumerable<T> collection)
            : base(collection)
        {
        }

        /// <summary>
        /// Each call must be matched by disposing the returned object, or the level never returns
        /// to zero and events stay held back.
        /// </summary>
        public IDisposable DeferChangedEvent()
        {
            _deferLevel++;
            return new DeferHelper(this);
        }

        /// <summary>
        /// Clears the pending event before raising it, so a handler that changes the list starts
        /// from an empty slot.
        /// </summary>
        private void EndDefer()
        {
            _deferLevel--;
            if (_deferLevel == 0 && _pendingChangedEvent != null)
            {
                var args = _pendingChangedEvent;
                _pendingChangedEvent = null;
                OnCollectionChanged(args);
            }
        }

        private class DeferHelper : IDisposable
        {
            ObservableList<T> _list;

            public DeferHelper(ObservableList<T> list)
            {
                _list = list;
            }

            /// <summary>
            /// Clears _list after the first call, so disposing twice lowers the level only once.
            /// </summary>
            public void Dispose()
            {
                if (_list != null)
                {
                    _list.EndDefer();
                    _list = null;
                }
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Adds without per-item events. Example: a list of 3 plus one item raises Add at index 3.
        /// Two or more items raise one Reset. An empty input raises nothing.
        /// </summary>
        public void AddRange(ICollection<T> newItems)
        {
            int count = 0;
            int index = this.Items.Count;
            foreach (var item in newItems)
            {
                Items.Add(item);
                ++count;
            }
            if (count > 0)
            {
                // Items.Add bypasses InsertItem, so Count and the indexer are announced here.
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            }
            if( count == 1 )
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, this.Items[index], index));
            else if( count > 1 )
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Same as the ICollection&lt;T&gt; overload. A List&lt;T&gt; argument binds to that
        /// overload because it is the more specific type.
        /// </summary>
        public void AddRange(IEnumerable<T> newItems)
        {
            int count = 0;
            int index = this.Items.Count;
            foreach (var item in newItems)
            {
                Items.Add(item);
                ++count;
            }
            if (count > 0)
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            }
            if (count == 1)
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, this.Items[index], index));
            else if (count > 1)
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Sorts a copy and writes it back inside a deferral scope, so listeners see a single
        /// Reset. Array.Sort is not stable, and a null comparer falls back to the default comparer.
        /// </summary>
        public void Sort(IComparer comparer)
        {
            using (DeferChangedEvent())
            {
                int itemCount = this.Count;
                T[] items = new T[itemCount];
                this.CopyTo(items, 0);
                Array.Sort(items, 0, itemCount, comparer);
                for (int i = 0; i < itemCount; i++)
                {
                    // Writing through Items skips SetItem, so no Replace event is raised for each
                    // position.
                    this.Items[i] = items[i];
                }
                // Raised when the using block ends, or later if an outer deferral scope is still
                // open.
                this._pendingChangedEvent = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            }
        }


        /// <summary>
        /// While deferred, the first change is kept as it is and any further change turns the
        /// pending event into Reset.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_deferLevel == 0)
                base.OnCollectionChanged(e);
            else
                _pendingChangedEvent = (_pendingChangedEvent != null) ? CheckPendingEvent(e) : e;
        }

        /// <summary>
        /// Any two changes merge into Reset, whatever their actions, because listeners must then
        /// re-read the whole list.
        /// </summary>
        NotifyCollectionChangedEventArgs CheckPendingEvent(NotifyCollectionChangedEventArgs e)
        {
            return new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
        }
    }
}
