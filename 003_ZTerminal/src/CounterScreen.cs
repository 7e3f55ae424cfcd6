using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZTerminal
{
    /// <summary>One titled section of the counter report.</summary>
    public sealed class CounterGroup
    {
        public CounterGroup(string title, IList<CounterLine> lines)
        {
            Title = title;
            Lines = lines;
        }

        /// <summary>Heading displayed above the section.</summary>
        public string Title { get; private set; }
        /// <summary>Report lines belonging to this section.</summary>
        public IList<CounterLine> Lines { get; private set; }
    }

    /// <summary>
    /// The baseline axis of the Diagnostics counter report.
    /// </summary>
    public sealed class CounterBaseline
    {
        /// <summary>
        /// True when there is a previous read to count changes from.
        /// </summary>
        public bool HasBaseline { get { return values != null; } }

        /// <summary>
        /// Registers identifying the device behind a counter link, in identification order.
        /// </summary>
        public static readonly int[] TalsaraIoIdentity = { 6, 10, 12, 13 };
        /// <summary>
        /// Registers identifying an OBLERO behind a counter link, in identification order.
        /// </summary>
        public static readonly int[] ObleroIdentity = { 0, 14, 15 };

        /// <summary>
        /// Records this read and returns the snapshot the report compares against.
        /// </summary>
        /// <param name="key">Identity of the device behind the counter link; a change in it drops the baseline.</param>
        /// <param name="raw">Registers read.</param>
        /// <param name="now">Local time, shown in the note beside the counters</param>
        public ushort[] Observe(string key, ushort[] raw, DateTime now)
        {
            if (raw == null) { throw new ArgumentNullException("raw"); }
            // The stored snapshot is replaced only on the first read, on a length change, or on a
            // new key. Otherwise it is kept, so changes add up from that first read, not from the
            // previous one. Keys compare ordinally, and a null key matches a null key.
            if (values == null || values.Length != raw.Length || !string.Equals(this.key, key, StringComparison.Ordinal))
            {
                // It stores a copy, so the caller reusing its raw array cannot shift the baseline.
                values = (ushort[])raw.Clone();
                this.key = key;
                // takenAt moves only when the snapshot is replaced, so the note names the read the
                // changes count from.
                takenAt = now;
            }
            // It hands back a copy, so the report cannot alter the stored values. On the read that
            // set the baseline, every cumulative counter shows +0.
            return (ushort[])values.Clone();
        }

        /// <summary>
        /// Drops the stored values, e.g. on Disconnect.
        /// </summary>
        public void Forget()
        {
            // takenAt is not cleared, because Note looks only at values.
            values = null;
            key = null;
        }

        /// <summary>
        /// Text beside the counters; empty before the first read.
        /// </summary>
        public string Note
        {
            get
            {
                return values == null ? "" : ("Change counts from the read at " + takenAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ".");
            }
        }

        /// <summary>
        /// Identity of the device behind a link: the unit id and its identity registers.
        /// A change between reads means another device or a restart, and every counter
        /// reset with it - so that snapshot must not survive.
        /// </summary>
        /// <param name="unitId">The link's unit id.</param>
        /// <param name="raw">Registers just read.</param>
        /// <param name="identity">Register indexes, in identification order; one beyond the read is written as "-".</param>
        public static string Key(int unitId, ushort[] raw, int[] identity)
        {
            if (raw == null) { throw new ArgumentNullException("raw"); }
            if (identity == null) { throw new ArgumentNullException("identity"); }
            // Example: unit 3, identity {0, 14, 15}, and a 10-register read with raw[0] = 7 gives
            // "unit 3|7|-|-".
            StringBuilder key = new StringBuilder("unit ");
            key.Append(unitId.ToString(CultureInfo.InvariantCulture));
            foreach (int index in identity)
            {
                key.Append('|');
                // Registers are written in decimal, invariant culture, and joined with '|', so the
                // key does not change between machines.
                key.Append(index < raw.Length ? raw[index].ToString(CultureInfo.InvariantCulture) : "-");
            }
            return key.ToString();
        }

        /// <summary>
        /// The remembered values, or null before the first read.
        /// </summary>
        private ushort[] values;
        /// <summary>
        /// What the remembered values were <i>of</i> - see <see cref="Key"/>.
        /// </summary>
        private string key;
        /// <summary>
        /// When the remembered values were read, for the note beside the counters.
        /// </summary>
        private DateTime takenAt;
    }

    /// <summary>
    /// Shapes a counter report the way the Diagnostics screen and the raw-value window present it.
    /// </summary>
    public static class CounterScreen
    {
        /// <summary>
        /// Sorts the lines into titled groups; the reserved entries are left out.
        /// </summary>
        /// <param name="lines">Output of [CounterReport.Build].</param>
        /// <returns>Non-empty groups, in <see cref="CounterReport.Groups"/> order.</returns>
        public static IList<CounterGroup> Group(IList<CounterLine> lines)
        {
            if (lines == null) { throw new ArgumentNullException("lines"); }
            List<CounterGroup> groups = new List<CounterGroup>();
            foreach (string title in CounterReport.Groups)
            {
                // Reserved lines are never shown, even though Build produced them.
                if (title == CounterReport.GroupReserved) { continue; }
                List<CounterLine> members = new List<CounterLine>();
                foreach (CounterLine line in lines)
                {
                    // A line whose Group is not exactly one of CounterReport.Groups lands in no
                    // group and is dropped.
                    if (line.Info.Group == title) { members.Add(line); }
                }
                // Groups with no lines are left out, so no heading appears above nothing.
                if (members.Count > 0) { groups.Add(new CounterGroup(title, members)); }
            }
            return groups;
        }

        /// <summary>
        /// Turns one counter read into the screen's sections, comparing it with the stored
        /// baseline - which this call replaces when the device behind the link changed.
        /// </summary>
        /// <param name="catalog">The board's counter catalogue.</param>
        /// <param name="raw">Registers read, starting at table offset 0.</param>
        /// <param name="valueText">Formats register <c>n</c> for display.</param>
        /// <param name="baseline">Remembered values for this screen, or null
        /// when a one-off window has no reason to remember anything.</param>
        /// <param name="key">Identity of the device behind the link, from <see cref="CounterBaseline.Key"/></param>
        public static IList<CounterGroup> Build(IList<CounterInfo> catalog, ushort[] raw, Func<int, string> valueText,
            CounterBaseline baseline, string key, DateTime now)
        {
            // Observe runs before the report, so the read that sets a new baseline is compared
            // with itself. A null baseline gives no change column at all.
            ushort[] remembered = baseline == null ? null : baseline.Observe(key, raw, now);
            return Group(CounterReport.Build(catalog, raw, valueText, remembered));
        }
    }
}
