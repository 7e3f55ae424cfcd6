using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZTerminal
{
    /// <summary>
    /// Who just lost its connection, for <see cref="LinkLoss"/>.
    /// </summary>
    /// <remarks>
    /// A closed link counts as lost; otherwise the exception chain decides. A try/catch around a
    /// read cannot tell "the meter went silent" from "a cable came out" by itself; this is the
    /// one place that does.
    /// </remarks>
    public static class LinkLoss
    {
        /// <summary>
        /// True when <paramref name="ex"/> means the line is gone rather than merely quiet.
        /// </summary>
        public static bool Is(Exception ex, ILink link)
        {
            // A closed link counts as lost whatever the exception, even null. A null exception on
            // an open link falls through to false.
            if (link != null && !link.IsOpen) { return true; }
            // A quiet meter, not a dead connection: a timeout on an open link means a device
            // stayed silent, and calling that a loss would tear a connection down over one late
            // answer. A socket that timed out is quiet too, also when wrapped in an IOException.
            for (var cause = ex; cause != null; cause = cause.InnerException)
            {
                // The chain is walked from the outermost exception inward, and the first
                // recognised type decides.
                if (cause is TimeoutException) { return false; }
                var socket = cause as SocketException;
                // Any socket error other than TimedOut means the connection is gone.
                if (socket != null) { return socket.SocketErrorCode != SocketError.TimedOut; }
                if (cause is ObjectDisposedException) { return true; }
                if (cause is System.IO.IOException)
                {
                    var inner = cause.InnerException as SocketException;
                    // An IOException decides from its direct inner only. Without a socket timeout
                    // there, it is a loss.
                    return inner == null || inner.SocketErrorCode != SocketError.TimedOut;
                }
            }
            // Unrecognised exceptions count as quiet, so the link is kept.
            return false;
        }
    }

    /// <summary>How far a batch of <see cref="LinkOpener.OpenAll(IList{ILink},CancellationToken)"/> got, and why it stopped.</summary>
    public sealed class LinkOpenResult
    {
        private LinkOpenResult(IList<ILink> opened, string failedName, string error, bool cancelled)
        {
            Opened = opened;
            FailedName = failedName;
            Error = error;
            Cancelled = cancelled;
        }

        /// <summary>
        /// The links that opened, in the order they were given; empty on failure or cancel,
        /// when every link has already been closed again.
        /// </summary>
        public IList<ILink> Opened { get; private set; }
        /// <summary>The name of the first link whose open failed, or null.</summary>
        public string FailedName { get; private set; }
        /// <summary>What that open said, or null.</summary>
        public string Error { get; private set; }
        /// <summary>True when the token stopped the attempt before every link had opened.</summary>
        public bool Cancelled { get; private set; }

        /// <summary>True when every link opened and there was no cancel.</summary>
        public bool Succeeded { get { return !Cancelled && Error == null; } }

        internal static LinkOpenResult Success(IList<ILink> opened)
        {
            return new LinkOpenResult(opened, null, null, false);
        }
        internal static LinkOpenResult Failure(string name, string error)
        {
            return new LinkOpenResult(new ILink[0], name, error, false);
        }
        internal static LinkOpenResult Cancel()
        {
            return new LinkOpenResult(new ILink[0], null, null, true);
        }
    }

    /// <summary>
    /// Opens links without stalling on a silent one.
    /// </summary>
    /// <remarks>
    /// Kept free of any window, so the batch logic can be tested on its own.
    /// </remarks>
    public static class LinkOpener
    {
        /// <summary>
        /// Opens every link, first failure winning.
        /// </summary>
        /// <param name="links">The links to open, in order; at least one.</param>
        /// <param name="token">Cancellation token; a cancel closes what opened.</param>
        public static LinkOpenResult OpenAll(IList<ILink> links, CancellationToken token)
        {
            return OpenAll(links, token, null);
        }

        /// <summary>
        /// <see cref="OpenAll(IList{ILink},CancellationToken)"/>, and a counter of how many
        /// links have opened so far, for a progress display.
        /// </summary>
        public static LinkOpenResult OpenAll(IList<ILink> links, CancellationToken token, Action<int> opened)
        {
            // A null or empty list is rejected before any thread starts.
            if (links == null || links.Count == 0) { throw new ArgumentException("at least one link", "links"); }
            object gate = new object();
            bool cancelled = false;
            int openCount = 0;

            // One LongRunning thread per link rather than the pool, so a driver stuck on a dead
            // cable cannot starve other work queued on the pool.
            var tasks = new Task[links.Count];
            for (int i = 0; i < links.Count; i++)
            {
                // Each delegate gets its own local copy, so it opens its own link rather than
                // whatever the loop variable holds later.
                ILink link = links[i];

                tasks[i] = Task.Factory.StartNew(delegate
                    {
                        link.Open();

                        // Only this thread knows whether the batch was cancelled while it was
                        // still opening, and so whether to throw away an open nobody keeps.
                        bool cancel;
                        int count;
                        // The count is taken under the same lock as the cancel flag, so it follows
                        // completion order, not list order.
                        lock (gate) { cancel = cancelled; count = ++openCount; }
                        // An open that finishes after a cancel disposes its own link and reports
                        // no progress.
                        if (cancel) { SafeDispose(link); return; }

                        Action<int> notify = opened;
                        // Progress is reported on the opening thread, not the caller's.
                        if (notify != null) { notify(count); }
                    },
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                // Reading Exception marks a fault as observed, so it is not raised later as an
                // unobserved task exception.
                tasks[i].ContinueWith(delegate(Task t) { var ignored = t.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
            }

            try
            {
                // On cancel, WaitAll throws OperationCanceledException right away. It throws
                // AggregateException only after every task has ended and at least one faulted.
                Task.WaitAll(tasks, token);
            }
            catch (OperationCanceledException)
            {
                lock (gate) { cancelled = true; }
                // Every link is disposed, including ones still opening. Those then see cancelled
                // and dispose again, which SafeDispose tolerates.
                foreach (ILink link in links) { SafeDispose(link); }
                return LinkOpenResult.Cancel();
            }
            catch (AggregateException) { }   // faults are examined per task below

            for (int i = 0; i < tasks.Length; i++)
            {
                if (tasks[i].IsFaulted)
                {
                    // The first faulted task in list order decides the reported name, not the
                    // first to fail in time.
                    Exception cause = tasks[i].Exception.InnerException ?? tasks[i].Exception;
                    // A single failure also closes the links that opened fine, so Opened is empty.
                    foreach (ILink link in links) { SafeDispose(link); }
                    return LinkOpenResult.Failure(links[i].Name, cause.Message);
                }
            }
            return LinkOpenResult.Success(new List<ILink>(links));
        }

        /// <summary>
        /// Opens the batch, built fresh on every attempt, waiting <paramref name="intervalMs"/>
        /// milliseconds between a failure and the next one for as long as
        /// <paramref name="keepTrying"/> says so.
        /// </summary>
        /// <param name="build">
        /// A new list of links on every call - a failed open disposes every link of the batch,
        /// so retrying the same instances would start from links that cannot be opened again.
        /// </param>
        /// <param name="keepTrying">Asked before each re-attempt.</param>
        /// <param name="token">Cancellation token.</param>
        /// <param name="retrying">
        /// Told about each failure that is about to be retried: which attempt is about to run
        /// and what the previous one said.
        /// </param>
        /// <param name="opened"><see cref="OpenAll(IList{ILink},CancellationToken,Action{Int32})"/>'s</param>
        public static LinkOpenResult OpenWithRetry(
            Func<IList<ILink>> build, Func<bool> keepTrying, int intervalMs,
            CancellationToken token, Action<int, LinkOpenResult> retrying, Action<int> opened)
        {
            if (build == null) { throw new ArgumentNullException("build"); }
            if (keepTrying == null) { throw new ArgumentNullException("keepTrying"); }

            // Attempts count from 1, so retrying is first told 2.
            int attempt = 1;
            while (true)
            {
                LinkOpenResult result = OpenAll(build(), token, opened);
                // keepTrying is asked only after a failure. A success or a cancel returns at once.
                if (result.Succeeded || result.Cancelled || !keepTrying()) { return result; }
                attempt++;
                if (retrying != null) { retrying(attempt, result); }
                // Waiting for the token rather than sleeping through it - a cancel during the
                // pause between attempts should not wait that pause out.
                if (token.WaitHandle.WaitOne(Math.Max(0, intervalMs))) { return LinkOpenResult.Cancel(); }
            }
        }

        private static void SafeDispose(ILink link)
        {
            // Dispose errors are swallowed so one link failing to close does not stop the others
            // from being closed.
            try { link.Dispose(); } catch { }
        }
    }
}
