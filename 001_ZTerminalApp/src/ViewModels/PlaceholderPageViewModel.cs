namespace ZTerminal.App.ViewModels;

/// <summary>
/// Content for a navigation entry whose real screen is not built yet.
/// </summary>
public sealed class PlaceholderPageViewModel
{
    /// <summary>
    /// Each text is read from the entry when asked; for phase "F8", PhaseLine reads "Arrives in
    /// F8".
    /// </summary>
    public PlaceholderPageViewModel(NavItem item)
    {
        Item = item;
    }

    public NavItem Item { get; private set; }

    /// <summary>Entry name as shown in the sidebar.</summary>
    public string Title => Item.Label;

    /// <summary>When the screen arrives.</summary>
    public string PhaseLine => $"Arrives in {Item.Phase}";

    /// <summary>What the screen is for.</summary>
    public string Plan => Item.Plan;
}
