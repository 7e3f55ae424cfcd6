using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZTerminal.Oblero;

/// <summary>
/// One parsed trace line: ">--- KKSA047ZF14F(0.0000 kWh)" misses,
/// ">+++ KKF14P(...)" hits the active table. The meter text is kept verbatim; when
/// the code shape is ours, TableCode holds the table form.
/// </summary>
public sealed class ObleroTraceLine
{
    /// <summary>
    /// StampRow is -1 for every line that is not a "&gt;Rnn" stamp. MeterLine, RawCode, TableCode
    /// and Sample stay null unless the parser fills them.
    /// </summary>
    public ObleroTraceLine(ObleroTraceKind kind, string text)
    {
        Kind = kind;
        Text = text ?? "";
        StampRow = -1;
    }

    public ObleroTraceKind Kind { get; private set; }

    /// <summary>The whole line, protocol prefix included (for a log).</summary>
    public string Text { get; private set; }

    /// <summary>Meter text only, ">--- "/">+++ " removed.</summary>
    public string MeterLine { get; internal set; }

    /// <summary>The code part on the meter, e.g. "KKSA047ZF14F" - including the
    /// meter's own ':' and '*'.</summary>
    public string RawCode { get; internal set; }

    /// <summary>The same code in table form. Null when the table cannot
    /// express it.</summary>
    public string TableCode { get; internal set; }

    /// <summary>The sample inside the value parentheses.</summary>
    public string Sample { get; internal set; }

    /// <summary>Row of a ">Rnn" stamp (meter index), -1 otherwise.</summary>
    public int StampRow { get; internal set; }
}

/// <summary>Splits the card's trace stream into typed lines at CR LF.</summary>
public sealed class ObleroTraceParser
{
    /// <summary>Meter was checked, nothing in the table has this code.</summary>
    public const string UnmatchedPrefix = ">--- ";

    /// <summary>Meter text that IS a table code: the sample is a real reading.</summary>
    public const string MatchedPrefix = ">+++ ";

    public const char Stx = '\x02';

    private readonly StringBuilder pending = new StringBuilder();

    /// <summary>Feeds bytes; returns the lines completed by them.</summary>
    public IList<ObleroTraceLine> Feed(byte[] buffer, int offset, int count)
    {
        // Each byte becomes one char in 0x00..0xFF, with no text decoding. A line ends only at CR
        // LF, and a lone CR or LF stays in the text. Bytes after the last CR LF wait in pending,
        // so a line split across two reads is joined.
        List<ObleroTraceLine> lines = new List<ObleroTraceLine>();
        for (int i = 0; i < count; i++)
        {
            char c = (char)buffer[offset + i];
            // CR is looked up as the last pending char, so a CR ending one buffer and the LF
            // starting the next still close the line.
            if (c == '\n' && pending.Length > 0 && pending[pending.Length - 1] == '\r')
            {
                // The CR is dropped before parsing, and pending is then cleared for the next line.
                pending.Length -= 1;
                lines.Add(ParseLine(pending.ToString()));
                pending.Length = 0;
            }
            else
            {
                pending.Append(c);
            }
        }

        return lines;
    }

    /// <summary>
    /// Characters of the unfinished line still waiting for CR LF.
    /// </summary>
    public int PendingChars
    {
        get { return pending.Length; }
    }

    public static ObleroTraceLine ParseLine(string text)
    {
        text = text ?? "";
        // Both meter prefixes are five characters, so MeterLine strips either kind with
        // UnmatchedPrefix.Length.
        if (text.StartsWith(UnmatchedPrefix, StringComparison.Ordinal))
        {
            return MeterLine(ObleroTraceKind.Unmatched, text);
        }

        if (text.StartsWith(MatchedPrefix, StringComparison.Ordinal))
        {
            return MeterLine(ObleroTraceKind.Matched, text);
        }

        // The stamp row takes exactly two digits: ">R07" gives 7 and ">R123" gives 12.
        if (text.Length >= 4 && text[0] == '>' && text[1] == 'R' && IsDigit(text[2]) && IsDigit(text[3]))
        {
            return new ObleroTraceLine(ObleroTraceKind.Stamp, text) { StampRow = (text[2] - '0') * 10 + (text[3] - '0') };
        }

        // ">!" needs at least one more character to count as an event.
        if (text.Length >= 3 && text[0] == '>' && text[1] == '!')
        {
            return new ObleroTraceLine(ObleroTraceKind.Event, text);
        }

        return new ObleroTraceLine(ObleroTraceKind.Other, text);
    }

    private static ObleroTraceLine MeterLine(ObleroTraceKind kind, string text)
    {
        ObleroTraceLine line = new ObleroTraceLine(kind, text);
        string rest = text.Substring(UnmatchedPrefix.Length);

        // Drop non-printable bytes after the prefix, keep the line.
        int junk = 0;
        // Only leading bytes below 0x20 or above 0x7E are skipped, such as an Stx before the meter
        // text. Later ones stay.
        while (junk < rest.Length && (rest[junk] < 0x20 || rest[junk] > 0x7E))
        {
            junk++;
        }

        if (junk > 0)
        {
            rest = rest.Substring(junk);
        }

        line.MeterLine = rest;
        int paren = rest.IndexOf('(');
        // Without '(' RawCode and Sample stay null. A missing ')' runs the sample to the end of
        // the line.
        if (paren >= 0)
        {
            line.RawCode = rest.Substring(0, paren);
            int close = rest.IndexOf(')', paren);
            line.Sample = close > paren ? rest.Substring(paren + 1, close - paren - 1) : rest.Substring(paren + 1);
        }

        // TableCode is derived from the whole meter line, not from RawCode.
        line.TableCode = ObleroObisMatch.SuggestCode(rest);
        return line;
    }

    private static bool IsDigit(char c)
    {
        return c >= '0' && c <= '9';
    }
}

/// <summary>
/// Matching of table codes against meter lines.
/// </summary>
public static class ObleroObisMatch
{
    /// <summary>Does the device's meter line define this code?</summary>
    public static bool Matches(string code, string meterLine)
    {
        if (string.IsNullOrEmpty(code) || meterLine == null)
        {
            return false;
        }

        if (meterLine.IndexOf('(') < 0 || meterLine.IndexOf(')') < 0)
        {
            return false;
        }

        // Only the first occurrence is tried. If it fails the checks below, later ones are not
        // searched.
        int found = meterLine.IndexOf(code, StringComparison.Ordinal);
        if (found < 0)
        {
            return false;
        }

        int end = found + code.Length;
        if (code.IndexOf('*') >= 0)
        {
            // Truncated code: the meter line may carry up to three characters
            // after it before the '('.
            end++;
            // A code ending in '*' needs one to three characters before '('. "1.8.0*" matches
            // "1.8.0*12(" with "12" skipped, and "1.8.0*255(" with three.
            if (end < meterLine.Length && meterLine[end] != '(')
            {
                end++;
            }

            if (end < meterLine.Length && meterLine[end] != '(')
            {
                end++;
            }
        }

        if (end >= meterLine.Length || meterLine[end] != '(')
        {
            return false;
        }

        // The code must not start inside a digit run.
        if (found > 0 && meterLine[found - 1] >= '0' && meterLine[found - 1] <= '9')
        {
            return false;
        }

        // The value up to ')' may only hold characters of a reading.
        int close = meterLine.IndexOf(')', end);
        if (close < 0)
        {
            return false;
        }

        for (int i = end + 1; i < close; i++)
        {
            char c = meterLine[i];
            // '%'..';' covers digits and punctuation such as . * / : , - so "001234.5*kWh" passes.
            bool ok = (c >= '%' && c <= ';') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == ' ';
            if (!ok)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A reading is a NUMBER in the parentheses: a digit before any ')' or '*'.</summary>
    public static bool ValueHasDigits(string meterLine)
    {
        if (meterLine == null)
        {
            return false;
        }

        // Only the first '(' is looked at. "(0.0*kWh)" gives true, while "(*kWh)", "()" and a line
        // with no '(' give false.
        int paren = meterLine.IndexOf('(');
        if (paren < 0)
        {
            return false;
        }

        for (int i = paren + 1; i < meterLine.Length; i++)
        {
            char c = meterLine[i];
            if (c == ')' || c == '*')
            {
                return false;
            }

            if (c >= '0' && c <= '9')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The table code a meter line should be added under, or null when our
    /// register map cannot say it.</summary>
    public static string SuggestCode(string meterLine)
    {
        if (meterLine == null)
        {
            return null;
        }

        int paren = meterLine.IndexOf('(');
        // A line starting with '(' has no code, so it gives null.
        if (paren <= 0)
        {
            return null;
        }

        string code = meterLine.Substring(0, paren);
        // The part after the last ':' is kept, so "1-0:1.8.0*255" becomes "1.8.0*255". The star
        // cut below then makes it "1.8.0*".
        int colon = code.LastIndexOf(':');
        if (colon >= 0)
        {
            code = code.Substring(colon + 1);
        }

        // Keep the truncation mark, drop what follows it.
        int star = code.IndexOf('*');
        if (star >= 0)
        {
            code = code.Substring(0, star + 1);
        }

        // The code must pass ObleroObisTable.ValidateCode and match back against the full line. In
        // "1-0:1.8.0*255(001234.5*kWh)", "1.8.0*" is found at index 4, after ':', with "255"
        // before '('.
        if (ObleroObisTable.ValidateCode(code) != null || !Matches(code, meterLine))
        {
            return null;
        }

        return code;
    }
}

/// <summary>One code seen on the wire; <see cref="Code"/> null for lines whose code
/// the table cannot hold.</summary>
public sealed class ObleroDiscoveredCode
{
    internal ObleroDiscoveredCode(ObleroTraceLine first)
    {
        // Built from the first line of its key. RawCode falls back to the whole meter line when
        // that line has no '('.
        Code = first.TableCode;
        RawCode = first.RawCode ?? first.MeterLine;
        Sample = first.Sample;
        FirstLine = first.MeterLine;
        Matched = first.Kind == ObleroTraceKind.Matched;
        ValueHasDigits = ObleroObisMatch.ValueHasDigits(first.MeterLine);
        // Seen and Matched are raised afterwards by ObleroDiscoveryList.Add.
        Seen = 1;
    }

    /// <summary>The code in table form, or null.</summary>
    public string Code { get; private set; }

    /// <summary>The code as the meter printed it (':' '*' included).</summary>
    public string RawCode { get; private set; }

    /// <summary>Sample from the first occurrence.</summary>
    public string Sample { get; private set; }

    /// <summary>Meter line from the first occurrence.</summary>
    public string FirstLine { get; private set; }

    public int Seen { get; internal set; }

    /// <summary>True once the device has answered this code with a sample ("+++").</summary>
    public bool Matched { get; internal set; }

    /// <summary>Only entries with a table code can be added in bulk.</summary>
    public bool Selectable
    {
        get { return Code != null; }
    }

    /// <summary>
    /// The value in parentheses holds a digit, i.e. is a reading.
    /// </summary>
    public bool ValueHasDigits { get; private set; }
}

public sealed class ObleroDiscoveryList
{
    private readonly List<ObleroDiscoveredCode> entries = new List<ObleroDiscoveredCode>();

    private readonly Dictionary<string, ObleroDiscoveredCode> byKey =
        new Dictionary<string, ObleroDiscoveredCode>(StringComparer.Ordinal);

    public IList<ObleroDiscoveredCode> Entries
    {
        // Read-only view in order of first sight.
        get { return entries.AsReadOnly(); }
    }

    /// <summary>Folds one trace line in; returns the entry when its code is seen first.</summary>
    public ObleroDiscoveredCode Add(ObleroTraceLine line)
    {
        // Stamp, Event and Other lines are ignored.
        if (line == null || (line.Kind != ObleroTraceKind.Unmatched && line.Kind != ObleroTraceKind.Matched))
        {
            return null;
        }

        // Lines with the same table code count as one entry.
        string key = line.TableCode != null ? "c:" + line.TableCode : "r:" + (line.RawCode ?? line.MeterLine);
        ObleroDiscoveredCode existing;
        if (byKey.TryGetValue(key, out existing))
        {
            existing.Seen++;
            // Matched only ever goes from false to true.
            if (line.Kind == ObleroTraceKind.Matched)
            {
                existing.Matched = true;
            }

            return null;
        }

        ObleroDiscoveredCode entry = new ObleroDiscoveredCode(line);
        entries.Add(entry);
        byKey.Add(key, entry);
        return entry;
    }
}

public sealed class ObleroTraceListenOptions
{
    public const int DefaultSilenceMs = 3000;

    /// <summary>
    /// The listen's own hard stop; discovery otherwise ends when the operator stops it.
    /// </summary>
    public static readonly TimeSpan DefaultMaxDuration = TimeSpan.FromSeconds(600);

    public ObleroTraceListenOptions()
    {
        MaxDuration = DefaultMaxDuration;
        SilenceMs = DefaultSilenceMs;
        // Cancel and the time limit are checked once per poll, so 100 ms bounds the stop delay on
        // streams that can time out.
        PollMs = 100;
    }

    public TimeSpan MaxDuration { get; set; }

    /// <summary>A telegram is over once no byte has arrived for this long.</summary>
    public int SilenceMs { get; set; }

    /// <summary>Read poll interval on the stream (also the cancel latency).</summary>
    public int PollMs { get; set; }

    /// <summary>Test seam: stubs inject a virtual clock so listens that end on their
    /// own wall clock do not spend real seconds.</summary>
    public Func<TimeSpan> Clock { get; set; }
}

public sealed class ObleroTraceListenResult
{
    public ObleroTraceListenResult()
    {
        Lines = new List<ObleroTraceLine>();
    }

    public ObleroTraceStopReason StopReason { get; set; }

    public IList<ObleroTraceLine> Lines { get; private set; }

    public int Telegrams { get; set; }
}

/// <summary>Reads a stream until cancelled or <see cref="ObleroTraceListenOptions.MaxDuration"/> has
/// passed, counting a telegram each time the meter falls silent for
/// <see cref="ObleroTraceListenOptions.SilenceMs"/> (default 3 s). The listener sets the receive
/// timeout to the poll interval and puts the previous value back on exit.</summary>
public static class ObleroTraceListener
{
    public static ObleroTraceListenResult Listen(
        Stream stream,
        ObleroTraceListenOptions options,
        Action<ObleroTraceLine> onLine,
        Action telegramEnd,
        CancellationToken stop)
    {
        if (stream == null)
        {
            throw new ArgumentNullException("stream");
        }

        if (options == null)
        {
            options = new ObleroTraceListenOptions();
        }

        Stopwatch watch = Stopwatch.StartNew();
        // An injected Clock drives both MaxDuration and SilenceMs.
        Func<TimeSpan> clock = options.Clock ?? delegate { return watch.Elapsed; };
        ObleroTraceListenResult result = new ObleroTraceListenResult();
        ObleroTraceParser parser = new ObleroTraceParser();
        byte[] buffer = new byte[512];

        TimeSpan started = clock();
        TimeSpan lastByte = started;
        bool inTelegram = false;
        // ReadTimeout is read only when CanTimeout, since streams without timeouts throw
        // InvalidOperationException on it.
        int oldTimeout = stream.CanTimeout ? stream.ReadTimeout : -1;
        try
        {
            while (true)
            {
                // Checks run only between reads. On a stream that cannot time out, Read blocks, so
                // a stop waits for the next byte.
                if (stop.IsCancellationRequested)
                {
                    result.StopReason = ObleroTraceStopReason.Cancelled;
                    break;
                }

                if (clock() - started >= options.MaxDuration)
                {
                    result.StopReason = ObleroTraceStopReason.TimeLimit;
                    break;
                }

                if (stream.CanTimeout)
                {
                    // Set on each pass and clamped to at least 1 ms, so a PollMs of 0 or below
                    // never reaches the stream.
                    stream.ReadTimeout = Math.Max(1, options.PollMs);
                }

                int read = ReadOrTimeout(stream, buffer);
                if (read > 0)
                {
                    inTelegram = true;
                    lastByte = clock();
                    foreach (ObleroTraceLine line in parser.Feed(buffer, 0, read))
                    {
                        result.Lines.Add(line);
                        if (onLine != null)
                        {
                            onLine(line);
                        }
                    }
                }
                else if (inTelegram)
                {
                    // Silence counts from the last read that carried bytes. At 3000 ms a telegram
                    // ends 3 s after its last byte, give or take one poll. A telegram still open
                    // at the stop is not counted.
                    if ((clock() - lastByte).TotalMilliseconds >= options.SilenceMs)
                    {
                        inTelegram = false;
                        result.Telegrams++;

                        // No telegram callback once a stop has been asked for.
                        if (telegramEnd != null && !stop.IsCancellationRequested)
                        {
                            telegramEnd();
                        }
                    }
                }
            }
        }
        finally
        {
            // A failing restore is swallowed so it cannot replace the exception that left the
            // loop.
            try
            {
                if (stream.CanTimeout)
                {
                    stream.ReadTimeout = oldTimeout;
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        return result;
    }

    /// <summary>One short read; a timeout, also on a socket stream, counts as zero bytes.</summary>
    private static int ReadOrTimeout(Stream stream, byte[] buffer)
    {
        try
        {
            // Read returning 0 means end of stream. Raising it keeps a closed link from passing as
            // endless silence, and the IOException leaves Listen after the timeout is restored.
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                throw new IOException("Link closed while listening");
            }

            return read;
        }
        catch (TimeoutException)
        {
            // A read timeout surfaces as TimeoutException on streams such as a serial port.
            return 0;
        }
        catch (IOException exception)
        {
            System.Net.Sockets.SocketException socket = exception.InnerException as System.Net.Sockets.SocketException;
            // Socket streams wrap a timeout as IOException with an inner SocketException of
            // TimedOut.
            if (socket != null && socket.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
            {
                return 0;
            }

            throw;
        }
    }
}

public sealed class ObleroObisDiscoveryResult
{
    public ObleroObisDiscoveryResult()
    {
        Codes = new ObleroDiscoveryList();
    }

    public ObleroDiscoveryList Codes { get; private set; }

    public ObleroTraceStopReason StopReason { get; set; }

    public int Telegrams { get; set; }

    /// <summary>How often the listen re-armed the device's mode.</summary>
    public int Rearms { get; set; }

    /// <summary>Telegram bytes that arrived while the device had no tracer armed - see
    /// <see cref="ObleroDevice.StopTrace"/>; proof when a discovery comes up empty.</summary>
    public int TraceDrop { get; set; }

    public int LinesRead { get; set; }
}

/// <summary>
/// The watch-the-wire loop: discovery mode (<see cref="ObleroRegisters.TraceLevelDiscovery"/>), lines
/// as they arrive, a new code -> <c>onNewCode</c>; the mode is armed again after each
/// telegram.
/// </summary>
public sealed class ObleroObisDiscovery
{
    private readonly ObleroDevice device;

    public ObleroObisDiscovery(ObleroDevice device)
    {
        if (device == null)
        {
            throw new ArgumentNullException("device");
        }

        this.device = device;
    }

    public ObleroObisDiscoveryResult Run(
        ObleroTraceListenOptions options,
        Action<ObleroDiscoveredCode> onNewCode,
        CancellationToken stop)
    {
        ObleroObisDiscoveryResult result = new ObleroObisDiscoveryResult();
        Stream stream = device.Master.Link.Stream;
        // Checked before StartTrace, so nothing is armed when the link has no stream.
        if (stream == null)
        {
            throw new InvalidOperationException("Connection is not open.");
        }

        device.StartTrace(ObleroRegisters.TraceLevelDiscovery);
        try
        {
            ObleroTraceListenResult listen = ObleroTraceListener.Listen(
                stream,
                options,
                delegate(ObleroTraceLine line)
                {
                    // Add returns an entry only on its first sight, so onNewCode fires once per
                    // key.
                    ObleroDiscoveredCode entry = result.Codes.Add(line);
                    if (entry != null && onNewCode != null)
                    {
                        onNewCode(entry);
                    }
                },
                delegate
                {
                    // Runs on the listening thread between reads, and not once a stop has been
                    // asked for.
                    device.RearmTrace(ObleroRegisters.TraceLevelDiscovery);
                    result.Rearms++;
                },
                stop);
            result.StopReason = listen.StopReason;
            result.Telegrams = listen.Telegrams;
            result.LinesRead = listen.Lines.Count;
        }
        finally
        {
            // StopTrace runs even when listening throws.
            result.TraceDrop = device.StopTrace().TraceDrop;
        }

        return result;
    }
}

/// <summary>
/// OBLERO v2.x: its settings block and limits.
/// </summary>
public static class ObleroV2
{
    /// <summary>Registers in the v2 settings block (0x80..0x85).</summary>
    public const int P1Count = 6;

    /// <summary>Tries of the generation probe before the card counts as silent.</summary>
    public const int GenerationProbeTries = 3;

    public const int DataRegisters = 0x30;

    // Largest block that is read in one request.
    public const int MaxSafeReadRegisters = 60;

    public static string SilentProbeText
    {
        // Reads "0xC0 silent on 3 tries".
        get { return "0xC0 silent on " + GenerationProbeTries.ToString(CultureInfo.InvariantCulture) + " tries"; }
    }

    /// <summary>Name of a v2 settings register.</summary>
    public static string P1Name(ushort register)
    {
        switch (register)
        {
            case 0x80: return "Modbus address";
            case 0x81: return "Read period (s)";
            case 0x82: return "Table id";
            case 0x83: return "Reading method";
            case 0x84: return "Init string sends";
            case 0x85: return "Meter count";
            default: return "0x" + register.ToString("X2", CultureInfo.InvariantCulture);
        }
    }

    public static string P1Hint(ushort register)
    {
        switch (register)
        {
            case 0x80: return "1..247";
            case 0x81: return "5..255 s";
            // 0x30..0x40 is 48..64, which the screen shows in decimal.
            case 0x82: return "0x30..0x40 (decimal here)";
            case 0x83: return "0 whole telegram at once · 1 line by line (default; extended builds take 1 only)";
            case 0x84: return "0 off .. 4";
            case 0x85: return "1..10 (extended builds 1..4)";
            default: return "not on OBLERO v2.x";
        }
    }

    /// <summary>Null when the value fits the register, else the reason it does not.</summary>
    public static string ValidateP1(ushort register, int value)
    {
        // Both ends are inclusive, so 65 on 0x82 gives "must be 48..64, got 65".
        switch (register)
        {
            case 0x80: return Range(value, 1, 247);
            case 0x81: return Range(value, 5, 255);
            case 0x82: return Range(value, 0x30, 0x40);
            case 0x83: return Range(value, 0, 1);
            case 0x84: return Range(value, 0, 4);
            case 0x85: return Range(value, 1, 10);
            default: return "0x" + register.ToString("X2", CultureInfo.InvariantCulture) +
                " is not writable on OBLERO v2.x (only 0x80..0x85)";
        }
    }

    /// <summary>
    /// A meter address entered as digits: there is no address text register on this
    /// build, so it is stored as a 32-bit number, leading zeros dropped.
    /// </summary>
    public static string ValidateIecAddress(string input, out uint value)
    {
        value = 0;
        string text = (input ?? "").Trim();
        // Empty or blank input is accepted and gives 0, the same value as "0".
        if (text.Length == 0)
        {
            return null;
        }

        foreach (char c in text)
        {
            if (c < '0' || c > '9')
            {
                return "OBLERO v2.x has no address text register - digits only, found '" + c + "'";
            }
        }

        ulong parsed;
        // uint.MaxValue is 4294967295, ten digits. "4294967296" fails the range test, and more
        // than ten digits fail even when leading zeros would bring the value in range.
        if (text.Length > 10 || !ulong.TryParse(text, out parsed) || parsed > uint.MaxValue)
        {
            return "OBLERO v2.x address is a 32-bit number (0.." + uint.MaxValue.ToString() + "), got " + text;
        }

        value = (uint)parsed;
        return null;
    }

    /// <summary>
    /// Registers the v2 card takes in a multiple-register write: 0x00A0 and 0x00AC..0x00BC.
    /// </summary>
    public static bool IsWritableMultiple(ushort register)
    {
        // 0xAC..0xBC is 17 registers, both ends included.
        return register == 0x00A0 || (register >= 0x00AC && register <= 0x00BC);
    }

    private static string Range(int value, int min, int max)
    {
        if (value >= min && value <= max)
        {
            return null;
        }

        return "must be " + min.ToString(CultureInfo.InvariantCulture) + ".." +
               max.ToString(CultureInfo.InvariantCulture) + ", got " + value.ToString(CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Step 3 of the discovery wizard: backup, table, discovery, snapshot.
/// </summary>
public sealed class ObisDiscoveryRun
{
    /// <summary>The device's table before its first write.</summary>
    public ObleroObisBackup Backup { get; internal set; }

    /// <summary>Whether the discovery table was written to the device.</summary>
    public bool DiscoveryTableWritten { get; internal set; }

    public ObleroObisDiscoveryResult Result { get; internal set; }

    /// <summary>Capability block re-read after discovery; null when unreadable.</summary>
    public int? CapsRead { get; internal set; }

    public bool ListenUnsupported { get; internal set; }
}
