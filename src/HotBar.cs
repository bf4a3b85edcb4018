/*
 * Menu subclass for a side navigation bar whose internal Handle methods receive HotBarItem
 * instances that report expanding, collapsing, checking and unchecking. It tracks the last
 * expanded item, the last checked item and the top-level group that holds the checked item. In
 * ZeroOrOne mode, expanding a group collapses the previous one, unless that one holds the
 * selection while KeepSelectionVisible is true. Selecting an item unchecks the previous item and
 * keeps the new item's group open. Items that are not already HotBarItem get a HotBarItem
 * container.
 */
using System.Windows;
using System.Windows.Controls;

using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class HotBar : Menu
    {
        /// <summary>
        /// No change callback is registered; the default template shows the items' headers while it is true.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(
                "IsExpanded",
                typeof(bool),
                typeof(HotBar),
                new PropertyMetadata(false));

        /// <summary>
        /// ZeroOrOne is the default, so opening a group collapses the one opened before it.
        /// </summary>
        public static DependencyProperty ExpandModeProperty =
            DependencyProperty.Register(
                "ExpandMode",
                typeof(ExpandMode),
                typeof(HotBar),
                new FrameworkPropertyMetadata(ExpandMode.ZeroOrOne, new PropertyChangedCallback(ExpandModeChanged)));

        /// <summary>
        /// Defaults to true; the wrapper has only a getter, so code changes it through SetValue.
        /// </summary>
        public static DependencyProperty KeepSelectionVisibleProperty =
            DependencyProperty.Register(
                "KeepSelectionVisible",
                typeof(bool),
                typeof(HotBar),
                new FrameworkPropertyMetadata(true, new PropertyChangedCallback(OnKeepSelectionVisibleChanged)));

        public static readonly DependencyProperty OpenWindowsButtonStyleProperty =
            DependencyProperty.Register("OpenWindowsButtonStyle", typeof(Style), typeof(HotBar), new UIPropertyMetadata(null));

        public static readonly DependencyProperty ExpandButtonStyleProperty =
            DependencyProperty.Register("ExpandButtonStyle", typeof(Style), typeof(HotBar), new UIPropertyMetadata(null));

        /// <summary>
        /// Most recently expanded item; cleared when that same item reports it collapsed.
        /// </summary>
        private HotBarItem _lastExpandedItem = null;
        /// <summary>
        /// The single checked item; it is unchecked when another one is selected.
        /// </summary>
        private HotBarItem _lastCheckedItem = null;

        /// <summary>
        /// Top-level header ancestor of the checked item, kept expanded while it holds the
        /// selection.
        /// </summary>
        private HotBarItem _groupWithSelection;

        static HotBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HotBar), new FrameworkPropertyMetadata(typeof(HotBar)));
        }

        public bool IsExpanded
        {
            get { return (bool)this.GetValue(IsExpandedProperty); }
            set { this.SetValue(IsExpandedProperty, value); }
        }

        public ExpandMode ExpandMode
        {
            get { return (ExpandMode)GetValue(ExpandModeProperty); }
            set { SetValue(ExpandModeProperty, value); }
        }

        private static void ExpandModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public bool KeepSelectionVisible
        {
            get { return (bool)GetValue(KeepSelectionVisibleProperty); }
        }

        private static void OnKeepSelectionVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public Style OpenWindowsButtonStyle
        {
            get { return (Style)GetValue(OpenWindowsButtonStyleProperty); }
            set { SetValue(OpenWindowsButtonStyleProperty, value); }
        }

        public Style ExpandButtonStyle
        {
            get { return (Style)GetValue(ExpandButtonStyleProperty); }
            set { SetValue(ExpandButtonStyleProperty, value); }

        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // HotBarItem objects serve as their own containers; any other item is wrapped in a new
            // HotBarItem.
            return item is HotBarItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new HotBarItem();
        }

        internal HotBarItem LastExpandedItem
        {
            get
            {
                return _lastExpandedItem;
            }
        }

        internal HotBarItem LastCheckedItem
        {
            get
            {
                return _lastCheckedItem;
            }
        }

        internal HotBarItem GroupWithSelection
        {
            get
            {
                return _groupWithSelection;
            }
        }

        internal void HandleItemExpanded(HotBarItem item)
        {
            // Expanding the already tracked item changes nothing.
            if ((item != null) && (_lastExpandedItem != item))
            {
                switch (this.ExpandMode)
                {
                    case ExpandMode.ZeroOrOne:
                        if (null != _lastExpandedItem)
                        {
                            // closeAll is false only when the previous item is the selection's
                            // group and KeepSelectionVisible is true; with group A holding the
                            // selection, expanding group B leaves A open in that case and
                            // collapses it otherwise.
                            bool closeAll = (_lastExpandedItem != _groupWithSelection) ||
                                ((_lastExpandedItem == _groupWithSelection) && (this.KeepSelectionVisible == false));
                            _lastExpandedItem.IsExpanded = !closeAll;
                        }
                        break;
                    case ExpandMode.ZeroOrMore:
                        // ZeroOrMore leaves every other group as it is.
                        break;

                }
                // The new item is tracked even when the previous one stayed open, so that previous
                // group is no longer followed.
                _lastExpandedItem = item;
            }
        }

        internal void HandleItemUnexpanded(HotBarItem item)
        {
            // Only a collapse of the tracked item clears the tracking; other collapses are
            // ignored.
            if (_lastExpandedItem == item)
            {
                _lastExpandedItem = null;
            }
        }

        internal void HandleItemSelected(HotBarItem hotBarItem)
        {
            if (null != _lastCheckedItem)
            {
                // Only one item stays checked: the previous one is unchecked and made hit-testable
                // again.
                _lastCheckedItem.IsHitTestVisible = true;
                _lastCheckedItem.IsChecked = false;
            }
            _lastCheckedItem = hotBarItem;

            // The group is the nearest visual ancestor whose Role is TopLevelHeader; it is null
            // for an item outside such a header.
            var parent = Galbemex.UI.WPF.Utils.TreeHelper.FindVisualParent<HotBarItem>(hotBarItem, (HotBarItem p) => p.Role == MenuItemRole.TopLevelHeader);

            if (null != _groupWithSelection)
            {
                // Moving the selection into another group collapses the old group.
                if (parent != _groupWithSelection)
                {
                    _groupWithSelection.IsExpanded = false;
                }
            }

            _groupWithSelection = parent;

            if (null != _groupWithSelection)
            {
                // The group that now holds the selection is opened.
                _groupWithSelection.IsExpanded = true;
            }
        }

        internal void HandleItemUnselected(HotBarItem item)
        {
            item.IsChecked = false;
            item.IsHitTestVisible = true;
            if (item == _lastCheckedItem)
            {
                _lastCheckedItem = null;
            }

            // If the unselected item belonged to the selection's group, that group collapses and
            // is forgotten.
            if (((Galbemex.UI.WPF.Utils.TreeHelper.FindVisualParent<HotBarItem>(item, (HotBarItem p) => p.Role == MenuItemRole.TopLevelHeader)) == _groupWithSelection) &&
                (_groupWithSelection != null))
            {
                _groupWithSelection.IsExpanded = false;
                _groupWithSelection = null;
            }
        }
    }
}
