/*
 * Wraps a delegate as a WPF command with an optional enable check, and keeps CanExecuteChanged
 * subscribers in a weak-reference list that RaiseCanExecuteChanged notifies on demand. While
 * automatic requery is switched on, the same subscribers are also attached to
 * CommandManager.RequerySuggested, and switching it off detaches them again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Galbemex.UI.WPF
{
    public class ActionCommand : ICommand
    {
        readonly Action<object> _executedParam = null;
        readonly Func<bool> _canExecute = null;
        readonly Action _executed = null;

        /// <summary>
        /// Starts null; the first subscription passes it by ref to the helper, and every other
        /// member hands it over as it stands.
        /// </summary>
        private List<WeakReference> _canExecuteChangedHandlers;

        /// <summary>
        /// False by default, so until it is set, subscribers hear of changes only through
        /// RaiseCanExecuteChanged.
        /// </summary>
        private bool _isAutomaticRequeryEnabled;

        public ActionCommand(Action<object> executed, Func<bool> canExecute = null)
        {
            _executedParam = executed;
            _canExecute = canExecute;
        }

        public ActionCommand(Action executed, Func<bool> canExecute = null)
        {
            _executed = executed;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Each constructor sets just one of the two delegates, so exactly one runs; a null
        /// delegate makes this do nothing.
        /// </summary>
        public void Execute(object parameter)
        {
            if (_executedParam != null)
            {
                _executedParam(parameter);
            }

            if (_executed != null)
            {
                _executed();
            }
        }

        /// <summary>
        /// The parameter is ignored, and with no check supplied the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                AddCanExecuteChangedHandler(value);
            }

            remove
            {
                RemoveCanExecuteChangedHandler(value);
            }
        }

        public bool IsAutomaticRequeryEnabled
        {
            get
            {
                return this._isAutomaticRequeryEnabled;
            }

            set
            {
                // Acting only on a real change keeps existing subscribers from being attached to
                // RequerySuggested twice.
                if (this._isAutomaticRequeryEnabled != value)
                {
                    if (value)
                    {
                        CommandManagerHelper.AddHandlersToRequerySuggested(this._canExecuteChangedHandlers);
                    }
                    else
                    {
                        CommandManagerHelper.RemoveHandlersFromRequerySuggested(this._canExecuteChangedHandlers);
                    }

                    this._isAutomaticRequeryEnabled = value;
                }
            }
        }

        protected void AddCanExecuteChangedHandler(EventHandler value)
        {
            if (this._isAutomaticRequeryEnabled)
            {
                CommandManager.RequerySuggested += value;
            }

            // The handler is recorded whatever the requery flag says, so a later toggle or
            // RaiseCanExecuteChanged still reaches it.
            CommandManagerHelper.AddWeakReferenceHandler(ref this._canExecuteChangedHandlers, value, 2);
        }

        protected void RemoveCanExecuteChangedHandler(EventHandler value)
        {
            if (this._isAutomaticRequeryEnabled)
            {
                CommandManager.RequerySuggested -= value;
            }

            CommandManagerHelper.RemoveWeakReferenceHandler(this._canExecuteChangedHandlers, value);
        }

        public void RaiseCanExecuteChanged()
        {
            CommandManagerHelper.CallWeakReferenceHandlers(this._canExecuteChangedHandlers, this);
        }
    }
}
