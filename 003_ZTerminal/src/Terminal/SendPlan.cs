using System.Globalization;
using System.Text;
using ZTerminal.Lorvotro;

namespace ZTerminal.Terminal;

/// <summary>
/// What one press of a send button sends: the lines, how each becomes bytes, and the timing.
/// The view-model fills in the settings after FromText / FromFile; TerminalSession.Send turns
/// the lines into bytes at once, so a bad line refuses the plan before anything is sent.
/// </summary>
public sealed class SendPlan
{
    /// <summary>
    /// In LineEnd order, since the view casts the index to LineEnd. The settings file stores these
    /// names, so they must not change.
    /// </summary>
    public static readonly string[] LineEndNames = { "None", "CR", "LF", "CRLF" };

    private static readonly string[] LineEndTexts = { "", "\r", "\n", "\r\n" };

    private SendPlan(List<string> lines)
    {
        Lines = lines;
    }

    public IList<string> Lines { get; private set; }

    /// <summary>The file's read when the plan came from a file, else null.</summary>
    public FrameListResult FileReport { get; private set; }

    public LineMode Mode { get; set; }
    public LineEnd LineEnd { get; set; }
    public bool Periodic { get; set; }
    /// <summary>From the start of one round to the start of the next.</summary>
    public int PeriodMs { get; set; }
    public int LineDelayMs { get; set; }
    public int SocketDelayMs { get; set; }
    /// <summary>The connection strip's multi-socket switch; what it should change is stated nowhere, so it is carried only.</summary>
    public bool Differentiate { get; set; }
    public SendFrame Frame { get; set; }
    public byte LorvotroTxMode { get; set; }
    public int LorvotroTxPowerDbm { get; set; }

    /// <summary>
    /// A typed box: each line of the text is one line to send. An empty box is one empty line, which
    /// sends just the line end.
    /// </summary>
    public static SendPlan FromText(string text)
    {
        List<string> lines = new List<string>();
        foreach (string line in (text ?? "").Replace("\r\n", "\n").Split('\n', '\r'))
            if (line.Length > 0) lines.Add(line);
        if (lines.Count == 0) lines.Add("");
        return new SendPlan(lines);
    }

    /// <summary>
    /// The frames of a file; a hex frame is written with 0x so the Auto mode sends it as hex.
    /// Refused when the file holds no frame.
    /// </summary>
    public static SendPlan FromFile(string path, int sheet, int column)
    {
        FrameListResult read = FrameListFile.Read(path, sheet, column);
        if (read.Frames.Count == 0) throw new InvalidOperationException("Nothing to send: " + read.Summary);
        List<string> lines = new List<string>();
        foreach (FrameListEntry frame in read.Frames)
            lines.Add(frame.Kind == FrameEntryKind.Hex ? "0x" + frame.Data : frame.Data);
        return new SendPlan(lines) { FileReport = read };
    }

    /// <summary>The line under the frame picker, naming the settings the chosen frame uses.</summary>
    public static string FrameSummary(bool lorvotro, int txModeIndex, int powerDbm)
    {
        if (!lorvotro) return "Raw: each line goes out as it is, followed by its line end.";
        string mode = LorvotroWmBus.TxModeNames[Math.Max(0, Math.Min(LorvotroWmBus.TxModeNames.Length - 1, txModeIndex))];
        return "LORVOTRO wM-Bus Tx: " + mode + ", " + powerDbm.ToString(CultureInfo.InvariantCulture)
            + " dBm. Each line is one telegram starting with its L byte; no line end is added.";
    }

    /// <summary>
    /// The bytes of every line, in order. Throws for a hex line that is not hex and for a
    /// telegram the LORVOTRO frame refuses.
    /// </summary>
    internal List<byte[]> Payloads()
    {
        List<byte[]> payloads = new List<byte[]>();
        for (int i = 0; i < Lines.Count; i++)
        {
            string line = Lines[i];
            bool hex = Mode == LineMode.Hex
                || (Mode == LineMode.Auto && line.TrimStart().StartsWith("0x", StringComparison.OrdinalIgnoreCase));
            byte[] bytes = hex ? ParseHex(line) : Encoding.UTF8.GetBytes(line);
            if (bytes == null)
                throw new FormatException("line " + (i + 1).ToString(CultureInfo.InvariantCulture) + " is not hex: \"" + line + "\"");
            // The wM-Bus frame is complete in itself; a line end after it would reach the module
            // as the start of another frame.
            if (Frame == SendFrame.LorvotroWmBusTx)
                payloads.Add(LorvotroWmBus.SendMessage(LorvotroTxMode, LorvotroTxPowerDbm, bytes));
            else
                payloads.Add(bytes.Concat(Encoding.ASCII.GetBytes(LineEndTexts[(int)LineEnd])).ToArray());
        }
        return payloads;
    }

    /// <summary>
    /// Bytes written as pairs of hex digits, each group optionally led by 0x and separated by
    /// spaces, commas, colons or dashes: "0x01 03", "01-03" and "0x0103" are the same. Null when
    /// the text is not whole hex bytes.
    /// </summary>
    internal static byte[] ParseHex(string text)
    {
        List<byte> bytes = new List<byte>();
        foreach (string group in text.Split(new[] { ' ', '\t', ',', ':', '-' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string digits = group.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? group.Substring(2) : group;
            if (digits.Length == 0 || digits.Length % 2 != 0) return null;
            for (int i = 0; i < digits.Length; i += 2)
            {
                byte value;
                if (!byte.TryParse(digits.AsSpan(i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)) return null;
                bytes.Add(value);
            }
        }
        return bytes.ToArray();
    }
}
