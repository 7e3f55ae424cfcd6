using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZTerminal.Lorvotro;
using ZTerminal.Modules;

namespace ZTerminal.App.ViewModels;

/// <summary>One editable row of the Lorvotro device-list grid.</summary>
public partial class LorvotroDeviceRowViewModel : ObservableObject
{
    [ObservableProperty] private string manufacturerId = "";
    [ObservableProperty] private string deviceId = "";
    [ObservableProperty] private string version = "";
    [ObservableProperty] private string deviceType = "";
    [ObservableProperty] private string aesKey = "";
    [ObservableProperty] private string lastFrame = "";
    [ObservableProperty] private string packets = "";
    [ObservableProperty] private string lastFrameDate = "";
    [ObservableProperty] private string rssi = "";

    private bool loading;
    private bool changed;
    private bool keyFromCsv;
    /// <summary>The AES text as last committed — restored when a
    /// replacement fails.</summary>
    private string committedKey = "";

    /// <summary>The manufacturer's display name for the big-endian hex
    /// ID in <see cref="ManufacturerId"/>.</summary>
    public string ManufacturerName
    {
        get
        {
            byte[] mfg = LorvotroDeviceEntry.ParseHex(ManufacturerId, 2);
            // Big-endian: bytes 0x12, 0x34 give 0x1234.
            return ManufacturerCode.Name((ushort)((mfg[0] << 8) | mfg[1]));
        }
    }

    /// <summary>The entry this row was loaded from.</summary>
    public LorvotroDeviceEntry? Source { get; private set; }

    /// <summary>A blank row the operator can fill in.</summary>
    public LorvotroDeviceRowViewModel() { }

    public LorvotroDeviceRowViewModel(LorvotroDeviceEntry entry)
    {
        Source = entry;
        // While loading, property changes do not count as edits, so a freshly loaded row is not
        // marked changed.
        loading = true;
        try
        {
            ManufacturerId = entry.ManufacturerIdText;
            DeviceId = entry.DeviceIdText;
            Version = entry.Version.ToString(CultureInfo.InvariantCulture);
            DeviceType = entry.DeviceType.ToString(CultureInfo.InvariantCulture);
            AesKey = entry.AesKeyText;
            committedKey = AesKey;
            LastFrame = entry.LastFrame;
            // A count of zero or less shows as a blank cell, not "0".
            Packets = entry.PacketCount > 0
                ? entry.PacketCount.ToString(CultureInfo.InvariantCulture) : "";
            LastFrameDate = entry.LastFrameDate;
            Rssi = entry.LastFrameRssi;
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>Engineering cell entry — a valid hex key, normalized. An
    /// invalid one keeps the committed key (returns false) so a half-typed
    /// value never corrupts the list.</summary>
    public bool CommitKey()
    {
        if (!LorvotroAesKeys.TryNormalize(AesKey, out string normalized))
        {
            AesKey = committedKey;
            return false;
        }
        // Only a real change of key marks the row changed; re-committing the same key, even in
        // another letter case or spacing, leaves the marks alone.
        if (normalized != committedKey)
        {
            committedKey = normalized;
            changed = true;
            OnPropertyChanged(nameof(StatusLabels));
        }
        // The cell takes the normalized text, so what is shown matches what will be packed.
        if (AesKey != normalized)
        {
            AesKey = normalized;
        }
        return true;
    }

    /// <summary>Takes an AES key supplied by a CSV file and marks the row
    /// as keyed from CSV.</summary>
    public void SetKeyFromCsv(string key)
    {
        // A CSV key becomes the committed key and clears the changed mark, so the row shows as
        // CSV-keyed rather than edited; a later differing commit marks it changed again.
        committedKey = key ?? "";
        AesKey = committedKey;
        keyFromCsv = true;
        changed = false;
        OnPropertyChanged(nameof(StatusLabels));
    }

    /// <summary>Clears the changed and CSV-key marks.</summary>
    public void ClearMarks()
    {
        changed = false;
        keyFromCsv = false;
        OnPropertyChanged(nameof(StatusLabels));
    }

    /// <summary>
    /// Only the frame cells are replaced; none of them runs Edited, so live traffic never marks a
    /// row changed.
    /// </summary>
    public void UpdateMonitoring(LorvotroDeviceEntry entry)
    {
        LastFrame = entry.LastFrame;
        Packets = entry.PacketCount > 0
            ? entry.PacketCount.ToString(CultureInfo.InvariantCulture) : "";
        LastFrameDate = entry.LastFrameDate;
        Rssi = entry.LastFrameRssi;
    }

    /// <summary>
    /// A blank or "0" cell counts as no packets.
    /// </summary>
    public bool HasPackets => (Packets ?? "").Trim().Length > 0
        && Packets.Trim() != "0";

    /// <summary>Status labels derived from the flags.</summary>
    public IList<string> StatusLabels =>
        LorvotroAesKeys.StatusLabels(changed, keyFromCsv, HasPackets);

    private void Edited()
    {
        if (!loading && !changed)
        {
            changed = true;
            OnPropertyChanged(nameof(StatusLabels));
        }
    }

    /// <summary>Packs the identity cells; false while an ID does not parse.</summary>
    public bool TryIdentity(out LorvotroDeviceEntry? identity)
    {
        identity = null;
        if (!LorvotroListCheck.IsHex(ManufacturerId) || !LorvotroListCheck.IsHex(DeviceId))
        {
            return false;
        }
        identity = new LorvotroDeviceEntry();
        byte[] mfg = LorvotroDeviceEntry.ParseHex(ManufacturerId, 2);
        identity.ManufacturerId = (ushort)((mfg[0] << 8) | mfg[1]);
        // Big-endian: bytes 0x01, 0x02, 0x03, 0x04 give 0x01020304.
        byte[] dev = LorvotroDeviceEntry.ParseHex(DeviceId, 4);
        identity.DeviceId = ((uint)dev[0] << 24) | ((uint)dev[1] << 16)
            | ((uint)dev[2] << 8) | dev[3];
        identity.Version = ParseByte(Version);
        identity.DeviceType = ParseByte(DeviceType);
        return true;
    }

    /// <summary>The entry a row would pack, rebuilt from its cells.</summary>
    public LorvotroDeviceEntry ToEntry()
    {
        var entry = new LorvotroDeviceEntry();
        byte[] mfg = LorvotroDeviceEntry.ParseHex(ManufacturerId, 2);
        entry.ManufacturerId = (ushort)((mfg[0] << 8) | mfg[1]);
        byte[] dev = LorvotroDeviceEntry.ParseHex(DeviceId, 4);
        entry.DeviceId = ((uint)dev[0] << 24) | ((uint)dev[1] << 16)
            | ((uint)dev[2] << 8) | dev[3];
        entry.Version = ParseByte(Version);
        entry.DeviceType = ParseByte(DeviceType);
        // The committed key is packed, not the cell text, so a half-typed or rejected key never
        // reaches the entry.
        entry.AesKey = LorvotroDeviceEntry.ParseHex(committedKey, 16);
        entry.LastFrame = LastFrame ?? "";
        entry.LastFrameDate = LastFrameDate ?? "";
        entry.LastFrameRssi = Rssi ?? "";
        // An unparsable count leaves PacketCount at its default.
        if (int.TryParse(Packets, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int packets))
        {
            entry.PacketCount = packets;
        }
        return entry;
    }

    /// <summary>
    /// Decimal, not hex; blank, non-numeric or out-of-range text such as "256" gives 0.
    /// </summary>
    private static byte ParseByte(string text) =>
        byte.TryParse((text ?? "").Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out byte value) ? value : (byte)0;

    partial void OnManufacturerIdChanged(string value)
    {
        // ManufacturerName is derived from this ID, so bindings must be told it moved too.
        OnPropertyChanged(nameof(ManufacturerName));
        Edited();
    }

    partial void OnDeviceIdChanged(string value) => Edited();
    partial void OnVersionChanged(string value) => Edited();
    partial void OnDeviceTypeChanged(string value) => Edited();
    /// <summary>
    /// Packets feeds HasPackets and so StatusLabels; it is monitoring data, not an edit.
    /// </summary>
    partial void OnPacketsChanged(string value) => OnPropertyChanged(nameof(StatusLabels));
}

/// <summary>One row of the Lorvotro BT sub-provision table — a decoded
/// <see cref="LorvotroBt"/> field.</summary>
public sealed class LorvotroBtRowViewModel
{
    public LorvotroBtRowViewModel(LorvotroBtField field, string raw, string display)
    {
        Field = field;
        Label = LorvotroBt.Label(field);
        Key = LorvotroBt.Key(field);
        Raw = raw ?? "";
        Display = display ?? "";
    }

    public LorvotroBtField Field { get; private set; }
    public string Label { get; private set; }
    public string Key { get; private set; }
    public string Raw { get; private set; }

    /// <summary>The field's decoded value.</summary>
    public string Display { get; private set; }

    /// <summary>True when the decoded text is worth showing beside the
    /// raw hex (suppressed when they are identical).</summary>
    public bool ShowsBoth => Raw.Length > 0 && Display != Raw;
}
