/*
 * Backs a confirmation dialog: title, question and message are plain properties, and the confirm
 * command marks the given window accepted and closes it.
 */
using System.Windows;

namespace Galbemex.UI.WPF
{
    public class ConfirmationModel
    {
        private Window _window;
        private ActionCommand _confirmCommand;

        public ConfirmationModel(Window window)
        {
            this._window = window;
            this._confirmCommand = new ActionCommand(OnConfirmExecuted);
        }

        public string Title { get; set; }

        public string Question { get; set; }

        public string Message { get; set; }

        public ActionCommand ConfirmCommand
        {
            get { return this._confirmCommand; }
        }

        public void OnConfirmExecuted()
        {
            // The window is kept in a local because the field is cleared before Close is called.
            Window target = this._window;
            this._window.DialogResult = true;
            this._window = null;
            target.Close();
        }
    }
}
