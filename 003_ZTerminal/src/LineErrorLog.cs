using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace ZTerminal
{
    /// <summary>
    /// Receiving end of a link's line-error report: here the user learns that framing errors are
    /// eating their reads, instead of watching them fail while the cause stays invisible.
    /// </summary>
    public sealed class LineErrorLog
    {
        /// <summary>
        /// Milliseconds one kind is quiet about once it has reported; repeats inside the window
        /// are counted and written with the next report or by <see cref="Flush"/>.
        /// </summary>
        public const int WindowMs = 1000;

        private readonly SessionLog log;
        private readonly string linkName;
        private readonly Func<DateTime> clock;

        /// <summary>
        /// Writes line errors for one link to <paramref name="log"/>.
        /// </summary>
        public LineErrorLog(SessionLog log, string linkName)
            : this(log, linkName, null)
        {
        }

        /// <summary>
        /// Writes line errors for one link to <paramref name="log"/>.
        /// </summary>
        public LineErrorLog(SessionLog log, string linkName, Func<DateTime> clock)
        {
            if (log == null) { throw new ArgumentNullException("log"); }
            this.log = log;
            // "serial link" when the link has no name.
            this.linkName = string.IsNullOrEmpty(linkName) ? "serial link" : linkName;
            // The clock is used only for differences between calls, so UTC or local makes no
            // difference to the window.
            this.clock = clock == null ? UtcNow : clock;
        }

        /// <summary>
        /// Plain wording for one error, never "0x0200" - the numbers only exist to be looked up.
        /// </summary>
        public static string KindText(SerialError kind)
        {
            switch (kind)
            {
                case SerialError.RXParity: return "parity";
                case SerialError.Frame: return "framing";
                case SerialError.Overrun: return "overrun (bytes were lost before they could be read)";
                case SerialError.RXOver: return "receive buffer overflow";
                case SerialError.TXFull: return "transmit buffer full";
                // Kinds without wording fall back to their decimal value, e.g. "error 4".
                default: return "error " + ((int)kind).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Count is evidence: without it "1 framing" and a burst of them look the same.
        /// </summary>
        private string Text(SerialError kind, int count)
        {
            return "line error on " + linkName + ": " + KindText(kind)
                + (count > 1 ? " x" + count.ToString(CultureInfo.InvariantCulture) : "");
        }

        private readonly object gate = new object();
        private readonly SortedDictionary<int, State> states = new SortedDictionary<int, State>();

        /// <summary>
        /// The first of a kind is written at once - it is the evidence, and a link that never
        /// carries another byte would otherwise never report it. Later ones are written at most
        /// once per <see cref="WindowMs"/>, with the count of those held back.
        /// </summary>
        public void Report(SerialError kind)
        {
            string write = null;
            lock (gate)
            {
                DateTime now = clock();
                State state;
                // The first error of a kind writes at once and starts that kind's window.
                if (!states.TryGetValue((int)kind, out state))
                {
                    state = new State();
                    state.LastWrite = now;
                    states[(int)kind] = state;
                    write = Text(kind, 1);
                }
                else if ((now - state.LastWrite).TotalMilliseconds >= WindowMs)
                {
                    // Said with how much it happened: "parity" with no count is
                    // indistinguishable from one parity error.
                    write = Text(kind, state.Pending + 1);
                    state.Pending = 0;
                    state.LastWrite = now;
                }
                else
                {
                    // Nothing writes held-back errors on a timer. They wait for a later report
                    // past the window, or for Flush.
                    state.Pending++;
                }
            }
            // The log is written outside the lock, so a slow log does not hold up other reporters.
            if (write != null) { log.Warning(write); }
        }

        /// <summary>
        /// Writes whatever was still waiting out its window, e.g. at the end of a session.
        /// Calling it early is harmless.
        /// </summary>
        public void Flush()
        {
            List<string> lines = new List<string>();
            lock (gate)
            {
                foreach (KeyValuePair<int, State> kind in states)
                {
                    if (kind.Value.Pending > 0)
                    {
                        lines.Add(Text((SerialError)kind.Key, kind.Value.Pending));
                        // Flush leaves LastWrite alone, so a report right after it still falls
                        // inside the same window.
                        kind.Value.Pending = 0;
                    }
                }
            }
            foreach (string line in lines) { log.Warning(line); }
        }

        private static DateTime UtcNow() { return DateTime.UtcNow; }

        private sealed class State
        {
            /// <summary>
            /// State for each kind lives as long as this log, so a kind's first-report behaviour
            /// happens once per link.
            /// </summary>
            public DateTime LastWrite;
            public int Pending;
        }
    }
}
