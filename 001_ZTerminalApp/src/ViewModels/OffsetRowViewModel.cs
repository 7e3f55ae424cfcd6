using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZTerminal.Talsara;

namespace ZTerminal.App.ViewModels;

/// <summary>One row of the offset table.</summary>
/// <remarks>
/// <see cref="Source"/> says which <c>MEAS_*_RMS</c> variable the row reads.
/// </remarks>
public partial class OffsetRowViewModel : ObservableObject
{
    [ObservableProperty] private bool willWrite;
    [ObservableProperty] private string measured = "";
    [ObservableProperty] private string computed = "";
    [ObservableProperty] private string status = "";

    /// <summary>Zero-based position in <see cref="TalsaraCalibration.OffsetNames"/>.</summary>
    public int Index { get; }

    public string Name { get; }
    public string Address { get; }
    /// <summary>The <c>MEAS_*_RMS</c> variable this row reads its raw from.</summary>
    public string Source { get; }

    public OffsetRowViewModel(int index)
    {
        Index = index;
        // index must be valid in OffsetNames and RawRmsIndexForOffset; otherwise the constructor
        // throws.
        Name = TalsaraCalibration.OffsetNames[index];
        // Four upper-case hex digits, e.g. 26 gives "0x001A".
        Address = "0x" + TalsaraCalibration.OffsetAddress(index).ToString("X4", CultureInfo.InvariantCulture);
        // Two steps: offset index to raw RMS index, then to that variable's name.
        Source = TalsaraRegisters.RawRmsNames[TalsaraCalibration.RawRmsIndexForOffset[index]];
    }
}
