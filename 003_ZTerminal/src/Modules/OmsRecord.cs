using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Modules
{
    /// <summary>
    /// One decoded data record: its data type, engineering value, function
    /// field and storage number.
    /// </summary>
    public sealed class OmsRecord
    {
        public OmsRecord(string dataType, string value, string function, int storage)
        {
            // Null strings become "", so ToString and callers never see null.
            DataType = dataType ?? "";
            Value = value ?? "";
            Function = function ?? "";
            Storage = storage;
        }

        public string DataType { get; private set; }

        public string Value { get; private set; }

        public string Function { get; private set; }

        /// <summary>
        /// The record's storage number.
        /// </summary>
        public int Storage { get; private set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} - {1} - {2} - {3}", DataType, Value, Function, Storage);
        }
    }

    /// <summary>
    /// The full decode of one record data block (OMS DIF/DIFE + VIF/VIFE):
    /// Records has one row per decoded value, Note carries the whole-block
    /// reason (an integrity fault, a truncated block, or a block the decoder
    /// cannot place).
    /// </summary>
    public sealed class OmsParseResult
    {
        internal OmsParseResult(IList<OmsRecord> records, string note, bool parsed)
        {
            // Records and Note are never null; a missing list becomes empty and a missing note
            // becomes "".
            Records = records ?? new List<OmsRecord>();
            Note = note ?? "";
            Parsed = parsed;
        }

        /// <summary>
        /// One row per decoded record, in block order; never null.
        /// </summary>
        public IList<OmsRecord> Records { get; private set; }

        /// <summary>
        /// The whole-block explanation - an integrity fault, a truncated
        /// block, or a block the decoder cannot place - else empty.
        /// </summary>
        public string Note { get; private set; }

        /// <summary>
        /// Records and Note are set independently of this flag, so a result can carry rows and a
        /// note together.
        /// </summary>
        public bool Parsed { get; private set; }
    }
}
