using CommunityToolkit.Mvvm.ComponentModel;

namespace ZTerminal.App.ViewModels;

/// <summary>One entry of the navigation rail.</summary>
///
/// <remarks>
/// The navigation list is data, so the shell and everything else read one definition
/// instead of each keeping its own copy of the list.
/// <para>
/// <see cref="IsEnabled"/> follows the link state: "needs link" entries are disabled until the
/// link opens.
/// </para>
/// </remarks>
public partial class NavItem : ObservableObject
{
    /// <summary>
    /// Observable so the rail updates when the shell flips it on link changes.
    /// </summary>
    [ObservableProperty] private bool isEnabled;

    public NavItem(
        string id,
        string label,
        string group,
        bool needsLink,
        string phase,
        string plan
    )
    {
        Id = id;
        Label = label;
        Group = group;
        NeedsLink = needsLink;
        Phase = phase;
        Plan = plan;
        // Entries that need the link start disabled; entries without it start enabled and the
        // shell never toggles them.
        IsEnabled = !needsLink;
        // The placeholder reads through this item, so it shows this entry's label, phase and plan
        // until the shell replaces it.
        Page = new PlaceholderPageViewModel(this);
    }

    /// <summary>Stable identifier such as <c>"overview"</c>.</summary>
    public string Id { get; private set; }

    /// <summary>Sidebar text.</summary>
    public string Label { get; private set; }

    /// <summary>Sidebar group heading; empty when the entry has no group.</summary>
    public string Group { get; private set; }

    /// <summary>True when the entry needs the link open.</summary>
    public bool NeedsLink { get; private set; }

    /// <summary>The phase the screen is built in.</summary>
    public string Phase { get; private set; }

    /// <summary>What the screen is for.</summary>
    public string Plan { get; private set; }

    /// <summary>
    /// What the shell's page host shows for this entry. Starts as a placeholder page that cites
    /// its plan until the shell assigns the real screen.
    /// </summary>
    public object Page { get; set; }
}
