/*
 * Helpers that locate a TreeViewItem within its tree by walking container ownership with
 * ItemsControlFromItemContainer. They find its parent item, its owning TreeView, its position
 * among siblings, its depth, and whether each ancestor is the last child of its own parent. The
 * tree-line converters combine GetSubLevel and GetParentLastSiblingStatus with the sibling tests
 * to decide which connector lines to draw for an item.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    public static class TreeViewExtensions
    {
        public static TreeViewItem GetParentTreeViewItem(this TreeViewItem tvi)
        {
            // Returns null for a top-level item, whose owner is the TreeView rather than another
            // item.
            return ItemsControl.ItemsControlFromItemContainer(tvi) as TreeViewItem;
        }

        public static TreeView GetParentTreeView(this TreeViewItem tvi)
        {
            TreeView parentTree = ItemsControl.ItemsControlFromItemContainer(tvi) as TreeView;
            TreeViewItem current = tvi;

            // Climbs one item at a time until an owner turns out to be a TreeView or the climb
            // runs out of parent items.
            while (parentTree == null && current != null)
            {
                current = current.GetParentTreeViewItem();
                parentTree = ItemsControl.ItemsControlFromItemContainer(current) as TreeView;
            }
            return parentTree;
        }

        public static bool IsOnlySibling(this TreeViewItem tvi)
        {
            TreeViewItem parentTvi = tvi.GetParentTreeViewItem();
            // With no parent item, the siblings are the TreeView's top-level items; an item found
            // in no tree counts as not an only sibling.
            if (parentTvi == null)
            {
                TreeView parentTree = tvi.GetParentTreeView();
                if (parentTree == null)
                {
                    return false;
                }
                return parentTree.Items.Count == 1;
            }
            else return parentTvi.Items.Count == 1;
        }

        public static bool IsFirstSibling(this TreeViewItem tvi)
        {
            TreeViewItem parentTvi = tvi.GetParentTreeViewItem();
            if (parentTvi == null)
            {
                TreeView parentTree = tvi.GetParentTreeView();
                
                if (parentTree == null) 
                { 
                    return false; 
                }

                // When the tree holds TreeViewItem objects directly, the container itself is
                // compared. When it holds data items, the header text is compared with the data
                // item's text, so a later sibling whose text equals the first one's also returns
                // true.
                if(parentTree.Items[0] is TreeViewItem)
                {
                    return tvi.Equals(parentTree.Items[0]);
                }
                else
                {
                    return tvi.Header.ToString() == parentTree.Items[0].ToString();
                }
            }
            else
            {
                if (parentTvi.Items[0] is TreeViewItem)
                {
                    return tvi.Equals(parentTvi.Items[0]);
                }
                else
                {
                    return tvi.Header.ToString() == parentTvi.Items[0].ToString();
                }
            }
        }

        public static bool IsLastSibling(this TreeViewItem tvi)
        {
            TreeViewItem parentTvi = tvi.GetParentTreeViewItem();
            if (parentTvi == null)
            {
                TreeView parentTree = tvi.GetParentTreeView();
                if (parentTree == null)
                {
                    return false;
                }

                // Same comparison as IsFirstSibling, applied to the last entry of the owner's
                // Items.
                int index = parentTree.Items.Count - 1;

                if (parentTree.Items[index] is TreeViewItem)
                {
                    return tvi.Equals(parentTree.Items[index]);
                }
                else
                {
                    return tvi.Header.ToString() == parentTree.Items[index].ToString();
                }
            }
            else
            {
                int index = parentTvi.Items.Count - 1;
                if (parentTvi.Items[index] is TreeViewItem)
                {
                    return tvi.Equals(parentTvi.Items[index]);
                }
                else
                {
                    return tvi.Header.ToString() == parentTvi.Items[index].ToString();
                }
            }
        }

        public static Dictionary<int, bool> GetParentLastSiblingStatus(this TreeViewItem tvi)
        {
            int subLevel = GetSubLevel(tvi);
            // Keys run from depth minus one for the immediate parent down to 0 for the top-level
            // ancestor. For an item at depth 2, the parent is stored under 1 and the grandparent
            // under 0, and a top-level item gets an empty dictionary.
            Dictionary<int, bool> lastSiblingStatus = new Dictionary<int, bool>(subLevel);

            TreeViewItem parentTvi = tvi.GetParentTreeViewItem();

            while (parentTvi != null)
            {
                subLevel--;
                lastSiblingStatus.Add(subLevel, parentTvi.IsLastSibling());
                parentTvi = parentTvi.GetParentTreeViewItem();
            }

            return lastSiblingStatus;
        }

        public static int GetSubLevel(this TreeViewItem tvi)
        {
            int subLevel = 0;
            // Counts TreeViewItem owners only, so top-level items are at level 0 and their
            // children at level 1.
            TreeViewItem parentTvi = ItemsControl.ItemsControlFromItemContainer(tvi) as TreeViewItem;

            while (parentTvi != null)
            {
                subLevel++;
                parentTvi = ItemsControl.ItemsControlFromItemContainer(parentTvi) as TreeViewItem;
            }
            return subLevel;
        }
    }
}
