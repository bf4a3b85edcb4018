/*
 * Supplies a dynamic placeholder object: every member lookup on it succeeds and yields another
 * placeholder, and its text is empty. Because of this, binding paths of any depth, such as a.b.c,
 * resolve to blank output instead of failing.
 */
using System.Dynamic;
using System.Linq;

namespace Galbemex.UI.Data
{
    /// <summary>
    /// Represents an empty data item whos property values are empty data items as well.  
    /// </summary>
    /// <remarks>
    /// This class was added to prevent nested data grids from throwing an exception when grouping the data in the grid, where the group names have not been set yet.
    /// </remarks>
    public class EmptyDataItem : DynamicObject
    {
        /// <summary>
        /// Returns an empty data item for the specified member variable name.
        /// </summary>
        /// <param name="binder">Provides information about the dynamic operation where the member is being accessed.</param>
        /// <param name="result">The resulting property value.</param>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // A new instance is returned on every lookup, so a chain of member accesses never ends
            // in null or an error.
            result = new EmptyDataItem();
            return true;
        }

        /// <summary>
        /// Returns an empty string.
        /// </summary>
        public override string ToString()
        {
            return string.Empty;
        }
    }
}
