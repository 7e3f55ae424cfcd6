using System.Windows;
using System.Windows.Media;

namespace ZTerminal.App.Views;

/// <summary>
/// The shell's window: the connection strip, the sending strip, the navigation rail, the page
/// host and the log pane. Its DataContext is the ShellViewModel.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        logRow.Height = new GridLength(WindowFit.LogPaneDefault);
        logRow.MinHeight = WindowFit.LogPaneMin;
        Place();
    }

    /// <summary>
    /// Fits the window to the primary screen's work area; WindowFit wants that area in pixels,
    /// and SystemParameters gives it in DIPs.
    /// </summary>
    private void Place()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var work = SystemParameters.WorkArea;
        var place = WindowFit.Place(Width, Height, MinWidth, MinHeight,
            (int)(work.Left * dpi.DpiScaleX), (int)(work.Top * dpi.DpiScaleY),
            (int)(work.Width * dpi.DpiScaleX), (int)(work.Height * dpi.DpiScaleY), dpi.PixelsPerInchX);
        Width = place.Width;
        Height = place.Height;
        MinWidth = place.MinWidth;
        MinHeight = place.MinHeight;
        // NaN means the size was kept, so the window stays centred by the startup location.
        if (!double.IsNaN(place.Left))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = place.Left;
            Top = place.Top;
        }
    }

    private void OnBodySizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The pane never takes more than half of the height it shares with the page.
        logRow.MaxHeight = WindowFit.LogPaneMaxHeight(e.NewSize.Height);
    }
}
