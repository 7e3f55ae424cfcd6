using ZTerminal.Talsara;

namespace ZTerminal.App.ViewModels;

/// <summary>
/// A firmware variant the operator can select.
/// </summary>
public sealed class TalsaraVariantChoice
{
    public TalsaraVariantChoice(TalsaraVariant variant)
    {
        Variant = variant;
    }

    public TalsaraVariant Variant { get; }

    /// <summary>The firmware build macro for this variant.</summary>
    public string Macro => TalsaraVariantNames.FirmwareMacro(Variant);

    /// <summary>
    /// WPF lists show this text when no item template is set.
    /// </summary>
    public override string ToString() => TalsaraVariantNames.Text(Variant);
}
