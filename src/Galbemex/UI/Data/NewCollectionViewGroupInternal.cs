using System.Windows.Data;

namespace Galbemex.UI.Data
{
    /// <summary>
    /// A group of a view whose groups can be expanded and collapsed from code.
    /// </summary>
    public abstract class NewCollectionViewGroupInternal : CollectionViewGroup
    {
        protected NewCollectionViewGroupInternal(object name) : base(name)
        {
        }

        public abstract bool IsExpanded { get; set; }
    }
}
