/*
 * Singleton that broadcasts a request to re-read texts. Refresh raises the weak event list first
 * and then the strong event, both with EventArgs.Empty. The weak list receives this instance as
 * the sender, while the strong event receives null.
 */
using System;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF.Localization
{
    internal class TextService
    {
        public static readonly TextService Instance = new TextService();

        private readonly FastSmartWeakEvent<EventHandler> _event = new FastSmartWeakEvent<EventHandler>();

        private TextService()
        {
        }

        /// <summary>
        /// Handlers added here are held in an ordinary delegate field and remain until they are
        /// removed.
        /// </summary>
        public event EventHandler OnRefreshTextsStrong;

        /// <summary>
        /// Add and remove go to _event instead of a delegate field, so these handlers are raised
        /// separately from the strong event.
        /// </summary>
        public event EventHandler OnRefreshTextsWeak
        {
            add { _event.Add(value); }
            remove { _event.Remove(value); }
        }

        public void Refresh()
        {
            _event.Raise(this, EventArgs.Empty);
            var handler = OnRefreshTextsStrong;
            if (handler != null)
            {
                handler(null, EventArgs.Empty);
            }
        }
    }
}
