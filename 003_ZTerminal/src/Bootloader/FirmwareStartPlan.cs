using System;
using System.Collections.Generic;
using System.Globalization;
using ZTerminal.Talsara;
using ZTerminal.Oblero;
using ZTerminal.Modbus;

namespace ZTerminal.Bootloader;

// A device on the bus as the Firmware page knows it, whether read here or taken from Overview.
public sealed class FirmwareDevice
{
    /// <summary>
    /// DeviceLine treats only FromOverview specially. Any other Source reads as "read here".
    /// </summary>
    public const string FromOverview = "Overview";
    public const string FromThisPage = "this page";

    public int Unit { get; set; }

    // "OBLERO RTU", "TALSARA IO", or a TALSARA product name such as "TALSARA IO 8DO".
    public string Product { get; set; }

    // Null when the read did not say how the card takes a new build.
    public bool? InPlace { get; set; }

    // The hardware type the card reported. Null when the read did not say it. A TALSARA reader fills
    // this in itself from the diagnostics, which carry it.
    public int? BoardHardwareType { get; set; }

    // The firmware the card reported, with its date when there is one, or "" when not read.
    public string Firmware { get; set; }

    // FromOverview or FromThisPage.
    public string Source { get; set; }

    public string Text
    {
        get
        {
            // "Unknown" is the product Probe gives when it could not name the device.
            if (Product == null || Product == "Unknown") return "unknown device";
            string version = StampOrEmpty(Firmware);
            // Only the part before the first space is shown, so a date after the version is
            // dropped.
            return version.Length != 0 ? Product + " " + version.Split(' ')[0] : Product;
        }
    }

    // "" when the build carries no real stamp.
    private static string StampOrEmpty(string firmware)
        => ObleroFirmwareStamp.StampOrEmpty(firmware);

    // One row of Survey becomes the device the page works from.
    public static FirmwareDevice FromSurveyRow(SurveyRow row, string source)
    {
        // An unanswered row gives null, which DeviceLine shows as "not read yet".
        if (row == null || !row.Answered) return null;
        return new FirmwareDevice
        {
            Unit = row.Unit,
            Product = row.Product,
            InPlace = row.InPlace,
            BoardHardwareType = row.BoardHardwareType,
            Firmware = StampOrEmpty(row.Firmware),
            Source = source,
        };
    }

    // An OBLERO the uploader reached, in the same words Survey uses.
    public static FirmwareDevice FromOblero(int unit, ObleroIdentity identity, int? boardHardwareType, string source)
    {
        if (identity == null) return null;
        return new FirmwareDevice
        {
            Unit = unit,
            Product = "OBLERO RTU",
            InPlace = UpdateMethodText.ForOblero(identity),
            BoardHardwareType = boardHardwareType,
            Firmware = identity.Running != null && !identity.Running.IsBlank ? identity.Running.ToString() : "",
            Source = source,
        };
    }

    public static FirmwareDevice FromTalsara(int unit, string product, bool answered, TalsaraDiagnostics diagnostics, string firmware, string source)
    {
        if (!answered) return null;
        return new FirmwareDevice
        {
            Unit = unit,
            Product = string.IsNullOrEmpty(product) ? "TALSARA IO" : product,
            InPlace = UpdateMethodText.ForTalsara(true, diagnostics),
            BoardHardwareType = diagnostics != null ? diagnostics.HardwareType : 7,
            Firmware = StampOrEmpty(firmware),
            Source = source,
        };
    }
}

public sealed class FileCheck
{
    public FileMatch Match { get; set; }
    public string Sentence { get; set; }
}

public sealed class StartRoute
{
    public StartRouteKind Kind { get; set; }
    public string Sentence { get; set; }
}

public sealed class ProbeResult
{
    public bool Answered { get; set; }
    public string Product { get; set; }
}

// The Firmware page's decisions, kept apart from the form. What a file is worth is the
// hardware type in its header.
public static class FirmwareStartPlan
{
    public const string NoAnswerSentence = "The device does not answer. Check the unit id and the speed; if writing stopped halfway, recover it: press Start recovery, then turn the device off and on.";
    public const string StartRecoveryText = "Start recovery";
    public const string RecoveryFileSentence = "The device does not answer. Check the unit id and the speed; only a legacy-loader file can recover it, so choose that file.";
    public const string InPlaceNoAnswerSentence = "The device does not answer. Check the unit id and the speed; this device updates in place and does not need recovery.";

    // The product a header's hardware type is for; null for an unknown type.
    public static FirmwareTarget? TargetOf(FirmwareImage image)
    {
        if (image == null) return null;
        int hw = image.HeaderHardwareType;
        if (HardwareType.IsObleroFamily(hw)) return FirmwareTarget.Oblero;
        if (hw == 7 || HardwareType.IsTalsaraAb(hw) || hw == 19) return FirmwareTarget.Talsara;
        return null;
    }

    // Which product a file is for, in the words the Device button uses.
    public static string FileProductName(FirmwareImage image)
    {
        if (image == null) return "";
        int hw = image.HeaderHardwareType;
        if (HardwareType.IsObleroFamily(hw)) return "OBLERO RTU";
        if (hw == 7) return "TALSARA IO";
        if (HardwareType.IsTalsaraAb(hw)) return "TALSARA IO " + TalsaraShortName(hw);
        if (hw == 19) return "TALSARA V-I";
        return "";
    }

    // What a file is for: the product, and for OBLERO the kind of card.
    public static string PurposeSentence(FirmwareImage image)
    {
        if (image == null) return "";
        int hw = image.HeaderHardwareType;
        // Tested before the family test so that type 8 gets its own wording.
        if (hw == 8) return "OBLERO RTU firmware, field card";
        if (HardwareType.IsObleroFamily(hw)) return "OBLERO RTU firmware, new production card";
        string name = FileProductName(image);
        return name.Length > 0 ? name + " firmware" : "";
    }

    // "v1.41 · 10.12.2025 · 258 KB", the size rounded up to whole KB.
    public static string DetailSentence(FirmwareImage image)
    {
        if (image == null) return "";
        // Rounded up to whole KB: a length of 264193 bytes gives 259 KB, and 0 bytes gives 0 KB.
        int kb = (image.Length + 1023) / 1024;
        string size = kb.ToString(CultureInfo.InvariantCulture) + " KB";
        // The date is day.month.year, zero-padded, for example 10.12.2025. Without a name stamp
        // only the size is shown.
        return image.HasNameStamp
            ? "v" + image.VersionMajor.ToString(CultureInfo.InvariantCulture) + "." + image.VersionMinor.ToString(CultureInfo.InvariantCulture) + Dot + image.BuildDay.ToString("00", CultureInfo.InvariantCulture) + "." + image.BuildMonth.ToString("00", CultureInfo.InvariantCulture) + "." + image.BuildYear.ToString("0000", CultureInfo.InvariantCulture) + Dot + size
            : size;
    }

    // Null when no file is chosen.
    public static string HeaderTip(FirmwareImage image)
        => image != null ? "header hardware type " + image.HeaderHardwareType.ToString(CultureInfo.InvariantCulture) : null;

    // A file whose type no product claims, or that fails its own check, answered before Start is pressed.
    public static string FileProblemSentence(FirmwareImage image)
    {
        if (image == null) return "";
        // The file is checked against its own header type, so this tests only that the file is
        // consistent with itself, not that it suits any device.
        if (TargetOf(image) == null || image.Check((byte)image.HeaderHardwareType, false).Count > 0)
            return "This is not a firmware file for OBLERO RTU or TALSARA IO. Choose another file.";
        return "";
    }

    // The file against the device it is being picked for. Unit may be 0 (none picked).
    public static FileCheck Check(FirmwareImage image, FirmwareDevice device, int unit)
    {
        FileCheck none = new FileCheck { Match = FileMatch.Unknown, Sentence = "" };
        // A reading taken for another unit never judges the file, so it goes back to Unknown with
        // no sentence. A device whose Unit is not 0 never matches the "none picked" value 0.
        if (image == null || device == null || device.Unit != unit) return none;
        FirmwareTarget? fileProduct = TargetOf(image);
        // An unusable file gets no match sentence here, because FileProblemSentence already words
        // it.
        if (fileProduct == null || FileProblemSentence(image).Length > 0) return none;
        FirmwareTarget? devProduct = FamilyOf(device.Product);
        if (devProduct == null) return none;
        string where = unit.ToString(CultureInfo.InvariantCulture);
        int hw = image.HeaderHardwareType;
        // Same family is not enough: an A/B TALSARA file is refused for a TALSARA V-I.
        if (devProduct != fileProduct || (device.Product == "TALSARA V-I" && HardwareType.IsTalsaraAb(hw)))
            return Mismatch("This file is for " + FileProductName(image) + ", but unit " + where + " is " + Article(device.Product) + " " + device.Product + ". Choose the file made for this device.");
        if (device.Product == "TALSARA V-I" || device.InPlace == null) return none;   // refused anyway, or no reading
        // The legacy loader's type for the product, the same values as
        // FirmwareUploadPlan.HardwareTypeOf: 8 for OBLERO, 7 for TALSARA.
        int recovery = devProduct == FirmwareTarget.Oblero ? 8 : 7;
        int devBoard;
        if (device.InPlace.Value)
        {
            if (device.BoardHardwareType == null) return none;   // the reading said in-place, then not which board: nothing to say yet
            devBoard = device.BoardHardwareType.Value;
        }
        else
            devBoard = recovery;
        if (hw == devBoard)
            return new FileCheck { Match = FileMatch.Matches, Sentence = "The file matches unit " + where + "." };
        // Reached only when the file is not the legacy loader type, so a power-cycle card was
        // given an in-place file.
        if (!device.InPlace.Value)
            return Mismatch("This file is for in-place updates, but unit " + where + " updates with a power cycle. Choose the file made for this device.");
        // An in-place card given a legacy loader file. For example, an in-place OBLERO with board
        // type 8 would already have matched above, so this only fires when the board differs from
        // 8.
        if (hw == recovery)
            return Mismatch("This file is for the legacy loader, but unit " + where + " updates in place. Choose the file made for this device.");
        return Mismatch(devProduct == FirmwareTarget.Oblero
            ? "This file is for another board revision. Choose the file made for this device."
            : "This file is for another TALSARA IO type. Choose the file made for this device.");
    }

    // Whether Start reads the device first, asks for recovery or refuses, and what it tells the
    // operator.
    public static StartRoute Route(bool answered, string product, FirmwareTarget fileTarget)
    {
        if (!answered)
            return new StartRoute { Kind = StartRouteKind.Recover, Sentence = NoAnswerSentence };
        FirmwareTarget? devProduct = FamilyOf(product);
        // A product name FamilyOf does not know, "Unknown" included, is read rather than refused.
        // Only a known product of the other family is refused.
        if (devProduct != null && devProduct != fileTarget)
            return new StartRoute
            {
                Kind = StartRouteKind.Refuse,
                Sentence = "The device is " + Article(product) + " " + product + ", but the file is for " + (fileTarget == FirmwareTarget.Oblero ? "OBLERO RTU" : "TALSARA IO") + ". Nothing was sent.",
            };
        return new StartRoute { Kind = StartRouteKind.Read, Sentence = "" };
    }

    // Why Start recovery cannot write this file, or "" when it can: the file must pass its check
    // and its header must name the legacy loader's hardware type for its product.
    public static string RecoveryRefusal(FirmwareImage image)
    {
        if (image == null) return RecoveryFileSentence;
        string problem = FileProblemSentence(image);
        if (problem.Length > 0) return problem;
        // RecoveryRefusal: an in-place file that passes its own check is still refused. Only the
        // legacy loader type, 7 for TALSARA and 8 for OBLERO, can be written by recovery.
        FirmwareTarget target = TargetOf(image).Value;   // FileProblemSentence returned first for any other header kind
        if (image.HeaderHardwareType != FirmwareUploadPlan.HardwareTypeOf(target)) return RecoveryFileSentence;
        return "";
    }

    // A card known to update in place does not need recovery; otherwise the file decides.
    public static string RecoveryRefusal(FirmwareImage image, FirmwareDevice known)
    {
        // Only a reading that said in-place stops recovery. InPlace null or false leaves the
        // decision to the file.
        if (known != null && known.InPlace == true)
            return InPlaceNoAnswerSentence;
        return RecoveryRefusal(image);
    }

    // The hardware type the card says it is, or null when it does not answer.
    public static int? ReadObleroBoard(ObleroDevice device, int caps)
    {
        if (device == null) throw new ArgumentNullException("device");
        try
        {
            // A refused read is treated like silence: the caller gets null in both cases.
            return device.ReadHardwareType(caps);
        }
        catch (ModbusNoReplyException)
        {
            return null;
        }
        catch (ModbusException)
        {
            return null;
        }
    }

    // An answering device takes the power-cycle route; a silent one is recovered.
    public static UploadMethod MethodFor(bool answered)
    {
        return answered ? UploadMethod.PowerCycle : UploadMethod.Recovery;
    }

    // Reads the identity block and names the product; a device that refuses the read answered,
    // but is unknown.
    public static ProbeResult Probe(ModbusMaster master, byte unit)
    {
        if (master == null) throw new ArgumentNullException("master");
        // Set before the read and never reset here, so later reads on this master keep it.
        master.RetryFirstSilence = true;
        ushort[] identity;
        try
        {
            // Ten registers from 160 make up the identity block that DeviceSurvey.Classify names.
            identity = master.ReadHoldingRegisters(unit, 160, 10);
        }
        catch (ModbusNoReplyException)
        {
            return new ProbeResult { Answered = false, Product = "Unknown" };
        }
        catch (ModbusException)
        {
            // A Modbus error reply still proves something sits at that unit, so it counts as
            // answered, unlike silence.
            return new ProbeResult { Answered = true, Product = "Unknown" };
        }
        return new ProbeResult { Answered = true, Product = DeviceSurvey.Classify(unit, identity).Product };
    }

    // The same kind of read Survey's row is. An in-place OBLERO whose reading did not carry its
    // board is asked for it once more.
    public static FirmwareDevice Detect(ModbusMaster master, byte unit)
    {
        if (master == null) throw new ArgumentNullException("master");
        FirmwareDevice device = FirmwareDevice.FromSurveyRow(DeviceSurvey.Identify(master, unit), FirmwareDevice.FromThisPage);
        if (device == null) return null;
        if (device.Product == "OBLERO RTU" && device.InPlace == true && device.BoardHardwareType == null)
        {
            // One extra read only. On any Modbus failure BoardHardwareType stays null, and Check
            // then says nothing about the file.
            try { device.BoardHardwareType = master.ReadHoldingRegisters(unit, 223, 1)[0]; }
            catch (ModbusNoReplyException) { }
            catch (ModbusException) { }
        }
        return device;
    }

    public static string DeviceLine(FirmwareDevice device, int unit)
    {
        if (device == null || device.Unit != unit) return "not read yet";
        string where = unit.ToString(CultureInfo.InvariantCulture);
        return (device.Source == FirmwareDevice.FromOverview ? "from Overview: " : "read here: ") + "unit " + where + Dot + device.Text;
    }

    private static FileCheck Mismatch(string sentence)
    {
        return new FileCheck { Match = FileMatch.Mismatch, Sentence = sentence };
    }

    // "OBLERO RTU" is OBLERO; "TALSARA IO" and "TALSARA V-I" are TALSARA. A name this page does not know answers null.
    private static FirmwareTarget? FamilyOf(string product)
    {
        if (product == "OBLERO RTU") return FirmwareTarget.Oblero;
        if (product == "TALSARA IO" || product == "TALSARA V-I") return FirmwareTarget.Talsara;
        return null;
    }

    // "an OBLERO RTU", "a TALSARA IO", "a TALSARA V-I".
    private static string Article(string product)
    {
        // "an" only for names starting with a capital O. An empty or null name gets "a", and so
        // does every TALSARA name.
        return string.IsNullOrEmpty(product) || product[0] != 'O' ? "a" : "an";
    }

    private static string TalsaraShortName(int hw)
    {
        switch (hw)
        {
            case 15: return "8DO";
            case 16: return "8DI";
            case 17: return "8AI";
            case 18: return "5AO";
            // A type not listed shows as "hw" and its number, for example "hw 20".
            default: return "hw " + hw.ToString(CultureInfo.InvariantCulture);
        }
    }

    private static readonly string Dot = " · ";
}

/// <summary>
/// DecideTalsara returns this type too, so it carries TALSARA decisions as well as OBLERO ones.
/// </summary>
public sealed class ObleroUploadDecision
{
    // Which path the upload takes for the card.
    public ObleroUploadPath Path { get; set; }

    public bool Refused { get; set; }
    public string RefusalSentence { get; set; }

    // Set when the file may leave the card unable to update over the serial line again.
    public bool NeedsConfirmation { get; set; }

    // Set when the device runs 3.x or later: it may not enter update mode over the line.
    // Information only.
    public string InfoSentence { get; set; }

    public string DeviceLine { get; set; }
}

// The uploader's choices and the wording for each device, file and result.
public static class FirmwareUploadPlan
{
    public const string PowerCycleName = "Power cycle";
    public const string RecoveryName = "Recovery";
    public const int TriggerWindowMs = 20000;
    public const int QuietMs = 3000;
    public const int AnnounceWaitMs = 27000;
    public const string ConfirmationSentence = "After this update the device cannot be updated again over the serial line; a programmer is needed. Continue?";
    /// <summary>
    /// With AfterUploadReadIntervalMs this allows about 5 s of waiting after the upload.
    /// </summary>
    public const int AfterUploadReadTries = 5;
    public const int AfterUploadReadIntervalMs = 1000;
    public const string TableNeededSentence = "The card needs an OBIS table before it reads meters: open OBLERO, OBIS table.";

    public static IList<string> MethodNames
    {
        // A new array on each call, so a caller cannot change the list others see.
        get { return new[] { PowerCycleName, RecoveryName }; }
    }

    public static UploadMethod MethodOf(string name)
    {
        // Any name other than RecoveryName, null included, means power cycle.
        return name == RecoveryName ? UploadMethod.Recovery : UploadMethod.PowerCycle;
    }

    public static string NameOf(FirmwareTarget target)
    {
        return target == FirmwareTarget.Talsara ? "TALSARA" : "OBLERO";
    }

    // The legacy loader's hardware type for each product.
    public static byte HardwareTypeOf(FirmwareTarget target)
    {
        return target == FirmwareTarget.Talsara ? (byte)7 : (byte)8;
    }

    // Recovery waits for a power cycle; the normal route triggers over the line first.
    public static LegacyEntry Entry(FirmwareTarget target, UploadMethod method)
    {
        if (method == UploadMethod.Recovery) return LegacyEntry.PowerCycle;
        return LegacyEntry.TriggerThenPowerCycle;
    }

    // The loader's timings.
    public static LegacyUploader.Options Options(ILink link, FirmwareTarget target, UploadMethod method)
    {
        // The three windows are set after For, so these constants replace whatever For chose for
        // them.
        LegacyUploader.Options o = LegacyUploadPolicy.For(link, target == FirmwareTarget.Talsara, QuietMs);
        o.TriggerWindowMs = TriggerWindowMs;
        o.QuietWindowMs = QuietMs;
        o.AnnounceWaitMs = AnnounceWaitMs;
        return o;
    }

    public static int SecondPowerCycleSeconds { get { return 30; } }

    public static IList<string> Steps(FirmwareTarget target, UploadMethod method)
    {
        // Recovery has one power cycle and the normal route two, so the two lists differ by one
        // step.
        return method == UploadMethod.Recovery
            ? new[] { "Check the file", "Turn the device off and on", "Write", "Done" }
            : new[] { "Check the file", "Turn the device off and on", "Turn it off and on once more", "Write", "Done" };
    }

    /// <summary>
    /// The indexes must follow the Steps lists. Recovery has no second power cycle, so
    /// TurnOffOnAgain shares index 1 with TurnOffOn and writing is 2. An unknown phase gives -1.
    /// </summary>
    public static int StepIndex(UploadMethod method, string phase)
    {
        if (phase == LegacyPhase.TurnOffOn) return 1;
        if (phase == LegacyPhase.TurnOffOnAgain) return method == UploadMethod.Recovery ? 1 : 2;
        if (phase == LegacyPhase.Writing) return method == UploadMethod.Recovery ? 2 : 3;
        return -1;
    }

    public static string Instruction(string phase)
    {
        if (phase == LegacyPhase.TurnOffOn) return "Turn the device off, wait a few seconds, turn it on.";
        if (phase == LegacyPhase.TurnOffOnAgain) return "Turn the device off and on once more.";
        return "";
    }

    public static string ImageSentence(FirmwareImage image)
    {
        if (image == null) return "No file chosen.";
        return image.FileName + " · " + image.Packets.ToString(CultureInfo.InvariantCulture) + " packets" + (image.HasNameStamp ? " · " + image.NameStampText : "");
    }

    // An OBLERO-family file, or an A/B or V-I TALSARA file, is checked against its own header type;
    // anything else against the legacy loader's type for the target.
    public static byte ExpectedFileHardwareType(FirmwareImage image, FirmwareTarget target)
    {
        // A/B and V-I files are checked only against their own header here, and their fit to the
        // device is decided by the Decide methods. For target TALSARA, a file with header 7 gets 7
        // either way, while an OBLERO header gets 7 and fails Check.
        if (target == FirmwareTarget.Oblero && image != null && HardwareType.IsObleroFamily(image.HeaderHardwareType))
            return (byte)image.HeaderHardwareType;
        if (target == FirmwareTarget.Talsara && image != null &&
            (HardwareType.IsTalsaraAb(image.HeaderHardwareType) || image.HeaderHardwareType == 19))
            return (byte)image.HeaderHardwareType;
        return HardwareTypeOf(target);
    }

    // The page states what it will not run before Start is pressed: a firmware file for the
    // other product is named as such; anything else that fails Check is stated in one plain
    // sentence, not a list of numbers.
    public static string ImageProblemSentence(FirmwareImage image, FirmwareTarget target)
    {
        if (image == null) return "";
        var problems = image.Check(ExpectedFileHardwareType(image, target), false);
        if (problems.Count == 0) return "";
        // The header is named only for files of at least 64 bytes. Shorter files always get the
        // generic sentence.
        if (image.Bytes.Length >= 64 && image.HeaderHardwareType != HardwareTypeOf(target))
        {
            bool other = target == FirmwareTarget.Oblero && HardwareType.IsObleroFamily(image.HeaderHardwareType);
            // Only the legacy types 7 and 8 are named as the other product. For example, target
            // TALSARA with header 8 gives "This file is for OBLERO, not TALSARA."
            if (!other && (image.HeaderHardwareType == 8 || image.HeaderHardwareType == 7))
            {
                string product = image.HeaderHardwareType == 7 ? "TALSARA" : "OBLERO";
                return "This file is for " + product + ", not " + NameOf(target) + ". Choose the right file or device.";
            }
        }
        return "This file is not a firmware file for " + NameOf(target) + ". Choose another file.";
    }

    // Decides before anything is sent what an OBLERO identity read is worth.
    public static ObleroUploadDecision DecideOblero(ObleroIdentity identity, int deviceHardwareType, FirmwareImage image)
    {
        bool ab = identity != null && identity.Diagnostics != null && identity.Diagnostics.HasAbStaging;
        bool legacyVersion = identity != null
            && identity.Running != null
            && identity.Running.Major >= 3;
        var d = new ObleroUploadDecision { Path = ab ? ObleroUploadPath.AB : ObleroUploadPath.Legacy, InfoSentence = "", RefusalSentence = "", DeviceLine = DeviceLineOf(identity, deviceHardwareType, ab) };
        if (image == null) return d;
        // The A/B path expects the card's own board type, and the legacy path always expects 8, so
        // deviceHardwareType matters only for A/B.
        int expected = ab ? deviceHardwareType : 8;
        if (image.HeaderHardwareType != expected)
        {
            d.Refused = true;
            d.RefusalSentence = HardwareType.IsObleroFamily(image.HeaderHardwareType)
                ? "This file is for another board revision. Choose the file made for this device."
                : "This file is not a firmware file for OBLERO. Choose another file.";
            return d;
        }
        // A silent card, identity null, is never asked for confirmation and gets no info sentence.
        if (!ab && identity != null)
        {
            // A file without a stamp, or of major version three or more, asks for confirmation.
            d.NeedsConfirmation = !image.HasNameStamp || image.VersionMajor >= 3;
            if (legacyVersion)
                d.InfoSentence = "This device may not enter update mode over the serial line; a programmer may be needed.";
        }
        return d;
    }

    public static ObleroUploadDecision DecideTalsara(bool answered, TalsaraDiagnostics diagnostics, FirmwareImage image)
    {
        // An unanswered device keeps "The device did not answer." Only an answered one without
        // diagnostics gets the power-cycle line.
        ObleroUploadDecision d = DecideTalsara(diagnostics, image);
        // A device that answered without diagnostics updates with a power cycle.
        if (diagnostics == null && answered)
            d.DeviceLine = "This device does not update in place. It updates with a power cycle; Firmware does it step by step.";
        return d;
    }

    public static ObleroUploadDecision DecideTalsara(TalsaraDiagnostics diagnostics, FirmwareImage image)
    {
        bool ab = diagnostics != null && diagnostics.HasAbStaging;
        // Without diagnostics the TALSARA legacy loader's type 7 stands in for the board.
        int hardwareType = diagnostics != null ? diagnostics.HardwareType : 7;
        var d = new ObleroUploadDecision
        {
            Path = ab ? ObleroUploadPath.AB : ObleroUploadPath.Legacy,
            InfoSentence = "",
            RefusalSentence = "",
            DeviceLine = diagnostics == null
                ? "The device did not answer."
                : "Device: board " + HardwareType.TalsaraBoardName(hardwareType) + (ab ? " · updates in place, no power cycle" : " · updates with a power cycle"),
        };
        // A power-cycle TALSARA is never refused here, whatever the file.
        if (image == null || !ab) return d;
        // V-I is refused before the file is compared, so even a file with header 19 is refused.
        if (hardwareType == 19)
        {
            d.Refused = true;
            d.RefusalSentence = "Not supported for V-I.";
            return d;
        }
        if (image.HeaderHardwareType != hardwareType)
        {
            d.Refused = true;
            d.RefusalSentence = "This file is for another TALSARA IO type. Choose the file made for this device.";
        }
        return d;
    }

    private static string DeviceLineOf(ObleroIdentity identity, int deviceHardwareType, bool ab)
    {
        if (identity == null) return "The device did not answer.";
        string version = "Device: " + identity.Running;
        // A V2 identity shows no build or board number.
        if (!identity.IsV2)
            version += " · build " + identity.BuildId.ToString(CultureInfo.InvariantCulture) + " · board " + deviceHardwareType.ToString(CultureInfo.InvariantCulture);
        return version + (ab ? " · updates in place, no power cycle" : " · updates with a power cycle");
    }

    public static BuildIdVerdict CheckBuild(int? expected, ObleroIdentity after)
    {
        // A V2 identity carries no build id to compare, so it is NotChecked, as is a missing
        // expected build or a missing read.
        if (expected == null || after == null || after.IsV2) return BuildIdVerdict.NotChecked;
        return after.BuildId == expected.Value ? BuildIdVerdict.Equal : BuildIdVerdict.Different;
    }

    public static IList<string> AbSteps
    {
        get { return new[] { "Check the file", "Write", "Restart and check", "Done" }; }
    }

    public static int AbStepIndex(string phase)
    {
        // Indexes into AbSteps: 1 is Write, 2 is Restart and check, 3 is Done, and -1 is any other
        // phase.
        if (phase == "packets") return 1;
        if (phase == "commit" || phase == "reset") return 2;
        if (phase == "done") return 3;
        return -1;
    }

    public static string AbResultSentence(ObleroOtaResult r, int? expectedBuildId)
    {
        if (r == null) return "";
        // A lost link after Committed still reports Done, because the device already took the
        // file.
        if (r.LinkLost && r.Outcome != ObleroOtaOutcome.Committed)
        {
            // A lost link before the device took the file keeps its firmware; after that, the
            // device may already run the new one.
            if (r.Outcome != ObleroOtaOutcome.VerifyFailed && r.Outcome != ObleroOtaOutcome.CommitUnknown)
                return "The connection was lost and the device keeps its firmware. Connect again and start again.";
            return "The connection was lost after the device took the file. Do not turn it off; connect again and read it on the OBLERO screen.";
        }
        switch (r.Outcome)
        {
            case ObleroOtaOutcome.Committed:
                return "Done. The device runs the new firmware (" + r.Duration.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s).";
            case ObleroOtaOutcome.ImageRejected:
                return "This file is not for this device. Nothing was sent.";
            case ObleroOtaOutcome.NoStaging:
                return "This device cannot update in place. Nothing was sent.";
            case ObleroOtaOutcome.VerifyFailed:
                if (r.IdentityAfter == null)
                    return "The device has not answered after the restart. Do not turn it off; wait a minute, then read it on the OBLERO screen.";
                // When CheckBuild is NotChecked, for example a V2 identity, the version sentence
                // is given instead of the build sentence.
                if (expectedBuildId.HasValue && CheckBuild(expectedBuildId, r.IdentityAfter) == BuildIdVerdict.Different)
                    return BuildSentence(expectedBuildId.Value, r.IdentityAfter.BuildId);
                return "The device restarted with another version than the file name says. Check the file and update again.";
            case ObleroOtaOutcome.CommitUnknown:
                return "Writing stopped after the device took the file. Do not turn it off; wait a minute, then read it on the OBLERO screen.";
            default:
                return "Writing stopped and the device keeps its firmware. Start again.";
        }
    }

    public static int TalsaraAbStepIndex(string phase)
    {
        if (phase == "packets") return 1;
        // TALSARA adds the "quiet" phase to the restart step, in the same AbSteps order.
        if (phase == "commit" || phase == "quiet" || phase == "reset") return 2;
        if (phase == "done") return 3;
        return -1;
    }

    public static string QuietSentence(int secondsLeft)
    {
        // Zero or less gives "", which clears the countdown line.
        if (secondsLeft <= 0) return "";
        return "The device is restarting: " + secondsLeft.ToString(CultureInfo.InvariantCulture) + " s left.";
    }

    public static string TalsaraAbResultSentence(TalsaraOtaResult r, int? expectedBuildId)
    {
        if (r == null) return "";
        if (r.LinkLost && r.Outcome != ObleroOtaOutcome.Committed)
        {
            // Same split as the OBLERO line's.
            if (r.Outcome != ObleroOtaOutcome.VerifyFailed && r.Outcome != ObleroOtaOutcome.CommitUnknown)
                return "The connection was lost and the device keeps its firmware. Connect again and start again.";
            return "The connection was lost after the device took the file. Do not turn it off; connect again and read it on the TALSARA IO screen.";
        }
        switch (r.Outcome)
        {
            case ObleroOtaOutcome.Committed:
                return "Done. The device runs the new firmware (" + r.Duration.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s).";
            case ObleroOtaOutcome.ImageRejected:
                return "This file is not for this device. Nothing was sent.";
            case ObleroOtaOutcome.NoStaging:
                return "This device cannot update in place. Nothing was sent.";
            case ObleroOtaOutcome.StartRefused:
                // A write lock is reported before an open session.
                if (r.WriteLocked) return "The device is write-locked.";
                if (r.SessionOpen) return "Another update is still open on the device. Wait 10 s and start again.";
                return "Writing stopped and the device keeps its firmware. Start again.";
            case ObleroOtaOutcome.VerifyFailed:
                if (r.DiagnosticsAfter == null)
                    return "The device has not answered after the restart. Do not turn it off; wait a minute, then read it on the TALSARA IO screen.";
                if (expectedBuildId.HasValue && r.DiagnosticsAfter.BuildId != expectedBuildId.Value)
                    return BuildSentence(expectedBuildId.Value, r.DiagnosticsAfter.BuildId);
                return "The device restarted with another version than the file name says. Check the file and update again.";
            case ObleroOtaOutcome.CommitUnknown:
                return "Writing stopped after the device took the file. Do not turn it off; wait a minute, then read it on the TALSARA IO screen.";
            default:
                return "Writing stopped and the device keeps its firmware. Start again.";
        }
    }

    public static string BuildSentence(int expected, int actual)
    {
        return "The device runs build " + actual.ToString(CultureInfo.InvariantCulture) +
            ", but the file is build " + expected.ToString(CultureInfo.InvariantCulture) + ". Check the file and update again.";
    }

    // Appended to an OBLERO result when the new card has no OBIS table yet: it loaded, but it reads
    // no meters until one is sent.
    public static string WithTableNote(string sentence, FirmwareTarget target, bool succeeded, ObleroDiagnostics after)
    {
        if (target != FirmwareTarget.Oblero || !succeeded || after == null || !after.ObisTablePending)
            return sentence;
        return sentence + " " + TableNeededSentence;
    }

    // Whether the result wording still needs the diagnostics read after a successful OBLERO upload.
    public static bool NeedsDiagnosticsRead(FirmwareTarget target, bool succeeded, bool identityRead, FirmwareImage image)
    {
        if (target != FirmwareTarget.Oblero || !succeeded || identityRead) return false;
        // Uses the same condition that makes DecideOblero ask for confirmation: no stamp, or major
        // version 3 or more.
        return image == null || !image.HasNameStamp || image.VersionMajor >= 3;
    }

    // Reads the diagnostics after an upload, waiting before each try. The device is created
    // only once; a failed creation is tried again, a failed Modbus read ends the reading.
    public static ObleroDiagnostics ReadDiagnosticsAfterUpload(Func<ObleroDevice> device, int tries, int intervalMs, Func<int, bool> wait, SessionLog log)
    {
        if (device == null) return null;
        ObleroDevice d = null;
        // Waits before every try, the first included, so with AfterUploadReadTries 5 and
        // AfterUploadReadIntervalMs 1000 the first read comes after about 1 s and the last after
        // about 5 s. With tries of zero or less nothing is waited for or read, and the answer is
        // null.
        for (int i = 0; i < tries; i++)
        {
            if (wait != null) wait(intervalMs);
            else if (intervalMs > 0) System.Threading.Thread.Sleep(intervalMs);
            try
            {
                // The device is created only while d is null. A creation that throws a non-Modbus
                // exception leaves d null and is tried again on the next pass, while a created
                // device is reused. A ModbusException ends the reading at once.
                if (d == null) d = device();
                return d.ReadDiagnostics();
            }
            catch (ModbusException e)
            {
                if (log != null) log.Warning("firmware: diagnostics after the update: " + e.Message);
                return null;
            }
            catch (Exception e)
            {
                if (log != null) log.Warning("firmware: diagnostics after the update: " + e.Message);
            }
        }
        return null;
    }

    public static string ResultSentence(LegacyResult r)
    {
        // Without a method the power-cycle wording is used.
        return ResultSentence(r, UploadMethod.PowerCycle);
    }

    public static string ResultSentence(LegacyResult r, UploadMethod method)
    {
        if (r == null) return "";
        // Loaded and ImageRejected are reported as they are even when the link was lost
        // afterwards.
        if (r.LinkLost && r.Outcome != LegacyOutcome.Loaded && r.Outcome != LegacyOutcome.ImageRejected)
        {
            // A lost link leaves the device in update mode once it entered it, and always
            // during recovery.
            if (!r.LeftInBootloader && method != UploadMethod.Recovery)
                return "The connection was lost and the device keeps its firmware. Connect again and start again.";
            return "The connection was lost at " + r.PacketsSent.ToString(CultureInfo.InvariantCulture) + " packets and the device stays in update mode. Connect again and press Start again with the same file; if the device does not answer, choose Start recovery.";
        }
        // A failed recovery leaves the device in update mode.
        if (method == UploadMethod.Recovery && r.Outcome != LegacyOutcome.Loaded && r.Outcome != LegacyOutcome.ImageRejected)
        {
            if (r.Outcome != LegacyOutcome.BodyFailed)
                return "The device did not take the file and stays in update mode. Check the file and the device, then press Start again and choose Start recovery.";
            return "Writing stopped at " + r.PacketsSent.ToString(CultureInfo.InvariantCulture) + " packets and the device stays in update mode. Press Start again with the same file, then choose Start recovery.";
        }
        switch (r.Outcome)
        {
            case LegacyOutcome.Loaded:
                return "Done. The device runs the new firmware (" + r.Duration.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s).";
            case LegacyOutcome.ImageRejected:
                return "This file is not for this device. Nothing was sent.";
            case LegacyOutcome.NotTriggered:
                if (!r.LeftInBootloader)
                    return "The device did not enter update mode and keeps its firmware. Start again and turn it off and on when the screen asks.";
                return "The device is in update mode but did not answer. Press Start again with the same file, then choose Start recovery.";
            case LegacyOutcome.Packet0Refused:
                if (!r.LeftInBootloader)
                    return "The device did not accept the file and keeps its firmware. Check the file and the device, then start again.";
                return "The device did not accept the file and stays in update mode. Press Start again with the same file, then choose Start recovery.";
            case LegacyOutcome.BodyFailed:
                return "Writing stopped at " + r.PacketsSent.ToString(CultureInfo.InvariantCulture) + " packets and the device stays in update mode; press Start again with the same file; if the device does not answer, choose Start recovery.";
            default:
                // An outcome without its own sentence shows the enum name.
                return r.Outcome.ToString();
        }
    }
}

// One step of the legacy upload, with the seconds it counts down.
public sealed class LegacyPhase
{
    // The phase names the step tables compare.
    public const string TurnOffOn = "turn-off-on";
    public const string TurnOffOnAgain = "turn-off-on-again";
    public const string Writing = "writing";

    public LegacyPhase(string name, int seconds)
    {
        Name = name;
        Seconds = seconds;
    }

    public string Name { get; private set; }
    public int Seconds { get; private set; }

    public override string ToString()
    {
        // A phase with zero or fewer seconds shows no countdown.
        return Name + (Seconds > 0 ? " (" + Seconds.ToString() + " s)" : "");
    }
}
