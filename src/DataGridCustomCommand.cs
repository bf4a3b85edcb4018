/*
 * Wraps an execute delegate and an optional can-execute delegate as an ICommand, together with a
 * Name that raises change notification and a DataGrid reference for the caller to set.
 */
using System;
using System.Windows.Input;

namespace Galbemex.UI.WPF
{
    public class DataGridCustomCommand : NotificationObject, ICommand
    {
        Action<object> _executed;
        Func<object, bool> _canExecute;
        private string _name;

        /// <summary>
        /// Only executed is required. When canExecute is left null, CanExecute returns true for any
        /// parameter.
        /// </summary>
        public DataGridCustomCommand(Action<object> executed, Func<object, bool> canExecute = null)
        {
            _executed = executed;
            _canExecute = canExecute;
        }

        public System.Windows.Controls.DataGrid DataGrid { get; set; }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public virtual bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute.Invoke(parameter);
        }

        public event EventHandler CanExecuteChanged;

        public virtual void Execute(object parameter)
        {
            // A null action makes Execute do nothing instead of throwing.
            if (_executed != null)
                _executed.Invoke(parameter);
        }
    }
}
