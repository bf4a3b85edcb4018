/*
 * Keeps a list of handler entries for a delegate type T, holding each instance handler's target
 * through a WeakReference and each static handler as its delegate. Add and Remove split a delegate
 * into its invocation list and add or remove one entry per part, under a lock on the list. Raise
 * takes the same lock, drops the entries whose target has been collected and rebuilds delegates
 * for the rest, then calls them after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Galbemex.UI.WPF.Utils
{
    /// <summary>
    /// An event that holds the targets of its handlers weakly, so a subscriber can be collected
    /// without unsubscribing. Handlers of collected targets are dropped when the event is raised.
    /// </summary>
    public class FastSmartWeakEvent<T> where T : class
    {
        /// <summary>
        /// Either StaticHandler is set, or Target and Method are.
        /// </summary>
        private class Entry
        {
            public WeakReference Target;
            public MethodInfo Method;
            public Delegate StaticHandler;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        public FastSmartWeakEvent()
        {
            if (!typeof(Delegate).IsAssignableFrom(typeof(T)))
                throw new ArgumentException("T must be a delegate type");
        }

        public void Add(T eh)
        {
            var handler = eh as Delegate;
            if (handler == null)
                return;
            lock (_entries)
            {
                foreach (var d in handler.GetInvocationList())
                {
                    _entries.Add(d.Target == null
                        ? new Entry { StaticHandler = d }
                        : new Entry { Target = new WeakReference(d.Target), Method = d.Method });
                }
            }
        }

        public void Remove(T eh)
        {
            var handler = eh as Delegate;
            if (handler == null)
                return;
            lock (_entries)
            {
                foreach (var d in handler.GetInvocationList())
                {
                    // The last matching entry goes, so a handler added twice needs two removals.
                    var index = _entries.FindLastIndex(e => d.Target == null
                        ? Equals(e.StaticHandler, d)
                        : e.Method == d.Method && ReferenceEquals(e.Target.Target, d.Target));
                    if (index >= 0)
                        _entries.RemoveAt(index);
                }
            }
        }

        public void Raise(object sender, EventArgs e)
        {
            var handlers = new List<Delegate>();
            lock (_entries)
            {
                // Handlers are gathered inside the lock and invoked outside it, so a handler may
                // call Add or Remove while the list is not being walked.
                _entries.RemoveAll(entry =>
                {
                    if (entry.StaticHandler != null)
                    {
                        handlers.Add(entry.StaticHandler);
                        return false;
                    }
                    var target = entry.Target.Target;
                    if (target == null)
                        return true;
                    // A new delegate is made on each raise from the live target and the stored
                    // method.
                    handlers.Add(Delegate.CreateDelegate(typeof(T), target, entry.Method));
                    return false;
                });
            }
            foreach (var handler in handlers)
                handler.DynamicInvoke(sender, e);
        }
    }
}
