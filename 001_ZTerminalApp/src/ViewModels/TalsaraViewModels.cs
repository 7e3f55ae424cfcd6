/*
 * View models for a Talsara I/O screen: each row or field wraps a value read from the card as
 * display text, and holds what the user wants written back. Rows that are filled from card data
 * use a loading flag, so that properties set by the code are not taken as user edits or reported
 * as changes. Text, choice lists and write rules come from the static TalsaraIoScreen,
 * TalsaraViGuards and TalsaraCalibration helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZTerminal.Talsara;

namespace ZTerminal.App.ViewModels;

public partial class ChannelViewModel : ObservableObject
{
    /// <summary>
    /// Holds the read value and the user's wish; IsOn is filled from its WantOn after each load.
    /// </summary>
    private readonly TalsaraChannelState state = new TalsaraChannelState();
    /// <summary>
    /// True only while LoadDigital or ClearDigital sets IsOn, so OnIsOnChanged does not record that
    /// change as a user wish.
    /// </summary>
    private bool loading;

    public ChannelViewModel(int number)
    {
        Number = number;
    }

    public int Number { get; }
    public string Label => "Channel " + Number;

    [ObservableProperty] private string value = "";
    [ObservableProperty] private bool isOn;
    [ObservableProperty] private bool? readOn;
    [ObservableProperty] private string wanted = "";
    [ObservableProperty] private string scaled = "";
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private CounterSeverity statusSeverity;
    [ObservableProperty] private bool checkOn;

    public void LoadDigital(bool on)
    {
        // Load runs before IsOn is set, so IsOn takes WantOn as it stands after the new read.
        state.Load(on);
        ReadOn = on;
        Value = OnOffText.For(on);
        loading = true;
        // The finally block resets loading even if a change handler throws, so later user toggles
        // still reach state.
        try { IsOn = state.WantOn; } finally { loading = false; }
    }

    public void Written()
    {
        state.Written();
    }

    public void ClearDigital()
    {
        state.Clear();
        loading = true;
        try { IsOn = false; } finally { loading = false; }
        // Null ReadOn means nothing has been read since the clear.
        ReadOn = null;
        Value = "";
    }

    partial void OnIsOnChanged(bool value)
    {
        // Only user toggles reach state.Want.
        if (!loading) state.Want(value);
    }
}

public partial class SafeValueRowViewModel : ObservableObject
{
    private bool loading;

    public SafeValueRowViewModel(int number, TalsaraVariant variant)
    {
        Number = number;
        Variant = variant;
    }

    public int Number { get; }
    public string Name => TalsaraIoScreen.OutputName(Number);
    public TalsaraVariant Variant { get; }
    public bool IsAnalog => Variant == TalsaraVariant.AnalogOut;
    public IList<string> Choices => TalsaraIoScreen.SafeChoices(Variant);

    public event Action? Changed;

    [ObservableProperty] private string cardText = "";
    [ObservableProperty] private bool? cardOn;
    [ObservableProperty] private int choiceIndex = -1;
    [ObservableProperty] private string wanted = "";

    /// <summary>
    /// Stays -1 until the first Load and is passed to SafeWantedRaw; it raises no change
    /// notification.
    /// </summary>
    public int Read { get; private set; } = -1;
    public bool ShowCardText => cardOn == null;
    /// <summary>
    /// Raised again from OnChoiceIndexChanged, since it reads the backing field directly.
    /// </summary>
    public bool CanEditValue => IsAnalog && choiceIndex == 1;

    public void Load(ushort raw)
    {
        loading = true;
        try
        {
            Read = raw;
            CardText = TalsaraIoScreen.SafeValueText(Variant, raw);
            CardOn = TalsaraIoScreen.CardOn(Variant, raw);
            ChoiceIndex = TalsaraIoScreen.SafeChoiceIndex(Variant, raw);
            Wanted = TalsaraIoScreen.SafeBoxText(Variant, raw);
        }
        finally { loading = false; }
    }

    public int WantedRaw() => TalsaraIoScreen.SafeWantedRaw(Variant, Read, ChoiceIndex, Wanted);

    partial void OnChoiceIndexChanged(int value)
    {
        OnPropertyChanged(nameof(CanEditValue));
        if (!loading && IsAnalog && value == 1 && Wanted.Length == 0) Wanted = "0";
        Raise();
    }

    partial void OnWantedChanged(string value) => Raise();

    partial void OnCardOnChanged(bool? value) => OnPropertyChanged(nameof(ShowCardText));

    private void Raise()
    {
        if (!loading) Changed?.Invoke();
    }
}

public partial class RegisterRowViewModel : ObservableObject
{
    public RegisterRowViewModel(string kind, int offset, string label, bool canWrite)
    {
        Kind = kind;
        Offset = offset;
        Name = label;
        Writable = canWrite;
    }

    public string Kind { get; }
    public int Offset { get; }
    public string OffsetText => "0x" + Offset.ToString("X2", CultureInfo.InvariantCulture);

    [ObservableProperty] private string value = "";
    [ObservableProperty] private string wanted = "";
    [ObservableProperty] private string name = "";
    [ObservableProperty] private bool writable;

    /// <summary>
    /// -1 until a read-back is stored; it feeds RowWriteAllowed.
    /// </summary>
    private int readBack = -1;

    public int ReadBack
    {
        get => readBack;
        set
        {
            // SetProperty returns true only when the value differs, so WriteEnabled is re-raised
            // only on a real change.
            if (SetProperty(ref readBack, value))
                OnPropertyChanged(nameof(WriteEnabled));
        }
    }

    /// <summary>
    /// For WriteEnabled, a "calibration" row asks IsCalibrationRowWritable(Offset), a "status" or
    /// "threshold" row asks RowWriteAllowed(Offset, ReadBack, Wanted), and any other kind is always
    /// enabled.
    /// </summary>
    private bool IsViBlock3 => Kind == "status" || Kind == "threshold";
    private bool IsCalibration => Kind == "calibration";

    /// <summary>Calibration rows follow the card's own rule; status and threshold rows are checked against the read-back.</summary>
    public bool WriteEnabled
        => IsCalibration
            ? TalsaraViGuards.IsCalibrationRowWritable(Offset)
            : !IsViBlock3 || TalsaraViGuards.RowWriteAllowed(Offset, ReadBack, Wanted);

    /// <summary>
    /// The reason the Write button is locked, or the further detail a writable row needs, so the
    /// user learns why rather than finding the button simply missing.
    /// </summary>
    public string Note
    {
        get
        {
            // A calibration row shows its note only when Writable; among other rows, only status
            // or threshold rows at a gain-scaled threshold offset get the boot-gain text. Note
            // raises no change notification of its own.
            if (IsCalibration)
                return Writable ? TalsaraViGuards.CalibrationRowNote(Offset) : "";

            if (!(IsViBlock3 && TalsaraViGuards.IsGainScaledThreshold(Offset)))
                return "";

            return "Read-back depends on how the card booted (chip gain at start-up)"
                + " - change the value to write.";
        }
    }

    [ObservableProperty] private bool isFlag;
    [ObservableProperty] private bool isOn;
    /// <summary>
    /// The two are exclusive, and both are false when the row is not writable.
    /// </summary>
    public bool ShowFlag => Writable && IsFlag;
    public bool ShowBox => Writable && !IsFlag;

    /// <summary>
    /// RowWriteAllowed takes Wanted, so each edit re-evaluates WriteEnabled.
    /// </summary>
    partial void OnWantedChanged(string value) => OnPropertyChanged(nameof(WriteEnabled));
    partial void OnWritableChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowFlag));
        OnPropertyChanged(nameof(ShowBox));
    }
    partial void OnIsFlagChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowFlag));
        OnPropertyChanged(nameof(ShowBox));
    }
}

public partial class ConfigFieldViewModel : ObservableObject
{
    public ConfigFieldViewModel(TalsaraConfigField field)
    {
        Field = field;
        Choices = field.Choices;
    }

    public TalsaraConfigField Field { get; }
    public string Name => Field.Name;
    public string BitText => Field.BitText;
    public string[] Choices { get; }
    public bool IsFlag => Field.IsFlag;
    public bool HasChoices => !Field.IsFlag;

    public int Value
    {
        // A flag field maps to 0 or 1; setting 5 makes IsOn true, and reading then gives 1. A
        // choice field passes the index through unchanged.
        get => IsFlag ? (IsOn ? 1 : 0) : SelectedIndex;
        set
        {
            if (IsFlag) IsOn = value != 0;
            else SelectedIndex = value;
        }
    }

    [ObservableProperty] private bool isOn;
    [ObservableProperty] private int selectedIndex;
}

public partial class GainRowViewModel : ObservableObject
{
    public GainRowViewModel(int index)
    {
        Index = index;
        // The index must lie within GainNames; for example, an address of 26 is shown as "0x001A".
        Name = TalsaraCalibration.GainNames[index];
        Address = "0x" + TalsaraCalibration.GainAddress(index).ToString("X4", CultureInfo.InvariantCulture);
    }

    public int Index { get; }
    public string Name { get; }
    public string Address { get; }

    [ObservableProperty] private string current = "";
    [ObservableProperty] private string defaultValue = "";
    /// <summary>
    /// Starts at "0", while the other texts stay empty until they are filled.
    /// </summary>
    [ObservableProperty] private string adjustment = "0";
    [ObservableProperty] private string result = "";
}
