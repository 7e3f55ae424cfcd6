using CommunityToolkit.Mvvm.ComponentModel;
using ZTerminal.Oblero;

namespace ZTerminal.App.ViewModels;

/// <summary>
/// One meter's current and wanted value.
/// </summary>
public partial class IecRowViewModel : ObservableObject
{
    [ObservableProperty] private string current = "";
    [ObservableProperty] private string wanted = "";

    public IecRowViewModel(int meter)
    {
        Meter = meter;
    }

    /// <summary>
    /// Set only here, so Label never changes and raises no notification.
    /// </summary>
    public int Meter { get; private set; }

    /// <summary>The meter's label.</summary>
    public string Label => ObleroSettingsScreen.MeterLabel(Meter);
}
