using System;
using System.Collections.Generic;

namespace ZTerminal.Lorvotro
{
    /// <summary>
    /// What the AES key cell refusal keeps for the write that follows it. A key that is
    /// not hex is remembered when the edit is rejected, so the next write can refuse
    /// with a message naming the row it was typed in. Generic over the two tabs' row
    /// types.
    /// </summary>
    public sealed class LorvotroKeyGuard<TRow> where TRow : class
    {
        /// <summary>
        /// Only one rejection is kept. A second Rejected before a write replaces the first.
        /// </summary>
        private TRow rejectedRow;
        private string rejectedShown;

        /// <summary>Records a key cell the edit rejected.</summary>
        public void Rejected(TRow row, string shownKey)
        {
            rejectedRow = row;
            rejectedShown = shownKey ?? "";
        }

        /// <summary>
        /// The message a refused write answers with, or null when this write is free to
        /// go. The remembered rejection is used up by each call.
        ///
        /// firstBad is the index of the row whose key cell holds a key that is not hex,
        /// or -1. Otherwise the remembered key is reported against the row it was typed
        /// in, and only while the cell still holds what was typed - a key retyped since
        /// is whatever the cell says now.
        /// </summary>
        public string Refusal(IList<TRow> rows, int firstBad, string tail, Func<TRow, string> currentKey)
        {
            TRow remembered = rejectedRow;
            string shown = rejectedShown;
            // Cleared before any return, so a rejection can refuse at most the one write that
            // follows it.
            rejectedRow = null;
            rejectedShown = null;

            // What is on the screen wins: the key is refused for what it is now.
            if (firstBad >= 0) { return LorvotroAesKeys.RejectedKeyMessage(firstBad, tail); }

            if (remembered == null || rows == null || currentKey == null) { return null; }
            int index = rows.IndexOf(remembered);
            // A row removed since the rejection is not reported.
            if (index < 0) { return null; }
            // The row is reported only while its cell still shows exactly the rejected text.
            if (!string.Equals(currentKey(remembered) ?? "", shown, StringComparison.Ordinal)) { return null; }
            return LorvotroAesKeys.RejectedKeyMessage(index, tail);
        }
    }
}
