using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZTerminal.Oblero;

namespace ZTerminal.App.ViewModels;

/// <summary>
/// One line of a setting dialog: a register, what it is called and
/// what the device and the client each hold for it.
/// </summary>
public partial class P1RowViewModel : ObservableObject
{
    [ObservableProperty] private string deviceValue = "";
    [ObservableProperty] private string ours = "";
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string hint = "";
    [ObservableProperty] private bool isAvailable = true;

    public P1RowViewModel(ushort register)
    {
        Register = register;
        // Runs the lookup once up front so that Setting is filled in before any binding reads it.
        SetGeneration(ObleroGeneration.Gen3);
    }

    public ushort Register { get; private set; }

    /// <summary>The OBLERO word behind this row for the current device.</summary>
    public ObleroSettingRow Setting { get; private set; } = null!;

    /// <summary>
    /// What this group of settings covers, for the group frame.
    /// </summary>
    public ObleroSettingCard Card => Setting.Card;

    /// <summary>The setting is a number typed into the box.</summary>
    public bool IsNumber => Setting.Kind == ObleroSettingKind.Number;
    /// <summary>The setting is an on-off box.</summary>
    public bool IsCheck => Setting.Kind == ObleroSettingKind.Check;
    /// <summary>The setting is a choice from the device's own list.</summary>
    public bool IsChoice => Setting.Kind == ObleroSettingKind.Choice;

    /// <summary>The states the device shows for this setting.</summary>
    public IList<ObleroSettingChoice> Choices => Setting.Choices;

    /// <summary>What the box reads as when the setting is switched on.</summary>
    public string CheckText => Setting.CheckText;

    /// <summary>Which way the device counts this setting's address.</summary>
    public string AddressTip => Setting.AddressTip;

    /// <summary>The device's value written out the way its own screen shows it.</summary>
    public string DeviceText =>
        Setting.DeviceCellText(DeviceValue);

    /// <summary>
    /// Whether the device has the check box ticked, or null when it has
    /// not given a checkable value.
    /// </summary>
    public bool? DeviceOn =>
        Setting.DeviceCellOn(DeviceValue);

    /// <summary>The client's value as a tick, for the check boxes.</summary>
    public bool OursChecked
    {
        // Only "1" counts as ticked, with surrounding spaces ignored; blank or any other text
        // reads as unticked.
        get => Ours.Trim() == "1";
        set => Ours = value ? "1" : "0";
    }

    /// <summary>
    /// The client's value as the state it names, for the option lists.
    /// </summary>
    public ObleroSettingChoice? OursChoice
    {
        get => int.TryParse(
                   Ours,
                   NumberStyles.Integer,
                   CultureInfo.InvariantCulture,
                   out int value)
            ? Setting.ChoiceOf(value)
            : null;
        set
        {
            // A cleared selection leaves Ours as it was rather than blanking it.
            if (value is not null)
                Ours = value.Value.ToString(
                    CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Switches this line onto a device family.  A line the device does
    /// not have is marked unavailable and keeps the newest words' setting.
    /// </summary>
    public void SetGeneration(ObleroGeneration generation)
    {
        ObleroSettingRow? row = ObleroSettingsScreen.Row(
            Register, generation);
        IsAvailable = row is not null;
        // A register missing from this family still needs a row, so the kind, label and choices
        // come from the newest words instead.
        Setting = row
            ?? ObleroSettingsScreen.Row(
                   Register, ObleroGeneration.Gen3);
        Name = Setting.Label;
        RefreshHint();
        // Setting raises no change of its own, so every property read through it is raised here.
        OnPropertyChanged(nameof(IsNumber));
        OnPropertyChanged(nameof(IsCheck));
        OnPropertyChanged(nameof(IsChoice));
        OnPropertyChanged(nameof(Choices));
        OnPropertyChanged(nameof(CheckText));
        OnPropertyChanged(nameof(OursChoice));
        OnPropertyChanged(nameof(DeviceText));
        OnPropertyChanged(nameof(DeviceOn));
    }

    private void RefreshHint()
    {
        Hint = Setting.HintFor(
            int.TryParse(
                Ours,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int value)
                ? value : null);
    }

    /// <summary>
    /// Whether what the device reports differs from what the client
    /// holds.  The comparison is numeric when both read as numbers, so
    /// a device that zero-pads "02" does not look changed against a
    /// client's "2".
    /// </summary>
    public bool IsChanged
    {
        get
        {
            // When Ours is not a whole number, blank text never counts as changed and any other
            // text must match the device exactly. For example, device "02" and client "2" are
            // equal, but device "abc" and client "2" differ.
            if (!int.TryParse(Ours, out int ours))
                return Ours.Trim().Length > 0 && Ours != DeviceValue;
            // Only the device value's first word is its number, so "0 (0xFF)" reads as 0.
            return !(int.TryParse(DeviceValue.Split(' ')[0], out int device)
                     && device == ours);
        }
    }

    partial void OnDeviceValueChanged(string value)
    {
        OnPropertyChanged(nameof(IsChanged));
        OnPropertyChanged(nameof(DeviceText));
        OnPropertyChanged(nameof(DeviceOn));
    }

    partial void OnOursChanged(string value)
    {
        OnPropertyChanged(nameof(IsChanged));
        OnPropertyChanged(nameof(OursChecked));
        OnPropertyChanged(nameof(OursChoice));
        // The hint is worked out from the client's number, so it follows every edit.
        RefreshHint();
    }
}
