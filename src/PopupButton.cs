/*
 * Shows a header button with a drop-down that opens and closes through the IsMenuOpen dependency
 * property. Setting IsMenuOpen to true captures the mouse for the control's whole subtree and,
 * when FocusContentOnOpen is set, queues focus into Content. Setting it to false releases that
 * capture and returns focus to Header. The Down key and, with OpenOnHover, the pointer entering
 * both open the drop-down. Escape, loss of focus, a click outside while captured, capture moving
 * outside any PopupButton, the pointer leaving in hover mode and the control being hidden all
 * close it. The placement, offset, alignment and height properties are stored values with no logic
 * in this class.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Galbemex.UI.WPF.Utils;

#pragma warning disable 1591

namespace Galbemex.UI.WPF
{
    public class PopupButton : HeaderedContentControl
    {
        #region Constructor

        /// <summary>
        /// Registers every dependency property before any instance exists. The MouseDown class
        /// handler passes handledEventsToo as true, so it runs even after a child has handled the
        /// click. The LostMouseCapture handler runs only for unhandled events.
        /// </summary>
        static PopupButton()
        {
            ButtonStyleProperty = DependencyProperty.Register("ButtonStyle", typeof(Style), typeof(PopupButton));

            DropDownPlacementProperty = DependencyProperty.Register(
                "DropDownPlacement", typeof(PlacementMode), typeof(PopupButton),
                new UIPropertyMetadata(PlacementMode.Bottom));

            DropDownVerticalOffsetProperty = DependencyProperty.Register(
                "DropDownVerticalOffset", typeof(double), typeof(PopupButton),
                new UIPropertyMetadata(0.0));

            DropDownHorizontalOffsetProperty = DependencyProperty.Register(
                "DropDownHorizontalOffset", typeof(double), typeof(PopupButton),
                new UIPropertyMetadata(0.0));

            DropDownHorizontalAlignmentProperty = DependencyProperty.Register(
                "DropDownHorizontalAlignment", typeof(HorizontalAlignment), typeof(PopupButton),
                new UIPropertyMetadata(HorizontalAlignment.Left));

            DropDownVerticalAlignmentProperty = DependencyProperty.Register(
                "DropDownVerticalAlignment", typeof(VerticalAlignment), typeof(PopupButton),
                new UIPropertyMetadata(VerticalAlignment.Bottom));

            MaxDropDownHeightProperty = DependencyProperty.Register(
                "MaxDropDownHeight", typeof(double), typeof(PopupButton),
                new FrameworkPropertyMetadata(SystemParameters.PrimaryScreenHeight / 2));

            FocusContentOnOpenProperty = DependencyProperty.Register(
                "FocusContentOnOpen", typeof(bool), typeof(PopupButton), 
                new FrameworkPropertyMetadata(true));

            OpenOnHoverProperty = DependencyProperty.Register(
                "OpenOnHover", typeof(bool), typeof(PopupButton));

            // Two-way binding by default means calls to Open and Close write back to a bound
            // source. Every change runs through OnIsMenuOpenChanged.
            IsMenuOpenProperty = DependencyProperty.Register(
                "IsMenuOpen", typeof(bool), typeof(PopupButton),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsMenuOpenChanged));

            // Points the default style key at PopupButton, so the theme style for this type
            // applies rather than the one for HeaderedContentControl.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupButton), new FrameworkPropertyMetadata(typeof(PopupButton)));

            EventManager.RegisterClassHandler(typeof(PopupButton), Mouse.MouseDownEvent, new MouseButtonEventHandler(OnMouseButtonDown), true);
            EventManager.RegisterClassHandler(typeof(PopupButton), Mouse.LostMouseCaptureEvent, new MouseEventHandler(OnLostMouseCapture));
        }

        private static void HandleLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement && e.OriginalSource != sender)
            {
                Mouse.Capture((PopupButton) sender, CaptureMode.SubTree);
            }
        }

        #endregion

        public Style ButtonStyle
        {
            get => (Style) GetValue(ButtonStyleProperty);
            set => SetValue(ButtonStyleProperty, value);
        }

        public PlacementMode DropDownPlacement
        {
            get => (PlacementMode) GetValue(DropDownPlacementProperty);
            set => SetValue(DropDownPlacementProperty, value);
        }

        public double DropDownVerticalOffset
        {
            get => (double) GetValue(DropDownVerticalOffsetProperty);
            set => SetValue(DropDownVerticalOffsetProperty, value);
        }

        public double DropDownHorizontalOffset
        {
            get => (double) GetValue(DropDownHorizontalOffsetProperty);
            set => SetValue(DropDownHorizontalOffsetProperty, value);
        }

        public HorizontalAlignment DropDownHorizontalAlignment
        {
            get => (HorizontalAlignment)GetValue(DropDownHorizontalAlignmentProperty);
            set => SetValue(DropDownHorizontalAlignmentProperty, value);
        }

        public VerticalAlignment DropDownVerticalAlignment
        {
            get => (VerticalAlignment)GetValue(DropDownVerticalAlignmentProperty);
            set => SetValue(DropDownVerticalAlignmentProperty, value);
        }

        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Layout")]
        [System.ComponentModel.TypeConverter(typeof(LengthConverter))]
        public double MaxDropDownHeight
        {
            get => (double)GetValue(MaxDropDownHeightProperty);
            set => SetValue(MaxDropDownHeightProperty, value);
        }

        public bool FocusContentOnOpen
        {
            get => (bool) GetValue(FocusContentOnOpenProperty);
            set => SetValue(FocusContentOnOpenProperty, value);
        }

        public bool OpenOnHover
        {
            get => (bool)GetValue(OpenOnHoverProperty);
            set => SetValue(OpenOnHoverProperty, value);
        }

        public bool IsMenuOpen
        {
            get => (bool) GetValue(IsMenuOpenProperty);
            set => SetValue(IsMenuOpenProperty, value);
        }

        private static void OnIsMenuOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var popupButton = (PopupButton) d;

            if ((bool)e.NewValue)
            {
                // Subtree capture still lets descendants get mouse input. A click anywhere else is
                // routed to this control with the control itself as the original source, which
                // OnMouseDown uses to close.
                Mouse.Capture(popupButton, CaptureMode.SubTree);

                if (popupButton.FocusContentOnOpen)
                {
                    // Background priority runs the focus move after pending layout and render
                    // work, when the freshly opened content can take focus.
                    popupButton.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(popupButton.FocusContent));
                }
            }
            else
            {
                // Capture is released only if this control still holds it, so closing doesn't take
                // capture away from another element.
                if (Mouse.Captured == popupButton)
                {
                    Mouse.Capture(null);
                }

                // Focus returns to Header only when it was somewhere inside this control, so
                // closing never pulls focus away from an unrelated element.
                if (popupButton.IsKeyboardFocusWithin)
                {
                    popupButton.FocusHeader();
                }
            }
        }

        /// <summary>
        /// When focus is outside the control, the first click moves it to the first focusable
        /// descendant and marks the event handled. Later handlers that skip handled events then
        /// ignore that click.
        /// </summary>
        private static void OnMouseButtonDown(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            var popupButton = (PopupButton) sender;

            if (!popupButton.IsKeyboardFocusWithin)
            {
                popupButton.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                mouseButtonEventArgs.Handled = true;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // When the template has no PART_Popup, _popup stays null and OnMouseMove treats the
            // pointer as not over the popup.
            _popup = Template.FindName("PART_Popup", this) as Popup;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);

            // Focus moving out while the pointer is still over the control doesn't close it. Only
            // losing both focus and the pointer does.
            if (!IsKeyboardFocusWithin && !IsMouseOver)
            {
                Close();
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            if (OpenOnHover && !IsMenuOpen)
            {
                Open();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (OpenOnHover && IsMenuOpen)
            {
                // The popup content sits in a separate visual tree, so its IsMouseOver is checked
                // apart from the hit test below.
                bool mouseOverPopup = _popup != null && _popup.IsMouseOver;
                // While the control is captured it keeps getting move events outside its bounds,
                // where InputHitTest returns null. For example, moving from the header into the
                // popup gives a null hit test but mouseOverPopup is true, so the drop-down stays
                // open. Moving past both closes it.
                if (InputHitTest(e.GetPosition(this)) == null && !mouseOverPopup)
                {
                    Close();
                }
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            // Under subtree capture, only a click outside the control arrives with the control
            // itself as the source. Clicks on children carry their own element as the source.
            if (e.OriginalSource == this && Mouse.Captured == this)
            {
                Close();
            }
        }

        private static void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            var popupButton = (PopupButton) sender;

            // Does nothing while this control still holds capture, for example when a descendant's
            // loss of capture bubbles up after capture has already come back here.
            if (Mouse.Captured != popupButton)
            {
                if (e.OriginalSource == popupButton)
                {
                    // The control itself lost capture. It stays open only when the new holder lies
                    // inside some PopupButton, as with a nested one.
                    if (Mouse.Captured == null ||
                        TreeHelper.FindVisualParent<PopupButton>(Mouse.Captured as UIElement) == null)
                    {
                        // reject focus if captured element is not inside of a PopupButton
                        popupButton.Close();
                    }
                }
                else
                {
                    // A descendant lost capture. If the descendant is still under a PopupButton
                    // and nothing holds capture while open, capture is taken back so outside
                    // clicks are still detected. Marking the event handled stops ancestors
                    // reacting to it.
                    if (TreeHelper.FindVisualParent<PopupButton>(e.OriginalSource as UIElement) != null)
                    {
                        // Restore mouse capture when original source is still a child of a PopupButton
                        if (Mouse.Captured == null && popupButton.IsMenuOpen)
                        {
                            Mouse.Capture(popupButton, CaptureMode.SubTree);
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        // close almost all other cases
                        popupButton.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Down is read on the preview pass so it is seen before the content can use it. When
        /// closed, it opens the drop-down and is marked handled. When open, it moves focus into
        /// Content if focus isn't already there and stays unhandled, so the content still receives
        /// it.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            switch (e.Key)
            {
                case Key.Down:
                    if (!IsMenuOpen)
                    {
                        Open();
                        e.Handled = true;
                    }
                    else
                    {
                        if (Content is UIElement content && !content.IsKeyboardFocusWithin)
                        {
                            FocusContent();
                        }
                    }
                    break;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            switch (e.Key)
            {
                // Escape is read on the bubbling pass, so an element inside that handles Escape
                // first stops the close.
                case Key.Escape:
                    Close();
                    break;
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Hidden and Collapsed both close, which releases capture held by a control that can
            // no longer be seen.
            if (e.Property == VisibilityProperty && Visibility != Visibility.Visible)
            {
                Close();
            }
        }

        private void ToggleOpenState()
        {
            if (IsMenuOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// SetCurrentValue changes the effective value without replacing a binding or local value
        /// on IsMenuOpen. Setting it to true while already true raises no change callback.
        /// </summary>
        public void Open() => SetCurrentValue(IsMenuOpenProperty, true);

        public void Close()
        {
            if (IsMenuOpen)
            {
                SetCurrentValue(IsMenuOpenProperty, false);
            }
        }

        /// <summary>
        /// Only Content that is a UIElement can take focus. For data content, for example a string,
        /// nothing is focused.
        /// </summary>
        private void FocusContent()
        {
            if (Content is UIElement uiElement)
            {
                uiElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }

        private void FocusHeader()
        {
            if (Header is UIElement uiElement)
            {
                uiElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }

        #region Fields

        public static readonly DependencyProperty ButtonStyleProperty;
        public static readonly DependencyProperty DropDownPlacementProperty;
        public static readonly DependencyProperty DropDownVerticalOffsetProperty;
        public static readonly DependencyProperty DropDownHorizontalOffsetProperty;
        public static readonly DependencyProperty DropDownHorizontalAlignmentProperty;
        public static readonly DependencyProperty DropDownVerticalAlignmentProperty;
        public static readonly DependencyProperty MaxDropDownHeightProperty;
        public static readonly DependencyProperty FocusContentOnOpenProperty;
        public static readonly DependencyProperty OpenOnHoverProperty;
        public static readonly DependencyProperty IsMenuOpenProperty;
        /// <summary>
        /// The template's PART_Popup, or null when the template has none. It is used only for the
        /// hover-close check.
        /// </summary>
        private Popup _popup;

        #endregion
    }
}
