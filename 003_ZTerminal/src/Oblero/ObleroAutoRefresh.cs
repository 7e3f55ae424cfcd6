using System;
using System.Globalization;

namespace ZTerminal.Oblero
{
    /// <summary>
    /// The Values tab's auto-read, described without a widget. The interval
    /// follows the card's read period (register 129), 10 s by default.
    /// </summary>
    public sealed class ObleroAutoRefresh
    {
        /// <summary>Used when the card has not been asked for its read period yet.</summary>
        public const int DefaultSeconds = 10;

        /// <summary>
        /// Values-tab interval from the card's read period (register 129, 5..254 s);
        /// DefaultSeconds otherwise.
        /// </summary>
        public static int IntervalSeconds(int? readPeriod)
        {
            // Values out of range, including the 0xFF "never programmed" value, fall back to 10 s.
            return readPeriod.HasValue && readPeriod.Value >= 5 && readPeriod.Value <= 254
                ? readPeriod.Value
                : DefaultSeconds;
        }

        /// <summary>True while a read is going out or the next one is due.</summary>
        public bool Enabled { get { return core.On; } }
        /// <summary>The just-read values are newer than this; null until a reading lands.</summary>
        public DateTime? LastRead { get { return core.LastRead; } }

        /// <summary>The interval the core uses: ObleroAutoRefresh.DefaultSeconds exactly when unconfigured.</summary>
        public int Seconds { get { return (int)core.Interval.TotalSeconds; } }

        /// <summary>
        /// Follow the card's read period: the interval applies from the NEXT reading, never
        /// retroactively. On/off and the last reading survive a change of rhythm.
        /// </summary>
        public void SetPeriod(int? readPeriod, DateTime now)
        {
            int seconds = IntervalSeconds(readPeriod);
            // An equal interval leaves the running core untouched, so a read that is due is not
            // pushed back.
            if (seconds == Seconds) return;
            var old = core;
            // A new core is built because the interval is set when it is constructed. On and
            // LastRead are carried over below.
            core = new AutoRefresh(TimeSpan.FromSeconds(seconds));
            if (old.On) core.Start(now);
            // ReadByHand with the old time makes the next read follow the last reading, not the
            // moment of the change.
            if (old.LastRead.HasValue) core.ReadByHand(old.LastRead.Value);
        }

        public void Enable(DateTime now)
        {
            core.Start(now);
            // With values on screen, the next read is timed from when they were read.
            if (core.LastRead.HasValue) core.ReadByHand(core.LastRead.Value);
        }

        public void Disable()
        {
            core.Stop();
        }

        /// <summary>
        /// True when a reading is owed and can run now: enabled, the tab showing, no
        /// adapter reader running.
        /// </summary>
        public bool Next(DateTime now, bool tabShown, bool busy)
        {
            // The enabled and tab checks come first. The core is then asked with both passed as
            // true.
            if (!core.On || !tabShown) return false;
            return core.Next(now, true, true, busy) == AutoRefreshStep.Read;
        }

        /// <summary>
        /// The outcome of a read that actually went out: a read the core started finishes
        /// there; a good read by hand times the next one from now; a failed one stops the
        /// auto-read.
        /// </summary>
        public void Read(DateTime now, bool ok)
        {
            // A read the core started must close through Finished so the core leaves its reading
            // state.
            if (core.Reading)
            {
                core.Finished(now, ok);
                return;
            }
            if (ok) core.ReadByHand(now);
            else core.Stop(); // dead line: stop, don't hammer it
        }

        /// <summary>The turn fell through (another reader was busy).</summary>
        public void NotStarted()
        {
            core.NotStarted();
        }

        public void TabChanged(bool shown)
        {
            // Showing the tab again does not restart the auto-read; Enable has to be called.
            if (!shown) core.Stop();
        }

        /// <summary>The rhythm line under the values.</summary>
        public string IntervalText
        {
            get { return "every read period (" + Seconds.ToString(CultureInfo.InvariantCulture) + " s)"; }
        }

        /// <summary>The just-read values' age, in the words the screen always used.</summary>
        public string LastReadText
        {
            get { return core.LastReadText; }
        }

        /// <summary>
        /// Starts at DefaultSeconds and stays off until Enable.
        /// </summary>
        AutoRefresh core = new AutoRefresh(TimeSpan.FromSeconds(ObleroAutoRefresh.DefaultSeconds));
    }
}
