using System.Windows.Threading;
using System;

namespace Galbemex.UI.WPF.Utils
{
    /// <summary>
    /// DelayedExecutor is mostly used to move some processing (like saving project file) to separate thread with a predefined delay (say 1s).
    /// It delays executing action until operation cannot be de-queued but not further than predefined delay since it has been queued!
    /// </summary>
    public class DelayedExecutor
    {
        System.Timers.Timer _delayTimer;
        Action _pendingAction;
        DateTime _timeSinceStartExecute;
        bool _executionCanceled;
        Dispatcher _dispatcher;
        
        /// <summary>
        /// DelayedExecutor is mostly used to move some processing (like saving project file) to separate thread with a predefined delay (say 1s).
        /// It delays executing action until operation cannot be de-queued but not further than predefined delay since it has been queued!
        /// </summary>
        public DelayedExecutor(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _delayTimer = new System.Timers.Timer();
            _delayTimer.Elapsed += new System.Timers.ElapsedEventHandler(_delayTimer_Elapsed);
        }

        public int Delay { get; set; }

        /// <summary>
        /// Starts delayed executions of an Action.
        /// </summary>
        /// <param name="action"></param>
        public void Execute(Action action)
        {
            _pendingAction = action;
            _executionCanceled = false;
            

            if (Delay > 0)
            {
                if (!_delayTimer.Enabled)
                {
                    _delayTimer.Interval = 100;
                    _delayTimer.Enabled = true;
                    _delayTimer.Start();
                }
                _timeSinceStartExecute = DateTime.Now;
            }
            else
            {
                _pendingAction();
            }
        }

        public void CancelExecution()
        {
            _executionCanceled = true;
        }


        private void _delayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if ((DateTime.Now - _timeSinceStartExecute).TotalMilliseconds > Delay || _executionCanceled)
            {
                _delayTimer.Stop();
                if (!_executionCanceled)
                {
                    ExecuteAction();
                }
            }
        }

        private void ExecuteAction()
        {
            if (_dispatcher != null)
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Background, _pendingAction);
            }
            else
            {
                _pendingAction();
            }
        }
    }
}
