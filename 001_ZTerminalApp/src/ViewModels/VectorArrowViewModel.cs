using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ZTerminal.Talsara;

namespace ZTerminal.App.ViewModels;

/// <summary>
/// One arrow on the vector diagram, with the endpoints already worked out.
/// Lines on a canvas, not a third-party plot control.
/// </summary>
/// <remarks>
/// <see cref="IsCurrent"/> separates current arrows from voltage arrows, so
/// they can be drawn dashed and thinner.
/// </remarks>
public sealed class VectorArrowViewModel
{
    /// <param name="max">The largest length being compared. Each
    /// vector is scaled against this, not against its own magnitude.</param>
    public VectorArrowViewModel(TalsaraVector vector, double max, double centre, double radius)
    {
        // The same centre is passed for x and y, so the diagram is drawn in a square.
        TalsaraVectors.EndPoint(vector, max, centre, centre, radius, out double x, out double y);
        Name = vector.Name;
        IsCurrent = vector.IsCurrent;
        // Must be 0, 1 or 2. PhaseKey indexes "ABC" with it, e.g. 1 gives "ZT.PhaseB".
        Phase = vector.Phase;
        X1 = centre; Y1 = centre;
        X2 = x; Y2 = y;

        // The label belongs at the tip, just past it along the same bearing,
        // so a reader can point at the arrow and at its name together.
        const double pad = 16;
        TalsaraVectors.EndPoint(vector, max, centre, centre, radius + pad, out double nx, out double ny);
        // Moves the label's top-left corner up and left of the point past the tip.
        LabelLeft = nx - 14;
        LabelTop = ny - 9;

        // InvariantCulture keeps '.' as the decimal mark in any locale, e.g. magnitude 230.456 at
        // 119.96° shows as "230.46 @ 120°".
        Detail = string.Format(CultureInfo.InvariantCulture,
            "{0} {1:0.##} @ {2:0.#}°", vector.Name, vector.Magnitude, vector.AngleDegrees);
    }

    public string Name { get; }

    /// <summary>True for a current vector, false for a voltage.</summary>
    public bool IsCurrent { get; }

    /// <summary>The phase the vector belongs to; picks its colour.</summary>
    public int Phase { get; }

    public double X1 { get; private set; }
    public double Y1 { get; private set; }
    public double X2 { get; private set; }
    public double Y2 { get; private set; }
    public double LabelLeft { get; private set; }
    public double LabelTop { get; private set; }
    public string Detail { get; private set; }

    /// <summary>Resource key of the phase&apos;s brush.</summary>
    public string PhaseKey => "ZT.Phase" + "ABC"[Phase];

    /// <summary>The arrow&apos;s colour, from the application&apos;s resources,
    /// falling back to dim grey when the key is not found.</summary>
    public Brush Stroke =>
        (Application.Current?.TryFindResource(PhaseKey) as Brush) ?? Brushes.DimGray;

    /// <summary>Currents are drawn dashed.</summary>
    public double DashLength => IsCurrent ? 4 : 0;

    /// <summary>Currents are drawn thinner than voltages.</summary>
    public double Thickness => IsCurrent ? 1.6 : 2.4;
}
