using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZTerminal.Talsara;

namespace ZTerminal.App.ViewModels;

/// <summary>Viewmodel of one row of the power-up configuration table.</summary>
public sealed partial class PowerUpRowViewModel : ObservableObject
{
    private bool loading;

    /// <summary>
    /// For example, index 2 gives Number 3 and Offset 66.
    /// </summary>
    public PowerUpRowViewModel(int index, TalsaraVariant variant)
    {
        Index = index;
        Variant = variant;
        Read = -1;
    }

    /// <summary>The row index, 0-based.</summary>
    public int Index { get; }
    /// <summary>The tool number of the row (index + 1).</summary>
    public int Number => Index + 1;
    /// <summary>The status base address of the row (index + 64).</summary>
    public int Offset => 64 + Index;
    public TalsaraVariant Variant { get; }
    /// <summary>The row name — channel on the M board, output name otherwise.</summary>
    public string Name => Variant == TalsaraVariant.DigitalIn
        ? TalsaraIoScreen.ChannelName(Number)
        : TalsaraIoScreen.OutputName(Number);
    public string Tip => TalsaraIoScreen.AddressTip(Offset);
    /// <summary>True in the digital column.</summary>
    public bool IsDigital => Variant == TalsaraVariant.DigitalOut;
    /// <summary>True in the analog column.</summary>
    public bool IsAnalog => Variant == TalsaraVariant.AnalogOut;
    public IList<string> Choices => TalsaraIoScreen.PowerUpChoices;

    /// <summary>The power-up value as the controller reported it — "<empty>" when nothing is configured.</summary>
    [ObservableProperty] private string value = "";
    /// <summary>Solenoid-card status — null when nothing is configured (or not applicable), shown as text.</summary>
    [ObservableProperty] private bool? cardOn;
    /// <summary>The digital-column dropdown selection — index into <see cref="Choices"/>, -1 when not applicable.</summary>
    [ObservableProperty] private int choiceIndex = -1;
    /// <summary>The analog-column editable text — the raw value wanted.</summary>
    [ObservableProperty] private string wanted = "";

    /// <summary>Notifies the form so it refreshes the apply button.</summary>
    public event Action? Changed;

    partial void OnCardOnChanged(bool? value)
    {
        // Only the display flag is refreshed; card status does not raise Changed.
        OnPropertyChanged(nameof(ShowCardText));
    }
    partial void OnChoiceIndexChanged(int value) => Raise();
    partial void OnWantedChanged(string value) => Raise();

    /// <summary>True when there is no solenoid-card status to show.</summary>
    public bool ShowCardText => !CardOn.HasValue;

    /// <summary>Raw value as last read, -1 right after a bank switch with no read-back.</summary>
    public int Read { get; private set; }

    /// <summary>Fills the row from a raw value just read from the controller.</summary>
    public void Load(ushort raw)
    {
        // The flag keeps Changed quiet while every field is overwritten, so the form is not
        // notified once per field. The finally clears it even if a helper throws; otherwise later
        // user edits would never raise Changed.
        loading = true;
        try
        {
            // Read is set first, so a PropertyChanged handler on the fields below already compares
            // against the new value.
            Read = raw;
            Value = TalsaraIoScreen.PowerUpText(Variant, raw);
            CardOn = TalsaraIoScreen.CardOn(Variant, raw);
            // Only the column matching the variant gets an editor value; the other stays at -1 or
            // "", meaning not applicable.
            ChoiceIndex = IsDigital ? TalsaraIoScreen.PowerUpChoiceIndex(raw) : -1;
            Wanted = IsAnalog ? raw.ToString(CultureInfo.InvariantCulture) : "";
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>Blanks the row — nothing to apply until a fresh read has landed.</summary>
    public void ClearRead()
    {
        // Same suppression as in Load, so blanking the row does not notify the form.
        loading = true;
        try
        {
            Read = -1;
            Value = "";
            CardOn = null;
            ChoiceIndex = -1;
            Wanted = "";
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>Raw value to write back — -1 when there is nothing to send, -2 when the wanted text is not a number yet (keep editing).</summary>
    public int WantedRaw() => TalsaraIoScreen.PowerUpWantedRaw(Variant, Read, ChoiceIndex, Wanted);

    /// <summary>True when the wanted value differs from what is on the board now.</summary>
    public bool IsChanged
    {
        get
        {
            int raw = WantedRaw();
            // A -1 (nothing to send) or -2 (the text is not a number yet) from WantedRaw never
            // counts as changed.
            return raw >= 0 && raw != Read;
        }
    }

    /// <summary>Notifies the viewmodel — suppressed while a read is being loaded.</summary>
    private void Raise()
    {
        if (!loading)
            Changed?.Invoke();
    }
}
