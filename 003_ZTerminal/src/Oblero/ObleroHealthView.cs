using System.Globalization;
using System.Linq;

namespace ZTerminal.Oblero
{
    // What the OBLERO's health page reads from a round of Modbus reads:
    // which rows the card holds and the card's own counters.
    public sealed class ObleroHealthView
    {
        public ObleroHealth Health { get; internal set; }

        // Null until one row-mask round has been read.
        public ObleroRowMask Mask { get; internal set; }

        // The card's own row count, so the mask's rows read the way every
        // other page reads rows.
        public int TableRows { get; internal set; }

        public ObleroDiagnostics Diagnostics { get; internal set; }
        // Whether there is a "Rows found" line to print.
        public bool HasRowsFound { get { return Mask != null; } }
        // The "Rows found" line ("5 of 64"); empty until a mask has been read.
        public string RowsFoundText
        {
            get
            {
                if (Mask == null) return "";
                // For example "5 of 64". Rows past 63 never count as found, whatever TableRows
                // says.
                return Mask.CountFound(TableRows).ToString(CultureInfo.InvariantCulture)
                    + " of " + TableRows.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

}
