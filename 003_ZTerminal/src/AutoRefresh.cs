using System;
using System.Globalization;

namespace ZTerminal
{
    // The Info tab's [Auto refresh]: re-read the same registers at a chosen interval so a slow
    // count or a link-state flip is watched without pressing Reload.
    //
    // This class holds the rule and nothing else; the read itself and the timer stay with the page.

    /// <summary>What the Auto refresh ticker must do next.</summary>
    public enum AutoRefreshStep
    {
        /// <summary>Nothing this tick - off, still mid-read, or no read is due yet.</summary>
        None,
        /// <summary>The page was left: stop and say nothing.</summary>
        StoppedHidden,
        /// <summary>The link is gone: stop, with a status line saying so.</summary>
        StoppedNoLink,
        /// <summary>Start a read now. The ticker must then call the finished or not-started event once.</summary>
        Read,
    }

    /// <summary>Visible-page timer that reads only from an idle link.</summary>
    public sealed class AutoRefresh
    {
        /// <summary>Fixed status text used when an auto read finds the link broken.</summary>
        public const string FailedText = "Auto refresh stopped: the read failed.";

        public AutoRefresh(TimeSpan interval)
        {
            // An interval of zero or less would set due to now or earlier after every read, so a
            // read would start on every tick.
            if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("interval");
            Interval = interval;
        }

        /// <summary>How often a read is attempted while On.</summary>
        public TimeSpan Interval { get; private set; }

        /// <summary>Whether the checkbox is ticked - the user's intent, set only from it.</summary>
        public bool On { get; private set; }

        /// <summary>
        /// A read the ticker started is in flight. Goes back to false in <see cref="Finished"/>.
        /// </summary>
        public bool Reading { get; private set; }

        /// <summary>When a read last succeeded - by hand or here; null until one has.</summary>
        public DateTime? LastRead { get; private set; }

        /// <summary>The interval as it is written onto the tick box.</summary>
        public string IntervalText { get { return "every " + Interval.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " s"; } }

        /// <summary>"Last read HH:mm:ss" or "" before the first - the time of the read that counted.</summary>
        public string LastReadText
        {
            get { return LastRead.HasValue ? "Last read " + LastRead.Value.ToString("HH':'mm':'ss", CultureInfo.InvariantCulture) : ""; }
        }

        /// <summary>The tick was ticked. The next tick reads.</summary>
        /// <param name="now">time of the tick</param>
        public void Start(DateTime now)
        {
            On = true;
            Reading = false;
            // due = now makes the very next Next call start a read, without waiting one interval.
            due = now;
        }

        /// <summary>Untick. A current read is allowed to finish.</summary>
        public void Stop()
        {
            // Reading is left alone, so a read already in flight still reaches Finished and can
            // stamp LastRead.
            On = false;
        }

        /// <summary>One timer tick.</summary>
        /// <param name="now">Current local timestamp; tests pass exact boundary cases.</param>
        /// <param name="visible">Whether this page is the visible one; false stops silently.</param>
        /// <param name="linked">Whether an address is still set; false stops with a status line.</param>
        /// <param name="busy">The line is busy with something else; no read is started this tick.</param>
        public AutoRefreshStep Next(DateTime now, bool visible, bool linked, bool busy)
        {
            // Off returns None before anything else, so a stopped ticker never reports a stop a
            // second time.
            if (!On) return AutoRefreshStep.None;
            // The link is checked before visibility, so a hidden page with no link reports
            // StoppedNoLink. Stop() comes first, so later ticks return None.
            if (!linked) { Stop(); return AutoRefreshStep.StoppedNoLink; }
            if (!visible) { Stop(); return AutoRefreshStep.StoppedHidden; }
            // Busy skips the tick rather than queueing a read: the read happens on a later
            // tick, when there is time for it.
            if (Reading || busy || now < due) return AutoRefreshStep.None;
            // Until Finished or NotStarted clears this, every tick returns None. A ticker that
            // calls neither never reads again.
            Reading = true;
            return AutoRefreshStep.Read;
        }

        /// <summary>
        /// A read the ticker started has finished. <paramref name="ok"/> false stops the
        /// ticker - a link that stops answering is gone. Returns whether it just stopped, so the
        /// page can say so.
        /// </summary>
        public bool Finished(DateTime now, bool ok)
        {
            // A Finished call without a ticker read in flight is ignored and leaves LastRead as it
            // is.
            if (!Reading) return false;
            Reading = false;
            // The next read is due one interval after this one finished, not after it started.
            // With 5 s and a 2 s read, starts fall about 7 s apart.
            if (ok) { LastRead = now; due = now + Interval; return false; }
            // It returns true only when the ticker was still on. A failure after the user unticked
            // reports no stop, and LastRead keeps its earlier value.
            bool was = On;
            Stop();
            return was;
        }

        /// <summary>
        /// A read by hand. Stamps the last read and, while on and not mid-read, moves the next
        /// read one interval out.
        /// </summary>
        /// <param name="now">Current local timestamp used for the last-read label.</param>
        public void ReadByHand(DateTime now)
        {
            LastRead = now;
            // While a ticker read is in flight, its Finished sets the next due time instead.
            if (On && !Reading) due = now + Interval;
        }

        /// <summary>
        /// The ticker's Read did not start (no link). Nothing was read, so the last read is
        /// not re-stamped - only the in-flight flag is cleared.
        /// </summary>
        public void NotStarted() { Reading = false; }

        /// <summary>
        /// Applies a finished read's result when it went well, then tells <paramref name="done"/>
        /// whether everything succeeded; an <paramref name="apply"/> that throws counts as failed
        /// and is handed to <paramref name="error"/>.
        /// </summary>
        public static void FollowUp(bool ok, Action apply, Action<bool> done, Action<Exception> error)
        {
            bool result = ok;
            try
            {
                // apply runs only for a successful read. A missing apply still counts as success.
                if (ok && apply != null) apply();
            }
            catch (Exception ex)
            {
                result = false;
                // If error itself throws, done still runs from the finally, and then that
                // exception propagates.
                if (error != null) error(ex);
            }
            finally
            {
                // done is called exactly once on every path, with false if ok was false or apply
                // threw.
                if (done != null) done(result);
            }
        }

        /// <summary>
        /// What the line header should say once the ticker has stopped, or "" for every other
        /// step, including a read that failed.
        /// </summary>
        /// <param name="step">Value chosen by <see cref="Next"/> in the tick just evaluated.</param>
        public static string StopText(AutoRefreshStep step)
        {
            switch (step)
            {
                case AutoRefreshStep.StoppedHidden: return "Auto refresh stopped: the page was left.";
                case AutoRefreshStep.StoppedNoLink: return "Auto refresh stopped: not connected.";
                // This also covers Read and None, so callers can show the result on every tick.
                default: return "";
            }
        }

        private DateTime due;
    }
}
