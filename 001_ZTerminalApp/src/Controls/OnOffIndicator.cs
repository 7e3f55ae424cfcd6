using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZTerminal.App.Controls;

/// <summary>The LORVOTRO ON/OFF indicator: a filled accent dot and bold text when on, or a hollow grey
/// ring and normal text otherwise - never color alone. The colors come from the skin's resources.
/// State null (nothing read) hides the dot.</summary>
public sealed class OnOffIndicator : StackPanel
{
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(bool?), typeof(OnOffIndicator), new PropertyMetadata(null, (d, e) => ((OnOffIndicator)d).Apply()));

    /// <summary>Whether the function is on; null when it has not been read.</summary>
    public bool? State
    {
        get => (bool?)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    private readonly Ellipse dot;
    private readonly TextBlock text;

    public OnOffIndicator()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        // The dot is Collapsed rather than Hidden when State is null, so the text moves to the
        // left edge.
        dot = new Ellipse {Width = 11, Height = 11, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center};
        text = new TextBlock {VerticalAlignment = VerticalAlignment.Center, FontSize = 12};
        // Resource references follow a skin change without the control being rebuilt.
        text.SetResourceReference(TextBlock.FontFamilyProperty, "ZT.Font.Mono");
        Children.Add(dot);
        Children.Add(text);
        // Applied once here so that a control whose State is never set still shows the null text
        // and no dot.
        Apply();
    }

    private void Apply()
    {
        var on = State;
        text.Text = OnOffText.For(on);
        dot.Visibility = on.HasValue ? Visibility.Visible : Visibility.Collapsed;
        if (on == true)
        {
            dot.SetResourceReference(Shape.FillProperty, "ZT.Accent");
            dot.SetResourceReference(Shape.StrokeProperty, "ZT.AccentSoft");
            dot.StrokeThickness = 0;
            text.SetResourceReference(TextBlock.ForegroundProperty, "ZT.Accent");
            text.FontWeight = FontWeights.Bold;
        }
        else // off: a hollow grey ring; also the quiet state for "none read yet"
        {
            // A plain brush replaces the accent resource reference that the on state left on Fill.
            dot.Fill = Brushes.Transparent;
            dot.SetResourceReference(Shape.StrokeProperty, "ZT.Line2");
            dot.StrokeThickness = 1.6;
            text.SetResourceReference(TextBlock.ForegroundProperty, "ZT.Muted");
            text.FontWeight = FontWeights.Normal;
        }
    }
}
