/*
 * Pairs a main action with a drop-down list of item buttons, shown and hidden through IsMenuOpen.
 * Items that are not already ButtonBase are wrapped in a new Button. A Click bubbling from a
 * button whose nearest Panel is the items host closes the list and moves focus back into the
 * control. With HasAnchorItem set, OnApplyTemplate gives the template's ControllerButton a command
 * and content. These come from the control's own Command, or else from the first item. Opening
 * captures the mouse over the subtree and focuses the first item. Losing focus or clicking outside
 * closes the list.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
    public class SplitButton : HeaderedItemsControl

    {
        #region Constructor

        static SplitButton()
        {
            ActionButtonStyleProperty = DependencyProperty.Register("ActionButtonStyle", typeof(Style), typeof(SplitButton));
            DropButtonStyleProperty = DependencyProperty.Register("DropButtonStyle", typeof(Style), typeof(SplitButton));
            SeparatorStyleProperty = DependencyProperty.Register("SeparatorStyle", typeof(Style), typeof(SplitButton));
            // AddOwner reuses the ButtonBase Command and CommandParameter properties, keeping
            // their metadata and names for XAML.
            CommandProperty = ButtonBase.CommandProperty.AddOwner(typeof(SplitButton));
            CommandParameterProperty = ButtonBase.CommandParameterProperty.AddOwner(typeof(SplitButton));

            HasAnchorItemProperty = DependencyProperty.Register(
                "HasAnchorItem", typeof(bool), typeof(SplitButton),
                new UIPropertyMetadata(false));

            IsMenuOpenProperty = DependencyProperty.Register(
                "IsMenuOpen", typeof(bool), typeof(SplitButton),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsMenuOpenChanged));

            IsCheckedProperty = DependencyProperty.Register(
                "IsChecked", typeof(bool), typeof(SplitButton),
                new UIPropertyMetadata(false));

            DropDownPlacementProperty = DependencyProperty.Register(
                "DropDownPlacement", typeof(PlacementMode), typeof(SplitButton),
                new UIPropertyMetadata(PlacementMode.Bottom));


            DefaultStyleKeyProperty.OverrideMetadata(typeof(SplitButton), new FrameworkPropertyMetadata(typeof(SplitButton)));
            // Turning off directional navigation stops arrow keys from moving focus between the
            // elements inside the control.
            KeyboardNavigation.DirectionalNavigationProperty.OverrideMetadata(typeof(SplitButton), new FrameworkPropertyMetadata(KeyboardNavigationMode.None));

            EventManager.RegisterClassHandler(typeof(SplitButton), Mouse.MouseDownEvent, new MouseButtonEventHandler(OnMouseButtonDown), true);
            // Click bubbles up from every button inside, including item containers, so one class
            // handler covers them all.
            EventManager.RegisterClassHandler(typeof(SplitButton), ButtonBase.ClickEvent, new RoutedEventHandler(OnButtonClick));
        }

        #endregion

        public Style ActionButtonStyle
        {
            get => (Style) GetValue(ActionButtonStyleProperty);
            set => SetValue(ActionButtonStyleProperty, value);
        }

        public Style DropButtonStyle
        {
            get => (Style) GetValue(DropButtonStyleProperty);
            set => SetValue(DropButtonStyleProperty, value);
        }

        public Style SeparatorStyle
        {
            get => (Style) GetValue(SeparatorStyleProperty);
            set => SetValue(SeparatorStyleProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand) GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public bool HasAnchorItem
        {
            get => (bool) GetValue(HasAnchorItemProperty);
            set => SetValue(HasAnchorItemProperty, value);
        }

        public bool IsMenuOpen
        {
            get => (bool) GetValue(IsMenuOpenProperty);
            set => SetValue(IsMenuOpenProperty, value);
        }

        private static void OnIsMenuOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var splitButton = (SplitButton) d;

            if ((bool)e.NewValue)
            {
                Mouse.Capture(splitButton, CaptureMode.SubTree);

                // Send priority runs the focus move ahead of other queued work, once the current
                // change has finished. It moves focus only if the items host is visible, since a
                // hidden panel can't take focus.
                splitButton.Dispatcher.BeginInvoke(DispatcherPriority.Send, new DispatcherOperationCallback(arg =>
                {
                    var btn = (SplitButton) arg;
                    if (btn.IsItemsHostVisible)
                    {
                        btn.NavigateToStart();
                    }
                    return null;
                }), splitButton);
            }
            else
            {
                if (Mouse.Captured == splitButton)
                {
                    Mouse.Capture(null);
                }
            }
        }

        public bool IsChecked
        {
            get => (bool) GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public PlacementMode DropDownPlacement
        {
            get => (PlacementMode) GetValue(DropDownPlacementProperty);
            set => SetValue(DropDownPlacementProperty, value);
        }

        private void NavigateToStart()
        {
            var internalPanel = InternalItemsHost;
            if (internalPanel != null)
            {
                // Moves focus to the first focusable element in the items panel, normally the
                // first item button.
                internalPanel.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // _menuController is looked up only once. A later template application keeps the
            // button found the first time.
            if (_menuController == null)
            {
                _menuController = Template.FindName("ControllerButton", this) as Button;

                if (_menuController != null && HasAnchorItem)
                {
                    // Order of sources: the control's own Command, set or bound, then a bound
                    // ItemsSource, then the first entry in Items. The bindings use this control as
                    // their Source, so later changes to Command reach the controller button.
                    if (Command != null || BindingOperations.IsDataBound(this, CommandProperty))
                    {
                        _menuController.SetBinding(Button.CommandProperty, new Binding("Command") {Source = this});
                        _menuController.SetBinding(
                            Button.CommandParameterProperty, new Binding("CommandParameter") {Source = this});

                        _menuController.Content = Header;
                    }
                    else if (BindingOperations.IsDataBound(this, ItemsSourceProperty))
                    {
                        // Data items from ItemsSource are not buttons, so the container for index
                        // 0 is generated. The result is either a new Button from
                        // GetContainerForItemOverride or the item itself if it is a ButtonBase.
                        IItemContainerGenerator generator = ItemContainerGenerator;
                        var generatorPosition = generator.GeneratorPositionFromIndex(0);
                        // Passing true lets the generator return an already realized container at
                        // index 0. Disposing the returned object ends the generation session.
                        using (generator.StartAt(generatorPosition, GeneratorDirection.Forward, true))
                        {
                            var isNewlyRealized = false;
                            ButtonBase generatedButton = generator.GenerateNext(out isNewlyRealized) as ButtonBase;
                            // An empty ItemsSource generates no container, and then nothing is
                            // copied.
                            if (generatedButton == null)
                            {
                                return;
                            }
                            if (isNewlyRealized)
                            {
                                // Only a newly realized container needs preparing, which applies
                                // the item template and bindings. An existing one was prepared
                                // already.
                                generator.PrepareItemContainer(generatedButton);
                            }

                            // These values are copied once rather than bound, so later changes to
                            // the first item don't reach the controller button.
                            _menuController.Content = generatedButton.Content;
                            _menuController.Command = generatedButton.Command;
                            _menuController.CommandParameter = generatedButton.CommandParameter;
                            _menuController.CommandTarget = generatedButton.CommandTarget;
                        }
                    }
                    else if (Items.Count > 0)
                    {
                        // Only a button item has a command to copy.
                        var button = Items[0] as ButtonBase;
                        if (button == null)
                        {
                            return;
                        }
                        _menuController.Content = button.Content;
                        _menuController.Command = button.Command;
                        _menuController.CommandParameter = button.CommandParameter;
                        _menuController.CommandTarget = button.CommandTarget;
                    }
                }
            }
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // When the control itself gets focus, focus is passed on into the controller button.
            if (e.NewFocus == this && _menuController != null)
            {
                _menuController.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);

            // Closes only once focus has left the whole subtree, not when it moves between inner
            // buttons.
            if (!IsKeyboardFocusWithin)
            {
                Close();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // ButtonBase items serve as their own containers. Every other item is wrapped in the
            // new Button below.
            return item is ButtonBase;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new Button();
        }

        private static void OnMouseButtonDown(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            var splitButton = (SplitButton) sender;

            // The same click can both take focus here and close the list below.
            if (!splitButton.IsKeyboardFocusWithin)
            {
                splitButton.Focus();
                mouseButtonEventArgs.Handled = true;
            }

            // Under subtree capture, a click outside the control arrives with the control itself
            // as the original source, so this closes on an outside click.
            if (Mouse.Captured == splitButton && mouseButtonEventArgs.OriginalSource == splitButton)
            {
                splitButton.Close();
            }
        }

        private static void OnButtonClick(object sender, RoutedEventArgs routedEventArgs)
        {
            var splitButton = (SplitButton) sender;
            // The nearest Panel above the clicked element is compared with the items host. For
            // example, a click on an item button inside the host closes the list, while a click on
            // the controller button, which has a different panel above it, does not.
            var itemsPresenter = TreeHelper.FindVisualParent<Panel>(routedEventArgs.OriginalSource as UIElement);
            if (splitButton.InternalItemsHost != null && splitButton.InternalItemsHost == itemsPresenter)
            {
                splitButton.Close();
                // After closing, focus moves to the first focusable element inside the control.
                splitButton.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }

        private void Close()
        {
            if (IsMenuOpen)
            {
                SetCurrentValue(IsMenuOpenProperty, false);
            }
        }

        internal Panel InternalItemsHost
        {
            get
            {
                // Reads ItemsControl's non-public ItemsHost through reflection on each access. The
                // value is null until the template has created the items panel.
                var prop = typeof (ItemsControl).GetProperty("ItemsHost", BindingFlags.NonPublic | BindingFlags.Instance);
                return prop.GetValue(this, null) as Panel;
            }
        }

        private bool IsItemsHostVisible
        {
            get
            {
                var panel = InternalItemsHost;
                return panel != null && panel.IsVisible;
            }
        }

        #region Fields

        public static readonly DependencyProperty ActionButtonStyleProperty;
        public static readonly DependencyProperty DropButtonStyleProperty;
        public static readonly DependencyProperty SeparatorStyleProperty;
        public static readonly DependencyProperty CommandProperty;
        public static readonly DependencyProperty CommandParameterProperty;
        public static readonly DependencyProperty HasAnchorItemProperty;
        public static readonly DependencyProperty IsMenuOpenProperty;
        public static readonly DependencyProperty IsCheckedProperty;
        public static readonly DependencyProperty DropDownPlacementProperty;

        private Button _menuController;

        #endregion
    }
}
