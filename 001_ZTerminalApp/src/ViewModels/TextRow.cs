/*
 * Holds one line of text, storing null as empty and returning it from ToString.
 */
namespace ZTerminal.App.ViewModels;

/// <summary>One plain text line.</summary>
public sealed class TextRow
{
    public TextRow(string text) => Text = text ?? "";
    public string Text {get; private set;}
    public override string ToString() => Text;
}
