/*
 * Copies an OMS record's fields into read-only strings for one table row; Storage is formatted
 * invariantly, so it reads the same under any locale.
 */
using System.Globalization;
using ZTerminal.Modules;

namespace ZTerminal.App.ViewModels
{
    /* One OMS record as the four columns of the decoded-record table.
     */
    public sealed class LorvotroRecordRow
    {
        public LorvotroRecordRow(OmsRecord r)
        {
            DataType = r.DataType;
            Value = r.Value;
            Function = r.Function;
            Storage = r.Storage.ToString(CultureInfo.InvariantCulture);
        }

        public string DataType { get; private set; }
        public string Value { get; private set; }
        public string Function { get; private set; }
        public string Storage { get; private set; }
    }
}
