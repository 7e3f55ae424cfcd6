using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal
{
    /// <summary>
    /// One recorded local change waiting to be saved, for the changes indicator.
    /// </summary>
    public sealed class PendingChange
    {
        public PendingChange(string name, string old, string now, string note)
        {
            Name = name ?? "";
            Old = old ?? "";
            New = now ?? "";
            Note = note ?? "";
        }

        /// <summary>Text: `NAME: OLD → NEW (note)` with `-` for an empty old value.</summary>
        public string Text
        {
            get
            {
                string arrow = " → ";
                // Example: "Baud: 9600 → 19200 (reopen)", or "Baud: - → 19200" when there was no
                // old value.
                return Name + ": " + (Old.Length == 0 ? "-" : Old) + arrow + New + (Note.Length == 0 ? "" : " (" + Note + ")");
            }
        }

        public string Name { get; private set; }
        public string Old { get; private set; }
        public string New { get; private set; }
        public string Note { get; private set; }
    }

    /// <summary>
    /// The unsaved-changes count and the recorded list.
    /// </summary>
    public static class PendingChanges
    {
        /// <summary>The indicator text for a change count (`2 changes`; negative counts read as none).</summary>
        public static string Summary(int count)
        {
            if (count <= 0) return "No changes";
            if (count == 1) return "1 change";
            // Invariant digits, so the count reads the same under any regional setting.
            return count.ToString(CultureInfo.InvariantCulture) + " changes";
        }

        /// <summary>Record a change, skipping one whose new value equals the old one; false when skipped.</summary>
        public static bool Add(IList<PendingChange> list, string name, string old, string now)
        {
            return Add(list, name, old, now, "");
        }

        public static bool Add(IList<PendingChange> list, string name, string old, string now, string note)
        {
            if (list == null) throw new ArgumentNullException("list");
            // The comparison is ordinal and treats null as empty. Null to "" is no change, but a
            // difference in case counts as one.
            if (string.Equals(old ?? "", now ?? "", StringComparison.Ordinal)) return false;
            list.Add(new PendingChange(name, old, now, note));
            return true;
        }
    }
}
