using System.Collections.Generic;

namespace Galbemex.UI.WPF.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds the entries of other whose keys the dictionary does not hold yet.
        /// </summary>
        public static void Append<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IDictionary<TKey, TValue> other)
        {
            foreach (var pair in other)
            {
                if (!dictionary.ContainsKey(pair.Key))
                    dictionary.Add(pair.Key, pair.Value);
            }
        }
    }
}
