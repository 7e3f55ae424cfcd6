namespace ZTerminal.Oblero;

/// <summary>
/// Remembers which link and unit answered as a v2 loader, keyed by link
/// instance, so a new link detects again.
/// </summary>
public sealed class ObleroGenerationCache
{
    private readonly object gate = new();
    private object? v2Link;
    private int v2Unit = -1;

    public bool IsKnownV2(object? link, int unit)
    {
        lock (gate)
        {
            // The link is compared by reference, so a new link instance with the same unit counts
            // as unknown and is detected again.
            return link != null && link == v2Link && unit == v2Unit;
        }
    }

    public void RememberV2(object? link, int unit)
    {
        // A null link is never remembered, so IsKnownV2 stays false for it.
        if (link == null) return;
        lock (gate)
        {
            v2Link = link;
            v2Unit = unit;
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            v2Link = null;
            v2Unit = -1;
        }
    }
}
