using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZTerminal
{
    /// <summary>
    /// Traffic and event log: warnings, activity, settings changes. Bounded, so opening the log viewer
    /// shows the tail without unbounded memory growth. Thread-safe - the reader thread logs into it while
    /// the UI thread watches.
    /// </summary>
    public sealed class SessionLog
    {
        public const int DefaultCapacity = 20000;

        private readonly object gate = new object();
        private readonly LinkedList<LogLine> lines = new LinkedList<LogLine>();
        private readonly int capacity;

        public SessionLog() : this(DefaultCapacity) { }

        public SessionLog(int capacity)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            this.capacity = capacity;
        }

        public void Info(string text) { Add(LogDirection.Info, text); }
        public void Warning(string text) { Add(LogDirection.Warning, text); }
        public void Error(string text) { Add(LogDirection.Error, text); }
        public void Tx(byte[] data) { Add(LogDirection.Tx, Hex(data)); }
        public void Rx(byte[] data) { Add(LogDirection.Rx, Hex(data)); }

        public void Add(LogDirection direction, string text)
        {
            // The timestamp is taken before the lock, so lines from different threads can be
            // recorded slightly out of time order.
            var line = new LogLine(DateTime.Now, direction, text);
            lock (gate)
            {
                // The oldest lines are dropped once capacity is passed. Each call adds one line,
                // so at most one line goes.
                lines.AddLast(line);
                while (lines.Count > capacity) lines.RemoveFirst();
            }
            // Copied to a local so a handler removed on another thread between the check and the
            // call cannot make it null. It is raised outside the lock so a slow handler does not
            // hold up other loggers.
            Action<LogLine> added = LineAdded;
            if (added != null) added(line);
        }

        public int Count
        {
            get { lock (gate) return lines.Count; }
        }

        /// <summary>Oldest-first copy of the recorded lines, for display or for writing to a file.</summary>
        public IList<LogLine> Snapshot()
        {
            // A copy taken under the lock, so it can be enumerated while other threads keep
            // logging.
            lock (gate) return new List<LogLine>(lines);
        }

        public void Clear()
        {
            lock (gate) lines.Clear();
        }

        /// <summary>The whole log as text, oldest first, one line per entry.</summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            foreach (LogLine line in Snapshot()) sb.AppendLine(line.ToString());
            return sb.ToString();
        }

        /// <summary>Invariant hex display of the given data (`TX`/`RX` log entries), bytes separated by spaces.</summary>
        public static string Hex(byte[] data)
        {
            // Null and empty data both give an empty entry.
            if (data == null || data.Length == 0) return "";
            var sb = new StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                // Example: { 0x0D, 0x0A } gives "0D 0A".
                sb.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Fires on the logging thread after each line is recorded; the UI marshals as needed.</summary>
        public event Action<LogLine> LineAdded;
    }

    /// <summary>
    /// One log entry.
    /// </summary>
    public sealed class LogLine
    {
        /// <summary>Two-character tag per direction: TX, RX, `!!` (warning), `XX` (error), `--` (info).</summary>
        public static string Tag(LogDirection direction)
        {
            switch (direction)
            {
                case LogDirection.Tx: return "TX";
                case LogDirection.Rx: return "RX";
                case LogDirection.Warning: return "!!";
                case LogDirection.Error: return "XX";
                default: return "--";
            }
        }

        public LogLine(DateTime time, LogDirection direction, string text)
        {
            Time = time;
            Direction = direction;
            Text = text ?? "";
        }

        public DateTime Time { get; private set; }
        public LogDirection Direction { get; private set; }
        public string Text { get; private set; }

        public override string ToString()
        {
            // Example: "13:05:09.042  RX  06", on a 24-hour clock with two spaces on each side of
            // the tag.
            return Time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + Tag(Direction) + "  " + Text;
        }
    }
}
