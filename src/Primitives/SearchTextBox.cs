/*
 * A TextBox that publishes its Text as SearchText only through a DelayedExecutor whose Delay is
 * SearchDelay. Setting SearchText from outside writes Text directly. The UpdatingSearchText flag
 * stops a delayed update's own write to SearchText from being copied back into Text.
 */
using System.Windows;
using System.Windows.Controls;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF.Primitives
{
    public class SearchTextBox : TextBox
    {
        DelayedExecutor _delayedExecutor;

        public SearchTextBox()
        {
            _delayedExecutor = new DelayedExecutor(Dispatcher);
        }
        
        public string SearchText
        {
            get { return (string)GetValue(SearchTextProperty); }
            set { SetValue(SearchTextProperty, value); }
        }

        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register("SearchText", typeof(string), typeof(SearchTextBox),
                new FrameworkPropertyMetadata(OnSearchTextChanged));

        static void OnSearchTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SearchTextBox searchTextBox = (SearchTextBox)d;
            if (!searchTextBox.UpdatingSearchText)
            {
                string newValue = (string)e.NewValue;
                // Setting Text triggers OnTextChanged, which schedules another delayed update that
                // carries the same value back.
                searchTextBox.Text = newValue;
            }
        }

        public static readonly DependencyProperty SearchDelayProperty =
             DependencyProperty.Register("SearchDelay", typeof(int), typeof(SearchTextBox), new PropertyMetadata(SearchDelayChanged));

        static void SearchDelayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SearchTextBox).SetSearchDelay((int)e.NewValue);
        }

        private void SetSearchDelay(int delay)
        {
            this._delayedExecutor.Delay = delay;
        }

        public int SearchDelay
        {
            get { return (int)GetValue(SearchDelayProperty); }
            set { SetValue(SearchDelayProperty, value); }
        }
        protected bool UpdatingSearchText { get;set; }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // Every text change hands the update to the executor instead of setting SearchText at
            // once.
            _delayedExecutor.Execute(UpdateSearchText);
        }

        private void UpdateSearchText()
        {
                if(!UpdatingSearchText)
                {
                    UpdatingSearchText = true;
                    try
                    {
                        // SetCurrentValue changes the value without replacing a binding set on
                        // SearchText, so a two-way binding keeps working.
                        SetCurrentValue(SearchTextProperty, Text);
                    }
                    finally
                    {
                        UpdatingSearchText = false;
                    }
                }
        }
    }
}
