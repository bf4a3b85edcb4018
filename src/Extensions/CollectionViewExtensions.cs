using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Galbemex.UI.WPF.Extensions
{
    public static class CollectionViewExtensions
    {
        /// <summary>
        /// The element type that the view's source collection declares (T of IEnumerable&lt;T&gt;);
        /// for an untyped source, the type of its first item when useFirstItem is set, else null.
        /// </summary>
        public static Type GetItemType(this ICollectionView collectionView, bool useFirstItem)
        {
            IEnumerable source = collectionView.SourceCollection ?? collectionView;
            var sourceType = source.GetType();
            var enumerableType = new[] { sourceType }.Concat(sourceType.GetInterfaces())
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (enumerableType != null)
            {
                return enumerableType.GetGenericArguments()[0];
            }

            return useFirstItem ? collectionView.GetRepresentativeItemType() : null;
        }

        /// <summary>
        /// The type of the first item that isn't null, or null for an empty collection.
        /// </summary>
        public static Type GetRepresentativeItemType(this ICollectionView collectionView)
        {
            IEnumerable source = collectionView.SourceCollection ?? collectionView;
            var item = source.Cast<object>().FirstOrDefault(i => i != null);
            return item != null ? item.GetType() : null;
        }

        /// <summary>
        /// A new instance of the view's item type, not yet added anywhere; null when the type has no
        /// public parameterless constructor.
        /// </summary>
        public static object CreateNewItem(this ICollectionView collectionView)
        {
            var itemType = collectionView.GetItemType(true);
            if (itemType == null || itemType.IsAbstract || itemType.GetConstructor(Type.EmptyTypes) == null)
            {
                return null;
            }

            return Activator.CreateInstance(itemType);
        }
    }
}
