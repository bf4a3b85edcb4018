/*
 * Captures a snapshot of one view group for callers that request partial data per group: the
 * grouping rule, the property it groups by and the group's name. The constructor copies these once
 * from the group description and the CollectionViewGroup. All three properties are read-only
 * afterward, and only code in the same assembly can create instances.
 */
using System;
using System.ComponentModel;
using System.Windows.Data;

namespace Galbemex.UI.Data
{
    /// <summary>
    /// Provides information about the groups in the original data collection. This data 
    /// may be useful when requesting partial set data for specific groups. 
    /// </summary>
    public class GroupInfo
    {
        #region Public properties

        /// <summary>
        /// Gets the group description.
        /// </summary>
        public GroupDescription GroupDescription { get; private set; }

        /// <summary>
        /// Gets the group's value. For a root level group, this is the name of the group as 
        /// defined with a <see cref="PropertyGroupDescription"/>. For a child-group, this is 
        /// the group value of its parent group. For instance, if grouping items by people and 
        /// then by items sold, and you select the Fred's <see cref="GroupInfo"/>, its value will 
        /// be "Fred", not "Fred sold 12 items".
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// Gets the name of the property associated with this group.
        /// </summary>
        public string PropertyName { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupInfo"/> class. 
        /// </summary>
        /// <param name="groupDescription">Corresponds to the item in the <see cref="INotifyCollectionChanged.NewItems"/> or 
        /// <see cref="INotifyCollectionChanged.OldItems"/> collection of the event argument.</param>
        /// <param name="collectionViewGroup">The <see cref="CollectionViewGroup"/> instance associated with 
        /// a data group in the <see cref="CollectionView"/>.</param>
        internal GroupInfo(GroupDescription groupDescription, CollectionViewGroup collectionViewGroup)
        {
            // Both arguments are required, because the property name and the value are derived
            // from them immediately below.
            if (groupDescription == null)
            {
                throw new ArgumentNullException("groupDescription");
            }

            if (collectionViewGroup == null)
            {
                throw new ArgumentNullException("collectionViewGroup");
            }

            GroupDescription = groupDescription;
            // The property name is resolved by VirtualizedCollectionViewBase from the description;
            // this class does not inspect the description itself.
            PropertyName = VirtualizedCollectionViewBase.GetPropertyNameFromGroupDescription(groupDescription);
            // Value holds the same reference the group exposed as Name at construction; it is read
            // once and not refreshed afterward.
            Value = collectionViewGroup.Name;
        }

        #endregion
    }
}
