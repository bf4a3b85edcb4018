/*
 * Static search helpers for the WPF trees. The FindParent overloads walk up the logical tree. The
 * FindVisualParent overloads walk up the visual tree and step over to the logical parent where the
 * visual chain ends. GetVisualChild and FindChild search a visual subtree depth-first, checking
 * each child and then its descendants before its next sibling. Each method returns null when
 * nothing matches.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Galbemex.UI.WPF.Utils
{
    public class TreeHelper
    {
        /// <summary>
        /// Finds an ancestor of the given type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="element"></param>
        /// <returns></returns>
        public static T FindParent<T>(DependencyObject element) where T : FrameworkElement
        {
            // The search starts at the logical parent, so the element itself is never returned; it
            // ends at the first parent that is not a FrameworkElement, even if a match lies
            // further up.
            var parent = LogicalTreeHelper.GetParent(element) as FrameworkElement;
            while (parent != null)
            {
                if (parent is T)
                    return parent as T;

                parent = LogicalTreeHelper.GetParent(parent) as FrameworkElement;
            }
            return default(T);
        }

        /// <summary>
        /// Finds an ancestor of the given type, and that satisfies a given predicate.
        /// </summary>
        /// <typeparam name="T">The ancestor type to search for.</typeparam>
        /// <param name="element">The element from where to initiate the search.</param>
        /// <param name="predicate">The predicate against which ancestors will be matched.</param>
        /// <param name="stopPredicate"></param>
        /// <returns>The ancestor instance that matches the given type and predicate.</returns>
        public static T FindParent<T>(UIElement element, Func<T, bool> predicate, Func<UIElement, bool> stopPredicate = null) where T : UIElement
        {
            // Unlike the other FindParent overload, this one tests the element itself first.
            var parent = element;
            while (parent != null)
            {
                var typedParent = parent as T;

                if (typedParent != null && predicate(typedParent))
                {
                    return typedParent;
                }
                // The stop test runs after the match test, so a stop element that matches is still
                // returned; otherwise the search ends there without looking above it.
                if (stopPredicate != null && stopPredicate(parent))
                {
                    break;
                }
                else
                {
                    // A logical parent that is not a UIElement ends the search.
                    parent = LogicalTreeHelper.GetParent(parent) as UIElement;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Finds an ancestor of the given type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="element">Element where to start the search for an ancestor of the given type.</param>
        /// <param name="handlePopupRoot">Set to true to handle the popup root as a parent as well.</param>
        /// <returns></returns>
        public static T FindVisualParent<T>(UIElement element, bool handlePopupRoot = true) where T : UIElement
        {
            // The element itself is tested first, so an element of type T returns itself.
            var parent = element;
            while (parent != null)
            {
                var correctlyTyped = parent as T;
                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }

                var currentParent = parent;
                parent = VisualTreeHelper.GetParent(parent) as UIElement;
                // When there is no visual parent, or the visual parent is not a UIElement, as at a
                // popup root, the search continues from the logical parent if handlePopupRoot is
                // set; a logical parent that is not a FrameworkElement still ends it.
                if (parent == null && handlePopupRoot && LogicalTreeHelper.GetParent(currentParent) != null)
                {
                    parent = LogicalTreeHelper.GetParent(currentParent) as FrameworkElement;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Finds an ancestor of the given type, and that satisfies a given predicate.
        /// </summary>
        /// <typeparam name="T">The ancestor type to search for.</typeparam>
        /// <param name="element">The element from where to initiate the search.</param>
        /// <param name="predicate">The predicate against which ancestors will be matched.</param>
        /// <param name="stopPredicate"></param>
        /// <returns>The ancestor instance that matches the given type and predicate.</returns>
        public static T FindVisualParent<T>(UIElement element, Func<T, bool> predicate, Func<UIElement, bool> stopPredicate = null) where T : UIElement
        {
            var parent = element;
            while (parent != null)
            {
                var typedParent = parent as T;

                if (typedParent != null && predicate(typedParent))
                {
                    return typedParent;
                }
                // As in the overload above, the stop test follows the match test; this overload
                // always falls back to the logical parent, with no flag to turn that off.
                if (stopPredicate != null && stopPredicate(parent))
                {
                    break;
                }

                var currentParent = parent;
                parent = VisualTreeHelper.GetParent(parent) as UIElement;
                if (parent == null && LogicalTreeHelper.GetParent(currentParent) != null)
                {
                    parent = LogicalTreeHelper.GetParent(currentParent) as FrameworkElement;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Returns the first child of the given type, traversing the visual tree.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent">The root visual.</param>
        /// <returns></returns>
        public static T GetVisualChild<T>(System.Windows.Media.Visual parent) where T : Visual
        {
            // Only descendants are examined; the root itself is never returned.
            if (parent == null)
                return default(T);

            T child = default(T);

            var numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < numVisuals; i++)
            {
                // Preorder: a child is checked, then its whole subtree, before the next sibling,
                // so if the first child is a Border holding a TextBox and the second child is a
                // TextBox, the TextBox inside the Border is returned.
                var v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                    break;
            }
            return child;
        }

        /// <summary>
        /// Finds a Child of a given item in the visual tree. 
        /// </summary>
        /// <typeparam name="T">Type of children to search for.</typeparam>
        /// <param name="parent">A direct parent of the queried item.</param>
        /// <param name="childName">Name of the child object to find.</param>
        /// <returns>The first parent item that matches the submitted type parameter. 
        /// If not matching item can be found, 
        /// a null parent is being returned.</returns>
        public static T FindChild<T>(DependencyObject parent, string childName)
           where T : DependencyObject
        {
            // Confirm parent is valid. 
            if (parent == null)
                return default(T);

            T foundChild = default(T);

            // All descendants of parent are searched, not only its direct children, and parent
            // itself is never tested.
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                var typedChild = child as T;
                if (typedChild == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    // Names are compared only for FrameworkElements; a T that is not one, or that
                    // has another name, is searched inside instead, so a named match can be found
                    // below a same-typed element.
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                    else
                    {
                        // recursively drill down the tree
                        foundChild = FindChild<T>(child, childName);

                        // If the child is found, break so we do not overwrite the found child. 
                        if (foundChild != null) break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    // With no name given, the first child of type T in preorder is returned.
                    break;
                }
            }

            return foundChild;
        }
    }
}
