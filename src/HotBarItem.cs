/*
 * An item of a HotBar. It reports expanding, collapsing, checking and unchecking to the Handle
 * methods of the HotBar that holds it. A checked item is not hit-testable until it is unchecked.
 */
using System.Windows;
using System.Windows.Controls;

using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class HotBarItem : MenuItem
    {
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(
                "IsExpanded",
                typeof(bool),
                typeof(HotBarItem),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsExpandedChanged));

        static HotBarItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HotBarItem), new FrameworkPropertyMetadata(typeof(HotBarItem)));
        }

        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        private HotBar ParentHotBar
        {
            get { return TreeHelper.FindVisualParent<HotBar>(this, true); }
        }

        private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (HotBarItem)d;
            var hotBar = item.ParentHotBar;
            if (hotBar == null)
                return;
            if ((bool)e.NewValue)
                hotBar.HandleItemExpanded(item);
            else
                hotBar.HandleItemUnexpanded(item);
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            IsHitTestVisible = false;
            var hotBar = ParentHotBar;
            if (hotBar != null)
                hotBar.HandleItemSelected(this);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            var hotBar = ParentHotBar;
            if (hotBar != null)
                hotBar.HandleItemUnselected(this);
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is HotBarItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new HotBarItem();
        }
    }

    /// <summary>
    /// How many groups of a HotBar may be expanded at once.
    /// </summary>
    public enum ExpandMode
    {
        ZeroOrOne,
        ZeroOrMore
    }
}
