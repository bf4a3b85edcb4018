/*
 * Pairs a group's name with its item count as an immutable value. A null name or a negative count
 * is rejected at construction, so every instance holds a usable key and a count of zero or more.
 */
using System;

namespace Galbemex.UI.Data
{
    /// <summary>
    /// Represents a key-value pair for the name and number of items in a group.
    /// </summary>
    public class GroupNameCountPair
    {
        /// <summary>
        /// Gets the group name (key) for the pair.
        /// </summary>
        public object Name { get; private set; }

        /// <summary>
        /// Gets the number of items in the group (value) for the pair.
        /// </summary>
        public int ItemCount { get; private set; }

        /// <summary>
        /// Creates a new <see cref="GroupNameCountPair"/> instance with the specified name and number of items in the group.
        /// </summary>
        /// <param name="name">The group name (key) for the object.</param>
        /// <param name="itemCount">The number of items in the group (value) for the object.</param>
        public GroupNameCountPair(object name, int itemCount)
        {
            // The name may be any non-null object, since group names need not be strings.
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // A count of zero passes, so an empty group can still be described by name.
            if (itemCount < 0)
            {
                throw new ArgumentOutOfRangeException("itemCount", "The specified item count must be greater than or equal to zero.");
            }

            Name = name;
            ItemCount = itemCount;
        }
    }
}
