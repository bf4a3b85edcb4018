/*
 * Walks a VirtualList by position up to the count taken when enumeration starts. It yields the
 * cached row at each position, or an EmptyDataItem where no row is cached, so it never asks the
 * list to load pages.
 */
namespace Galbemex.UI.Data
{
    using System.Collections;
    using System.Collections.Generic;

    public class VirtualListEnumerator : IEnumerator<object>      
    {
        private VirtualList _virtualList;
        private int _currentIndex;
        private int _virtualCount;

        public VirtualListEnumerator(VirtualList virtualList)
        {
            _virtualList = virtualList;
            // The count is read once here, so later count changes don't alter how far enumeration
            // runs; this read may query CountFunc.
            _virtualCount = virtualList.Count;
            Reset();
        }

        public object Current
        {
            get
            {
                // Before the first MoveNext and after the end, Current is null.
                if (_currentIndex >= 0 && _currentIndex < _virtualCount)
                {
                    return _virtualList.GetExistingItem(_currentIndex);
                }
                else
                {
                    return null;
                }
            }
        }

        public bool MoveNext()
        {
            _currentIndex++;
            return _currentIndex < _virtualCount;
        }

        public void Reset()
        {
            _currentIndex = -1;
        }

        public void Dispose()
        {
            
        }
    }
}
