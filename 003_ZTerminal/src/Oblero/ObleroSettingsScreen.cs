/*
 * Builds the settings-screen rows for an OBLERO card and the text the screen shows for them.
 * Rows(generation) builds a new list on each call. A V2 card gets six rows; every other generation
 * gets eleven, adding meter protocol, modem framing, broadcast mode, FC04 word order and write
 * lock, with 0x83 as BCC mode instead of reading method. Each row turns a register value into
 * display text by its kind, and it parses device cell strings back, reading a "0 (" prefix as an
 * unprogrammed zero. ObleroSettingChange pairs a row with its device and wanted values, and
 * WriteSummary joins those pairs into the confirm line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Oblero;

/// <summary>
/// One register as the screen shows it; the internal setters are filled by object initializers in
/// ObleroSettingsScreen.Rows.
/// </summary>
public sealed class ObleroSettingRow
{
    internal ObleroSettingRow(
        ushort register,
        ObleroSettingCard card,
        ObleroSettingKind kind,
        string label,
        string hint)
    {
        Register = register;
        Card = card;
        Kind = kind;
        Label = label;
        Hint = hint;
        // Unit starts empty so ValueText can append it to Number rows without a null check; only
        // the read period row sets it, to " s".
        Unit = "";
    }

    public ushort Register { get; private set; }
    public ObleroSettingCard Card { get; private set; }
    public ObleroSettingKind Kind { get; private set; }
    public string Label { get; private set; }
    public string Hint { get; private set; }

    public string CheckText { get; internal set; }

    public string Unit { get; internal set; }

    /// <summary>
    /// Choices stays null on Number and Check rows, and ChoiceOf then returns null.
    /// </summary>
    public IList<ObleroSettingChoice> Choices { get; internal set; }

    public string AddressTip
    {
        get { return "Address 0x" + Register.ToString("X2", CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Linear scan where the first choice with the value wins; null when there are no choices or
    /// the value is not listed.
    /// </summary>
    public ObleroSettingChoice ChoiceOf(int value)
    {
        if (Choices == null)
        {
            return null;
        }
        foreach (ObleroSettingChoice c in Choices)
        {
            if (c.Value == value)
            {
                return c;
            }
        }

        return null;
    }

    /// <summary>
    /// Examples: a Check row shows 0 as "off" and any other value, negatives included, as "on"; a
    /// Choice row with 7 unlisted shows "Setting 7"; a Number row with 5 and Unit " s" shows "5 s".
    /// </summary>
    public string ValueText(int value)
    {
        switch (Kind)
        {
            case ObleroSettingKind.Check:
                return value == 0 ? "off" : "on";
            case ObleroSettingKind.Choice:
                {
                    ObleroSettingChoice c = ChoiceOf(value);
                    return c == null
                        ? "Setting " + value.ToString(CultureInfo.InvariantCulture)
                        : c.Name;
                }
            default:
                return value.ToString(CultureInfo.InvariantCulture) + Unit;
        }
    }

    public string DeviceText(int value, bool unprogrammed)
    {
        return ValueText(value) + (unprogrammed ? " (not set)" : "");
    }

    /// <summary>
    /// A cell such as "12" parses as 12; one starting "0 (" counts as an unprogrammed 0; any other
    /// text that does not parse is returned unchanged.
    /// </summary>
    public string DeviceCellText(string deviceValue)
    {
        string raw = deviceValue ?? "";
        int number;
        bool parsed = int.TryParse(
            raw,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out number);
        // Only checked after the parse failed, so a plain "0" is a programmed zero and not "(not
        // set)".
        bool unprogrammed = !parsed && raw.StartsWith("0 (", StringComparison.Ordinal);
        if (!parsed && !unprogrammed)
        {
            return raw;
        }

        // Check rows show no value text, only the unprogrammed marker, since DeviceCellOn carries
        // their state.
        if (Kind == ObleroSettingKind.Check)
        {
            return unprogrammed ? "(not set)" : "";
        }

        // Example: a Choice row given "0 (x" gives DeviceText(0, true), the name of choice 0
        // followed by " (not set)".
        return DeviceText(parsed ? number : 0, unprogrammed);
    }

    public bool? DeviceCellOn(string deviceValue)
    {
        if (Kind != ObleroSettingKind.Check)
        {
            return null;
        }

        string raw = deviceValue ?? "";
        int number;
        if (int.TryParse(
            raw,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out number))
        {
            return number != 0;
        }

        // An unprogrammed check reads as off; other unparsable text gives null, meaning the state
        // is unknown.
        return raw.StartsWith("0 (", StringComparison.Ordinal) ? (bool?)false : null;
    }

    /// <summary>
    /// A choice's own non-empty hint wins over the row hint; otherwise the row hint is returned,
    /// which is empty on the BCC mode and reading method rows.
    /// </summary>
    public string HintFor(int? value)
    {
        if (Kind == ObleroSettingKind.Choice && value.HasValue)
        {
            ObleroSettingChoice c = ChoiceOf(value.Value);
            if (c != null && !string.IsNullOrEmpty(c.Hint))
            {
                return c.Hint;
            }
        }

        return Hint;
    }
}

/// <summary>
/// A write the operator has seen: "R129 5 → 2" in a confirm list, or one line of
/// the device card after a save.
/// </summary>
public sealed class ObleroSettingChange
{
    /// <summary>
    /// Device and Wanted are raw register values; their text comes from Row when the summary is
    /// built.
    /// </summary>
    public ObleroSettingChange(ObleroSettingRow row, int device, int wanted)
    {
        if (row == null)
        {
            throw new ArgumentNullException("row");
        }

        Row = row;
        Device = device;
        Wanted = wanted;
    }

    public ObleroSettingRow Row { get; private set; }
    public int Device { get; private set; }
    public int Wanted { get; private set; }
}

public static class ObleroSettingsScreen
{
    public static readonly string MeterReadingTitle = "Meter reading";

    public static readonly string ModbusTitle = "Modbus and device";

    public static readonly string InitStringTitle = "Init string";

    public static readonly string WriteLockText =
        "On: other Modbus masters need the write key; ZTerminal sends it for you.";

    public static readonly string LockNote = "When the lock is on, ZTerminal sends the write key for you.";

    public static readonly string MeterProtocolNote = ObleroA3Text.MeterProtocolNote;

    public static readonly string InitBytesNote =
        "Exactly 4 bytes in hex, for example 01 02 03 04. They are sent to the meter " +
        "before each request when Sends is above 0.";

    private static readonly string Dot = " · ";

    private static readonly string Arrow = " → ";

    private static readonly string Le = "\u2264";

    private static readonly string Times = "\u00d7";

    /// <summary>The screen's rows for the card's generation.</summary>
    public static IList<ObleroSettingRow> Rows(ObleroGeneration generation)
    {
        // Every generation other than V2 gets the larger register map.
        bool v2 = generation == ObleroGeneration.V2;
        List<ObleroSettingRow> rows = new List<ObleroSettingRow>();
        // The non-v2 card tops out at 254 s and v2 at 255, the v2 range matching ObleroV2.ValidateP1.
        rows.Add(new ObleroSettingRow(
            0x81,
            ObleroSettingCard.MeterReading,
            ObleroSettingKind.Number,
            "Read period",
            v2 ? "5..255 s" : "5..254 s") { Unit = " s" });
        // 48..64 is 0x30..0x40 in decimal, the range ObleroV2.ValidateP1 enforces.
        rows.Add(new ObleroSettingRow(
            0x82,
            ObleroSettingCard.MeterReading,
            ObleroSettingKind.Number,
            "Table id",
            "48..64"));
        // Register 0x83 is a different setting per generation, so both helpers use the same
        // address with different choices.
        rows.Add(v2 ? ReadingMethod() : BccMode());
        rows.Add(new ObleroSettingRow(
            0x85,
            ObleroSettingCard.MeterReading,
            ObleroSettingKind.Number,
            "Meter count",
            v2
                ? "1..10 (extended builds 1..4)"
                : "1..10; rows " + Times + " meters " + Le + " 256"));
        // Meter protocol 0x9F sits on the meter reading card, before the Modbus rows.
        if (!v2)
        {
            rows.Add(MeterProtocol());
        }

        rows.Add(new ObleroSettingRow(
            0x80,
            ObleroSettingCard.ModbusAndDevice,
            ObleroSettingKind.Number,
            "Modbus address",
            "1..247"));
        if (!v2)
        {
            // All three framing choices carry the row's note, so HintFor shows the same text
            // whichever is chosen.
            rows.Add(new ObleroSettingRow(
                0x86,
                ObleroSettingCard.ModbusAndDevice,
                ObleroSettingKind.Choice,
                "Modem framing",
                MeterProtocolNote)
            {
                Choices = new[]
                {
                    new ObleroSettingChoice(0, "8N1", MeterProtocolNote),
                    new ObleroSettingChoice(1, "8E1", MeterProtocolNote),
                    new ObleroSettingChoice(2, "8O1", MeterProtocolNote),
                },
            });
            rows.Add(new ObleroSettingRow(
                0x87,
                ObleroSettingCard.ModbusAndDevice,
                ObleroSettingKind.Choice,
                "Broadcast mode",
                "Writes always apply.")
            {
                Choices = new[]
                {
                    new ObleroSettingChoice(0, "Answers all", "Answers broadcast reads and writes. Writes always apply."),
                    new ObleroSettingChoice(1, "Answers reads", "Answers broadcast reads, not writes. Writes always apply."),
                    new ObleroSettingChoice(2, "Silent", "Never answers a broadcast. Writes always apply."),
                },
            });
            rows.Add(new ObleroSettingRow(
                0x88,
                ObleroSettingCard.ModbusAndDevice,
                ObleroSettingKind.Check,
                "FC04 word order",
                "low word first") { CheckText = "Words reversed" });
            rows.Add(new ObleroSettingRow(
                0x89,
                ObleroSettingCard.ModbusAndDevice,
                ObleroSettingKind.Check,
                "Write lock",
                WriteLockText) { CheckText = "Write lock" });
        }

        rows.Add(new ObleroSettingRow(
            0x84,
            ObleroSettingCard.InitString,
            ObleroSettingKind.Number,
            "Sends",
            "0 off · 1..4 times before each request"));

        return rows;
    }

    /// <summary>The row for a register on that map, or null on the other map.</summary>
    public static ObleroSettingRow Row(ushort register, ObleroGeneration generation)
    {
        // Each call rebuilds the whole list, so the row returned is a fresh object; null when the
        // register is not on that generation's map, for example 0x86 on V2.
        foreach (ObleroSettingRow row in Rows(generation))
        {
            if (row.Register == register)
            {
                return row;
            }
        }

        return null;
    }

    public static string CardNote(bool v2)
    {
        // The closing sentence depends on the card: V2 says refused values are not kept, other
        // cards get the lock note.
        return "Values are read from the card; change “ours” and use the bar above." + " " +
               (v2 ? "A value the card refuses is not kept." : LockNote);
    }

    /// <summary>"Meter 2": cards start meters at 1, so 0 never names one.</summary>
    public static string MeterLabel(int index)
    {
        return "Meter " + ScreenNumber.FromOne(index);
    }

    /// <summary>"meter 1" inside a stamp.</summary>
    public static string MeterName(int index)
    {
        return "meter " + ScreenNumber.FromOne(index);
    }

    /// <summary>"3 changes: Read period 5 → 2 s · Modbus address 1 → 2": what the
    /// confirm step writes.</summary>
    public static string WriteSummary(IList<ObleroSettingChange> changes)
    {
        if (changes == null || changes.Count == 0)
        {
            return "";
        }

        List<string> parts = new List<string>();
        foreach (ObleroSettingChange change in changes)
        {
            // Number rows show the device value bare and the wanted one with its unit, giving
            // "Read period 5 → 2 s"; Choice and Check rows show names or on/off on both sides.
            string device = change.Row.Kind == ObleroSettingKind.Number
                ? change.Device.ToString(CultureInfo.InvariantCulture)
                : change.Row.ValueText(change.Device);
            parts.Add(change.Row.Label + " " + device + Arrow + change.Row.ValueText(change.Wanted));
        }

        // The count prefix comes from PendingChanges.Summary, and the parts are joined with " · ".
        return PendingChanges.Summary(changes.Count) + ": " + string.Join(Dot, parts.ToArray());
    }

    public static string LockBarText(bool v2, bool lockOn)
    {
        if (v2)
        {
            // The V2 text ignores lockOn entirely.
            return "This card has no write lock. A value it refuses is not kept.";
        }

        return lockOn
            ? "Write lock is on; ZTerminal sends the write key for you."
            : "Write lock is off on the card, so no key is needed for this write.";
    }

    public static string ValidateMeterProtocol(int value, int caps)
    {
        // The capability check comes first, so a card without the setting is refused even for a
        // value in range.
        if (!ObleroCaps.HasMeterProtocol(caps))
        {
            return "this card has no meter protocol setting";
        }

        // 0..1 are exactly the two choices of the MeterProtocol row.
        if (value < 0 || value > 1)
        {
            return "must be 0..1, got " + value.ToString(CultureInfo.InvariantCulture);
        }

        return null;
    }

    private static ObleroSettingRow BccMode()
    {
        return new ObleroSettingRow(
            0x83,
            ObleroSettingCard.MeterReading,
            ObleroSettingKind.Choice,
            "BCC mode",
            "")
        {
            Choices = new[]
            {
                new ObleroSettingChoice(
                    0, "Verified + fallback", "Checks the meter's checksum; reads on if it is missing."),
                new ObleroSettingChoice(
                    1, "Line mode + filter", "Reads line by line without the checksum and filters odd values."),
                new ObleroSettingChoice(2, "Strict", "Keeps a reading only when its checksum is right."),
            },
        };
    }

    /// <summary>The v2 card's register where the base build has
    /// 0x83 BCC mode.</summary>
    private static ObleroSettingRow ReadingMethod()
    {
        return new ObleroSettingRow(
            0x83,
            ObleroSettingCard.MeterReading,
            ObleroSettingKind.Choice,
            "Reading method",
            "")
        {
            Choices = new[]
            {
                new ObleroSettingChoice(0, "Whole telegram", "Reads the whole telegram at once."),
                new ObleroSettingChoice(1, "Line by line", "Reads line by line (default; extended builds take this only)."),
            },
        };
    }

    private static ObleroSettingRow MeterProtocol()
    {
        // The row and both choices share one hint, so HintFor returns the same text for any value.
        string hint = "Automatic or Mode D. " + MeterProtocolNote;
        return new ObleroSettingRow(
            0x9F,
            ObleroSettingCard.MeterReading,
            ObleroSettingKind.Choice,
            "Meter protocol",
            hint)
        {
            Choices = new[]
            {
                new ObleroSettingChoice(0, "Automatic", hint),
                new ObleroSettingChoice(1, "Mode D", hint),
            },
        };
    }
}
