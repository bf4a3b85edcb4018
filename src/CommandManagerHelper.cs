/*
 * Keeps CanExecuteChanged handlers in a list of weak references, so the list alone does not keep
 * their targets alive. Every walk over the list goes through AliveHandlers, which prunes collected
 * entries in place and returns strong references to the rest. The live handlers are then called
 * directly or subscribed to and unsubscribed from CommandManager.RequerySuggested. All methods
 * except AddWeakReferenceHandler do nothing on a null list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Keeps CanExecuteChanged handlers as weak references and hands them to
    /// CommandManager.RequerySuggested or calls them directly.
    /// </summary>
    internal static class CommandManagerHelper
    {
        internal static void CallWeakReferenceHandlers(List<WeakReference> handlers, object sender)
        {
            if (handlers == null)
                return;
            foreach (var handler in AliveHandlers(handlers))
                handler(sender, EventArgs.Empty);
        }

        internal static void AddHandlersToRequerySuggested(List<WeakReference> handlers)
        {
            if (handlers == null)
                return;
            foreach (var handler in AliveHandlers(handlers))
                CommandManager.RequerySuggested += handler;
        }

        internal static void RemoveHandlersFromRequerySuggested(List<WeakReference> handlers)
        {
            if (handlers == null)
                return;
            foreach (var handler in AliveHandlers(handlers))
                CommandManager.RequerySuggested -= handler;
        }

        /// <summary>
        /// The list is passed by ref so it can be created on first add; a size of zero or less
        /// gives a list of default capacity.
        /// </summary>
        internal static void AddWeakReferenceHandler(ref List<WeakReference> handlers, EventHandler handler, int defaultListSize)
        {
            if (handlers == null)
                handlers = defaultListSize > 0 ? new List<WeakReference>(defaultListSize) : new List<WeakReference>();
            handlers.Add(new WeakReference(handler));
        }

        internal static void RemoveWeakReferenceHandler(List<WeakReference> handlers, EventHandler handler)
        {
            if (handlers == null)
                return;
            // Delegate equality compares target and method, so every entry equal to the handler
            // goes, along with any collected entries.
            handlers.RemoveAll(reference => reference.Target == null || (EventHandler)reference.Target == handler);
        }

        /// <summary>
        /// Drops the collected handlers and returns the live ones.
        /// </summary>
        private static List<EventHandler> AliveHandlers(List<WeakReference> handlers)
        {
            var alive = new List<EventHandler>();
            // One pass both removes dead references and gathers the live handlers.
            handlers.RemoveAll(reference =>
            {
                var handler = reference.Target as EventHandler;
                if (handler == null)
                    return true;
                alive.Add(handler);
                return false;
            });
            return alive;
        }
    }
}
