using System;
using System.Globalization;

namespace ZTerminal.Talsara
{
    /// A phasor to draw.
    public sealed class TalsaraVector
    {
        public TalsaraVector(string name, bool isCurrent, int phase, double magnitude, double angleDegrees)
        {
            Name = name;
            IsCurrent = isCurrent;
            Phase = phase;
            Magnitude = magnitude;
            AngleDegrees = angleDegrees;
        }

        /// "UA", "UB" ... "IC" - the label drawn on screen.
        public string Name { get; private set; }
        public bool IsCurrent { get; private set; }
        /// 0, 1 or 2, counting from phase A.
        public int Phase { get; private set; }
        /// Volts for a voltage vector, amps for a current vector.
        public double Magnitude { get; private set; }
        /// Degrees, measured anticlockwise from the positive x axis.
        public double AngleDegrees { get; private set; }

        public override string ToString()
        {
            // The invariant culture keeps the decimal point as '.' on every machine.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1:0.###} @ {2:0.#}deg", Name, Magnitude, AngleDegrees);
        }
    }

    public static class TalsaraVectors
    {
        // Offsets of the vector registers inside measurement page 1.
        public const int UrmsA = 16, UrmsB = 17, UrmsC = 18;
        public const int IrmsA = 20, IrmsB = 21, IrmsC = 22;
        public const int PAngleA = 24, PAngleB = 25, PAngleC = 26;
        public const int UangleA = 28, UangleB = 29, UangleC = 30;
        public const int VectorCount = 6;

        /// The six vectors as the device computed them (UrmsN/UangleN and IrmsN plus PangleN).
        public static TalsaraVector[] From(float[] measurements)
        {
            if (measurements == null) throw new ArgumentNullException("measurements");
            // The highest index read is UangleC (30), so the page needs at least 31 values.
            if (measurements.Length <= UangleC) throw new ArgumentException("measurement page 1 has not been read yet", "measurements");
            // A current vector is drawn at the voltage angle plus PAngle. For example, UangleA 0
            // and PAngleA -30 put IA at -30 degrees. The sum is not wrapped into 0..360, because
            // Cos and Sin accept any angle.
            return new TalsaraVector[]
            {
                new TalsaraVector("UA", false, 0, measurements[UrmsA], measurements[UangleA]),
                new TalsaraVector("UB", false, 1, measurements[UrmsB], measurements[UangleB]),
                new TalsaraVector("UC", false, 2, measurements[UrmsC], measurements[UangleC]),
                new TalsaraVector("IA", true, 0, measurements[IrmsA], measurements[UangleA] + measurements[PAngleA]),
                new TalsaraVector("IB", true, 1, measurements[IrmsB], measurements[UangleB] + measurements[PAngleB]),
                new TalsaraVector("IC", true, 2, measurements[IrmsC], measurements[UangleC] + measurements[PAngleC]),
            };
        }

        /// One scale for all voltages and one for all currents, so a picture shows the real size of each.
        public static double MaxMagnitude(TalsaraVector[] vectors, bool current)
        {
            if (vectors == null) throw new ArgumentNullException("vectors");
            // This stays 0 when no vector of the asked kind is present, or when all are zero.
            // EndPoint treats 0 as "draw nothing".
            double max = 0;
            foreach (TalsaraVector vector in vectors)
            {
                if (vector.IsCurrent != current) continue;
                // The absolute value is used, so a negative magnitude gets the same length and its
                // direction is not flipped.
                double magnitude = Math.Abs(vector.Magnitude);
                if (magnitude > max) max = magnitude;
            }
            return max;
        }

        /// The end point of a vector whose tail sits at the circle centre (centreX, centreY).
        public static void EndPoint(TalsaraVector vector, double maxMagnitude, double centreX, double centreY, double radius, out double x, out double y)
        {
            if (vector == null) throw new ArgumentNullException("vector");
            // Lengths scale linearly to the radius. For example, 115 V against a maximum of 230 V
            // on radius 100 gives length 50. A zero maximum draws every vector as a point.
            double length = maxMagnitude > 0 ? Math.Abs(vector.Magnitude) / maxMagnitude * radius : 0;
            double angle = vector.AngleDegrees * Math.PI / 180;
            x = centreX + length * Math.Cos(angle);
            // Screen y grows downward, so y is subtracted to keep the anticlockwise angle that
            // AngleDegrees promises.
            y = centreY - length * Math.Sin(angle);
        }
    }
}
