using System.Collections;


namespace Galbemex.UI.Data
{
    /// <summary>
    /// The enumerator for the <see cref="VirtualizedCollectionViewBase"/>
    /// </summary>
    public class VirtualizedCollectionViewEnumerator : IEnumerator
    {
        private IEnumerator[] _leafEnumerators;   // MoveNext/Current just delegates to these
        private int _currentEnumeratorIndex;        // the leaf group we're currently enumerating

        private VirtualizedCollectionViewBase _collectionView;
        private object _currentItem;
        private int _linearCount;
        private int _currentIndex;
        /// <summary>
        /// initializes instance
        /// </summary>
        /// <param name="collectionView"></param>
        public VirtualizedCollectionViewEnumerator(VirtualizedCollectionViewBase collectionView)
        {
            this._leafEnumerators = collectionView.GetLeafEnumerators();
            this._collectionView = collectionView;
            this._linearCount = collectionView.Count;
            Reset();
        }

        /// <summary>
        /// Advances the enumerator to the next item of the <see cref="VirtualizedCollectionViewBase"/>.
        /// </summary>
        public bool MoveNext()
        {
            this._currentIndex++;

            if (_currentIndex < this._linearCount)
            {
                this._currentItem = this._collectionView.GetExistingItemAt(this._currentIndex);
                return true;
            }

            this._currentItem = null;
            return false;
        }

        /// <summary>
        /// Sets the enumerator to its initial position, which is before the first element in the collection.
        /// </summary>
        public void Reset()
        {
            this._currentEnumeratorIndex = 0;
            this._currentIndex = -1;
            this._currentItem = null;
            foreach (var leafEnumerator in this._leafEnumerators)
            {
                leafEnumerator.Reset();
            }
        }

        /// <summary>
        /// Gets the current element in the collection.
        /// </summary>
        /// <returns>
        /// The current element in the collection.
        /// </returns>
        public object Current
        {
            get { return this._currentItem; }
        }
    }
}
