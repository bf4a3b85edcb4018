/*
 * One queued count or range request of a virtualized view. QueueQuery starts it on the view's
 * dispatcher (or at once), the data provider answers from a worker thread with EndQuery, or with
 * AbortQuery and Error, and each outcome is handed back to the view's thread. Once disposed, the
 * request reports nothing more.
 */
using System;
using System.Windows.Threading;

namespace Galbemex.UI.Data
{
    public class AsyncQueryInfo : IDisposable
    {
        private readonly Dispatcher _dispatcher;
        private readonly Action<AsyncQueryInfo> _beginQuery;
        private readonly Action<AsyncQueryInfo> _abortQuery;
        private readonly Action<AsyncQueryInfo, object[]> _endQuery;
        private readonly Action<AsyncQueryInfo> _queryError;
        private readonly Action<AsyncQueryInfo> _aborted;
        private volatile bool _shouldAbort;
        private volatile bool _isDisposed;
        private string _error;

        public AsyncQueryInfo(Dispatcher dispatcher, Action<AsyncQueryInfo> beginQuery, Action<AsyncQueryInfo> abortQuery,
            Action<AsyncQueryInfo, object[]> endQuery, Action<AsyncQueryInfo> queryError, Action<AsyncQueryInfo> aborted,
            int startIndex, int requestedItemsCount)
        {
            _dispatcher = dispatcher;
            _beginQuery = beginQuery;
            _abortQuery = abortQuery;
            _endQuery = endQuery;
            _queryError = queryError;
            _aborted = aborted;
            StartIndex = startIndex;
            RequestedItemsCount = requestedItemsCount;
        }

        public int StartIndex { get; private set; }

        public int RequestedItemsCount { get; private set; }

        public bool ShouldAbort => _shouldAbort;

        /// <summary>
        /// Setting the message of a failed query reports the failure.
        /// </summary>
        public string Error
        {
            get { return _error; }
            set
            {
                _error = value;
                Post(() => _queryError(this));
            }
        }

        /// <summary>
        /// Begins the query later on the dispatcher's queue, or at once when queue is false.
        /// </summary>
        public void QueueQuery(bool queue)
        {
            if (queue)
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Begin));
            }
            else
            {
                Begin();
            }
        }

        private void Begin()
        {
            if (_isDisposed)
            {
                return;
            }

            if (_shouldAbort)
            {
                _aborted(this);
            }
            else
            {
                _beginQuery(this);
            }
        }

        public void AbortQuery()
        {
            if (_shouldAbort)
            {
                return;
            }

            _shouldAbort = true;
            Post(() => _abortQuery(this));
        }

        public void EndQuery(object[] results)
        {
            Post(() =>
            {
                if (_shouldAbort)
                {
                    _aborted(this);
                }
                else
                {
                    _endQuery(this, results);
                }
            });
        }

        private void Post(Action action)
        {
            Action report = () =>
            {
                if (!_isDisposed)
                {
                    action();
                }
            };

            if (_dispatcher.CheckAccess())
            {
                report();
            }
            else
            {
                _dispatcher.BeginInvoke(report);
            }
        }

        public void Dispose()
        {
            _isDisposed = true;
        }
    }
}
