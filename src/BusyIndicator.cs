/*
 * Shows a looping progress animation while IsBusyShowing is true, but only after a delay, so short
 * operations don't flash it. A change to the flag queues Show or Hide on the dispatcher. Show has
 * DelayedExecutor run Start after ShowDelay. Start checks the flag again before making the control
 * visible and starting a timer that adds SmallChange to Value every 75 ms, wrapping to Minimum
 * past Maximum. Hide cancels any start that is still waiting and stops the animation, and
 * unloading always stops it.
 */
namespace Galbemex.UI.WPF
{
    using System;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using System.Windows.Threading;
    using Galbemex.UI.WPF.Utils;

    public class BusyIndicator : RangeBase
    {
        public static readonly DependencyProperty ShowDelayProperty;
        public static readonly DependencyProperty IsBusyShowingProperty;

        private DispatcherTimer _animationTimer;
        private DelayedExecutor _showDelay;

        static BusyIndicator()
        {
            ShowDelayProperty = DependencyProperty.Register("ShowDelay", typeof(int), typeof(BusyIndicator), new PropertyMetadata(new PropertyChangedCallback(BusyIndicator.SearchDelayChanged)));
            IsBusyShowingProperty = DependencyProperty.Register("IsBusyShowing", typeof(bool), typeof(BusyIndicator), new FrameworkPropertyMetadata(new PropertyChangedCallback(BusyIndicator.OnIsBusyShowingChanged)));
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(typeof(BusyIndicator)));
        }

        public BusyIndicator()
        {
            // ContextIdle priority lets higher-priority dispatcher work such as layout and input
            // run before animation ticks.
            this._animationTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, this.Dispatcher);
            this._animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);

            this._showDelay = new DelayedExecutor(this.Dispatcher);
            // This default delay applies until ShowDelay is set, since SearchDelayChanged passes
            // each new ShowDelay value on.
            this._showDelay.Delay = 50;

            this.Loaded += HandleLoaded;
            this.Unloaded += HandleUnloaded;
        }   

        private static void SearchDelayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BusyIndicator).SetShowDelay((int)e.NewValue);
        }

        public int ShowDelay
        {
            get
            {
                return (int)this.GetValue(ShowDelayProperty);
            }
            set
            {
                this.SetValue(ShowDelayProperty, value);
            }
        }

        private void SetShowDelay(int newValue)
        {
            this._showDelay.Delay = newValue;
        }

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            this.Stop();
        }

        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            // On load the control is collapsed unless busy display is already requested.
            if (!this.IsBusyShowing)
            {
                this.Stop();
            }
        }

        public bool IsBusyShowing
        {
            get
            {
                return (bool)this.GetValue(IsBusyShowingProperty);
            }
            set
            {
                this.SetValue(IsBusyShowingProperty, value);
            }
        }

        private static void OnIsBusyShowingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BusyIndicator control = (BusyIndicator)d;
            bool isShowing = (bool)e.NewValue;

            // The new value is captured in the closure, so each queued call acts on the value of
            // its own change.
            control.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    if (isShowing)
                    {
                        control.Show();
                    }
                    else
                    {
                        control.Hide();
                    }
                }
            ));
        }

        private void Show()
        {            
            // Start runs only if the delay elapses; Hide cancels it before then.
            this._showDelay.Execute(this.Start);        
        }

        private void Hide()
        {
            this._showDelay.CancelExecution();
            this.Stop();
        }

        private void Stop()
        {
            this._animationTimer.Stop();
            // This unsubscribe pairs with the subscribe in Start, so a Start followed by Stop
            // leaves no tick handler attached.
            this._animationTimer.Tick -= HandleAnimationTick;
            this.Visibility = Visibility.Collapsed;         
        }

        private void Start()
        {
            // The flag is checked again because it may have turned false while the delay was
            // running.
            if (this.IsBusyShowing)
            {
                this.Value = this.Minimum;
                this.Visibility = Visibility.Visible;
                this._animationTimer.Tick += HandleAnimationTick;
                this._animationTimer.Start();
            }
        }

        private void HandleAnimationTick(object sender, EventArgs e)
        {
            // With Minimum 0, Maximum 100 and SmallChange 10, Value steps 0, 10, …, 100, then 110
            // exceeds the maximum and wraps to 0.
            double newValue = this.Value + this.SmallChange;

            if (newValue > this.Maximum)
            {
                newValue = this.Minimum;
            }

            this.Value = newValue;
        }
    }
}
