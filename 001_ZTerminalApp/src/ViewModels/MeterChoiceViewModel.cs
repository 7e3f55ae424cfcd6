using CommunityToolkit.Mvvm.ComponentModel;
using ZTerminal.Oblero;

namespace ZTerminal.App.ViewModels;

/// <summary>
/// One meter in a checklist, and whether it is selected.
/// </summary>
public partial class MeterChoiceViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    public MeterChoiceViewModel(int index)
    {
        Index = index;
    }

    /// <summary>
    /// Set only here, so Text and Label never change and raise no notification.
    /// </summary>
    public int Index { get; private set; }

    /// <summary>The meter in one-based numbering.</summary>
    public string Text => ScreenNumber.FromOne(Index);

    /// <summary>The meter's label.</summary>
    public string Label => ObleroSettingsScreen.MeterLabel(Index);
}
