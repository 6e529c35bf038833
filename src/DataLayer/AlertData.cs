/*
 * Resolves and stores display names for alert recipients, through one shared SQL-backed data
 * instance created lazily on first use of Instance. RecipientWorker runs a background thread that
 * takes SIP URIs from a blocking queue, asks a supplied lookup callback for each name and writes
 * it through Instance. Initialize must run first: it queues URIs that lack names, stores the
 * callback and starts the thread; ShutDown stops it.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DataLayer
{
    public abstract class AlertData
    {
        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        /// <summary>
        /// _dataSourceType is read only when Instance is first accessed, and Lazy's default mode
        /// runs this factory once even under concurrent access.
        /// </summary>
        private static readonly Lazy<IAlertData> Lazy = new Lazy<IAlertData>(() =>
        {
            switch (_dataSourceType)
            {
                case DataSourceType.SQL:
                    return new MockableAlertData(() => new Data.SqlDataContext());
                default:
                    throw new NotSupportedException("AlertData._dataSourceType = " + _dataSourceType);
            }
        });

        public static IAlertData Instance => Lazy.Value;

        protected AlertData()
        {

        }

        public static class RecipientWorker
        {
            private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            private static readonly BlockingCollection<string> PendingUris = new BlockingCollection<string>(new ConcurrentQueue<string>());
            private static readonly CancellationTokenSource TokenSource = new CancellationTokenSource();

            private static Func<string,string> _lookupFunc;
            private static readonly Thread WorkerThread = new Thread(() =>
            {
                while (_running)
                {
                    try
                    {
                        // Take blocks until a URI arrives; cancelling the token throws
                        // OperationCanceledException, which is swallowed so the loop re-checks
                        // _running.
                        Process(PendingUris.Take(TokenSource.Token));
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                    }
                }
            });
            private static bool _running;

            private static void Process(string sipUri)
            {
                if (sipUri == null)
                    throw new ArgumentNullException(nameof(sipUri));
                if (_lookupFunc == null)
                    throw new InvalidOperationException("AD lookup function not defined");

                var name = _lookupFunc(sipUri);
                // A null name ends processing for this URI with no retry.
                if (name == null)   // lookup failed, done processing
                    return;

                // When the update returns false, the URI is queued again one second later on a
                // continuation, not on the worker thread.
                if (!Instance.SetDisplayName(sipUri,name))  // update returned false, scheduled for retry
                    Task.Delay(TimeSpan.FromSeconds(1))
                        .ContinueWith(task => Enqueue(sipUri));
            }

            public static void Enqueue(string uri)
            {
                // A URI already waiting in the queue is not added a second time.
                if (!PendingUris.Contains(uri))
                    PendingUris.Add(uri);
            }

            /// <param name="lookUpFunc">Callback that will receive a SIP URI and return the Active Directory display name.</param>
            public static void Initialize(Func<string,string> lookUpFunc)
            {
                // Queueing happens before the thread starts, so these URIs are processed first.
                foreach (var uri in Instance.GetNullRecipientDisplayNameUris())
                    PendingUris.Add(uri);

                _lookupFunc = lookUpFunc;
                _running = true;
                WorkerThread.Start();
            }

            public static void ShutDown()
            {
                _running = false;
                TokenSource.Cancel();
                // Waits at most five seconds for the current item to finish.
                WorkerThread.Join(TimeSpan.FromSeconds(5));
            }
        }
    }
}
