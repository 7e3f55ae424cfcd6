namespace ZTerminal.App.ViewModels;

/// <summary>Implemented by a nav screen that must do something the moment it is shown.</summary>
public interface IScreenShown
{
    /// <summary>Called after this screen is selected.</summary>
    void ScreenShown();
}
