using System;
using System.Globalization;
using System.Linq;

namespace ZTerminal.Oblero
{
    // The classes the OBLERO Data views read from a refresh, and the words
    // the page prints for them. Core: a test holds them without a window.
    //
    // The row mask: one bit per meter row; a bit the card reports as off
    // is simply not found.
    public sealed class ObleroRowMask
    {
        // Copies: a caller's later reuse of the handed-in buffer must not
        // change an answer already given.
        private readonly ushort[] words;

        public ObleroRowMask(ushort[] registers)
        {
            if (registers == null) throw new ArgumentNullException("registers");
            // Rows 0..63 one bit each, so the whole mask is 4 words.
            const int words = 64 / 16;
            // Exactly four words are accepted: 64 rows at 16 bits each.
            if (registers.Length != words) throw new ArgumentException(
                "Row mask needs " + words + " words, got " + registers.Length, "registers");
            // The mask keeps a copy, so later changes to the caller's buffer do not reach it.
            this.words = (ushort[])registers.Clone();
        }

        public bool Found(int row)
        {
            // Rows outside 0..63 read as not found instead of throwing.
            if (row < 0 || row >= 64) return false;
            // row >> 4 picks the word and row & 15 the bit, lowest bit first. Row 17 is bit 1 of
            // word 1.
            return ((words[row >> 4] >> (row & 15)) & 1) != 0;
        }

        public int CountFound(int rows)
        {
            int found = 0;
            // Rows past 63 never count, so 100 rows still give at most 64.
            for (int i = 0; i < rows; i++) if (Found(i)) found++;
            return found;
        }
    }

    public sealed class ObleroDataView
    {
        public int Meter { get; internal set; }
        public uint[] Raw { get; internal set; }
        public double[] Scaled { get; internal set; }
        public int WordOrder { get; internal set; }
        public ObleroRowMask Mask { get; internal set; }
        // Why a block could not be read; empty when it was read.
        public string ScaledError { get; internal set; }
        public string MaskError { get; internal set; }
        // Whether the payscale values were read.
        public bool HasScaled { get { return Scaled != null; } }
        // The scaled row's text; "-" on a card without a payscale table.
        public string ScaledText(int index)
        {
            if (!HasScaled) return ObleroA3Text.NoScaled;
            // The index is not checked here. It must lie within Scaled.
            return ObleroScaled.Text(Scaled[index]);
        }
        // The "found" row's text; empty when there is no mask, which is
        // how the page keeps its column blank.
        public string FoundText(int index)
        {
            if (Mask == null) return "";
            return Mask.Found(index) ? ObleroA3Text.FoundMark : ObleroA3Text.NotFoundMark;
        }
        // Set while the card waits for a table and reads no meters.
        public bool TablePending { get; internal set; }
        public string Note
        {
            get
            {
                // A pending table takes precedence over the scaled and found notes.
                if (TablePending)
                    return "The card is waiting for a table and does not read the meters. Load a list to start.";
                return (HasScaled ? ObleroA3Text.ScaledNote(WordOrder) : ObleroA3Text.NoScaledNote)
                    + (Mask != null ? " " + ObleroA3Text.FoundNote : "");
            }
        }
        // Meter 1 · 64 values · 7 non-zero. While the card waits for a table
        // the line says so instead.
        public string HeaderText
        {
            get
            {
                string head = ObleroSettingsScreen.MeterName(Meter) + " · ";
                if (TablePending) return head + "waiting for a table";
                // The table of raw values always prints what was read.
                int nonZero = 0;
                // Raw is read whenever no table is pending, so it must be set by then.
                foreach (uint value in Raw) if (value != 0) nonZero++;
                return head + Raw.Length.ToString(CultureInfo.InvariantCulture) + " values · "
                    + nonZero.ToString(CultureInfo.InvariantCulture) + " non-zero";
            }
        }
    }
}
