/*
 * Lets many filter cells share one clear command. Execute runs every registered clear action, and
 * CanExecute is true while at least one registered check returns true. With no checks left, it is
 * false. WPF learns when to ask again through CommandManager.RequerySuggested, not through an
 * event raised here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Clears every filter of a grid: each filter cell adds its own clear action and check, and
    /// the command runs all actions and can run while any check allows it.
    /// </summary>
    public class ClearAllFiltersCommand : ICommand
    {
        private readonly List<Action<object>> _handlers = new List<Action<object>>();
        private readonly List<Func<bool>> _canExecuteHandlers = new List<Func<bool>>();

        public ClearAllFiltersCommand(Action<object> handler, Func<bool> canExecuteHandler)
        {
            AddHandler(handler);
            AddCanExecuteHandler(canExecuteHandler);
        }

        public event EventHandler CanExecuteChanged
        {
            // Because the event is forwarded to RequerySuggested, the command never raises it;
            // CanExecute is queried again whenever WPF suggests a requery.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void AddHandler(Action<object> handler)
        {
            _handlers.Add(handler);
        }

        public void RemoveHandler(Action<object> handler)
        {
            // List.Remove drops only the first delegate equal to the one given.
            _handlers.Remove(handler);
        }

        public void AddCanExecuteHandler(Func<bool> canExecuteHandler)
        {
            _canExecuteHandlers.Add(canExecuteHandler);
        }

        public void RemoveCanExecuteHandler(Func<bool> canExecuteHandler)
        {
            _canExecuteHandlers.Remove(canExecuteHandler);
        }

        public bool CanExecute(object parameter)
        {
            // Stops at the first check that returns true, so later checks may not run.
            return _canExecuteHandlers.Any(h => h());
        }

        public void Execute(object parameter)
        {
            // Iterates over a copy, so a handler that adds or removes handlers does not break the
            // loop.
            foreach (var handler in _handlers.ToList())
            {
                handler(parameter);
            }
        }
    }
}
