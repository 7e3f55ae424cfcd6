using System;
using System.Collections;

namespace ZTerminal
{
    /// <summary>
    /// Where a scrolling view was, and how to put it back after its content is replaced.
    /// </summary>
    /// <remarks>
    /// A view scrolled to the end follows the bottom; a view scrolled anywhere else keeps its place.
    /// The runtime-measured values - offset, viewport, extent - are passed in; the decision and the memory
    /// live here. Offsets are in items for a virtualizing panel and in pixels otherwise.
    /// </remarks>
    public sealed class ScrollPlace
    {
        /// <summary>Tolerance for a panel measuring its offset in items.</summary>
        public const double ItemTolerance = 1.0;

        /// <summary>Tolerance for a panel measuring its offset in pixels.</summary>
        public const double PixelTolerance = 24.0;

        public ScrollPlace()
        {
            // A fresh place follows the bottom.
            AtEnd = true;
        }

        /// <summary>Whether the panel was at its end when this was last written.</summary>
        public bool AtEnd { get; private set; }

        /// <summary>The item at the top of the viewport, for panels measuring in items.</summary>
        public object FirstItem { get; private set; }

        /// <summary>The viewport's offset - in items when the panel measures in items, else in pixels.</summary>
        public double Offset { get; private set; }

        /// <summary>
        /// The tolerance matching how the panel measures its offset: 1.0 item or 24.0 pixels.
        /// </summary>
        public static double ToleranceFor(bool itemUnits)
        {
            return itemUnits ? ItemTolerance : PixelTolerance;
        }

        /// <summary>Whether an offset places the viewport at the end.</summary>
        public static bool IsAtEnd(double offset, double viewport, double extent, double tolerance)
        {
            // Example in pixels: offset 900, viewport 100, extent 1010 and tolerance 24 give 1000
            // >= 986, so the view is at the end.
            return offset + viewport >= extent - tolerance;
        }

        /// <summary>
        /// Records the viewport's place, against the geometry it was measured in.
        /// </summary>
        /// <remarks>
        /// Item-unit panels additionally remember the item at the viewport's top, so the place can be found
        /// again after the item list is rebuilt.
        /// </remarks>
        public void Remember(double offset, double viewport, double extent, double tolerance,
            bool itemUnits, IList items)
        {
            AtEnd = IsAtEnd(offset, viewport, extent, tolerance);
            Offset = offset;
            FirstItem = null;
            if (itemUnits && items != null)
            {
                // The item partly showing at the top, so offset 3.6 is item 3. An offset past the
                // list leaves FirstItem null.
                int first = (int)Math.Floor(offset);
                if (first >= 0 && first < items.Count) FirstItem = items[first];
            }
        }

        /// <summary>
        /// The offset to restore, or double.PositiveInfinity to put the scroll at the end. For item-unit panels
        /// the remembered top item is looked up in the new list; 0 when it is gone.
        /// </summary>
        public double RestoreOffset(bool itemUnits, IList items)
        {
            // The caller scrolls to the end on PositiveInfinity.
            if (AtEnd) return double.PositiveInfinity;
            if (!itemUnits) return Offset;
            if (FirstItem == null || items == null) return 0;
            for (int i = 0; i < items.Count; i++)
            {
                // Matched by reference, so the rebuilt list must hold the same item objects; equal
                // copies are not found.
                if (ReferenceEquals(items[i], FirstItem)) return i;
            }
            // If the top item is gone, the view goes back to the start.
            return 0;
        }
    }
}
