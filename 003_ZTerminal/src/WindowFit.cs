using System;

namespace ZTerminal
{
    /// <summary>
    /// Where a window belongs on its screen, computed from geometry the caller measured.
    /// </summary>
    /// <remarks>
    /// Window sizes are device independent pixels - 96 per inch. Work-area pixels divided by the DPI ratio
    /// give the DIPs a full screen can hold.
    /// Pure - the pixels, the DPI and the window geometry are arguments, so tests need no screen.
    /// </remarks>
    public static class WindowFit
    {
        /// <summary>
        /// How far Place grows a window that fits: this fraction of the screen's room, capped at the maximum
        /// width and height below, in the same DIPs as Fit.
        /// </summary>
        public const double GrowFraction = 0.9;
        public const double GrowMaxWidth = 1600.0;
        public const double GrowMaxHeight = 1000.0;

        /// <summary>
        /// The shown communication log pane's preferred height, and its minimum.
        /// </summary>
        public const double LogPaneDefault = 120.0;
        public const double LogPaneMin = 64.0;

        /// <summary>The pane's ceiling: never more than half of the available height.</summary>
        public const double LogPaneMaxFraction = 0.5;

        /// <summary>
        /// Places a window that does not fit whole after scaling: same DIP dimensions where possible (no content
        /// zoom), clamped to the work area, centred in it. The minimums are clamped too, so the window can fit.
        /// </summary>
        public static WindowPlacement Fit(double width, double height, double minWidth, double minHeight,
            int workLeft, int workTop, int workWidth, int workHeight, double dpi)
        {
            if (dpi <= 0) throw new ArgumentOutOfRangeException("dpi");
            if (workWidth <= 0 || workHeight <= 0) throw new ArgumentOutOfRangeException("workWidth");

            // Example: 144 dpi is scale 1.5, so a 1920 x 1080 work area holds 1280 x 720 DIPs.
            double scale = dpi / 96.0;
            double maxWidth = Math.Floor(workWidth / scale);
            double maxHeight = Math.Floor(workHeight / scale);

            var result = new WindowPlacement { Width = width, Height = height, MinWidth = minWidth, MinHeight = minHeight,
                Left = double.NaN, Top = double.NaN };
            if (width <= maxWidth && height <= maxHeight) return result;

            result.Changed = true;
            result.Width = Math.Min(width, maxWidth);
            result.Height = Math.Min(height, maxHeight);
            // The minimums are clamped too; otherwise a minimum larger than the work area would
            // keep the window from fitting.
            result.MinWidth = Math.Min(minWidth, maxWidth);
            result.MinHeight = Math.Min(minHeight, maxHeight);
            // Whole pixels after the DIP to pixel conversion: a half-pixel origin blurs the edges,
            // centring included.
            double offsetX = Math.Floor((workWidth - result.Width * scale) / 2);
            double offsetY = Math.Floor((workHeight - result.Height * scale) / 2);
            // The pixel origin is converted back to DIPs for the window position.
            result.Left = (workLeft + offsetX) / scale;
            result.Top = (workTop + offsetY) / scale;
            return result;
        }

        /// <summary>
        /// Fit, then the grow-back: a window Fit left untouched may grow to 90 percent of what the screen holds
        /// at its own scale, within the maximum width and height, and is centred; it never shrinks, and a
        /// window Fit clamped is left exactly as Fit gave it.
        /// </summary>
        public static WindowPlacement Place(double width, double height, double minWidth, double minHeight,
            int workLeft, int workTop, int workWidth, int workHeight, double dpi)
        {
            WindowPlacement fitted = Fit(width, height, minWidth, minHeight,
                workLeft, workTop, workWidth, workHeight, dpi);
            // A clamped window is returned exactly as Fit made it.
            if (fitted.Changed) return fitted;

            double scale = dpi / 96.0;
            double roomWidth = Math.Floor(workWidth / scale);
            double roomHeight = Math.Floor(workHeight / scale);
            // Math.Max keeps the window from shrinking. Example: at scale 1.5 with 1280 DIPs of
            // room, floor(0.9 * 1280) = 1152 is under the 1600 cap, so a window 1000 wide grows to
            // 1152.
            double growWidth = Math.Max(width, Math.Min(GrowMaxWidth, Math.Floor(GrowFraction * roomWidth)));
            double growHeight = Math.Max(height, Math.Min(GrowMaxHeight, Math.Floor(GrowFraction * roomHeight)));
            // When neither dimension grows, Left and Top stay NaN and Changed stays false.
            if (growWidth == width && growHeight == height) return fitted;

            fitted.Changed = true;
            fitted.Width = growWidth;
            fitted.Height = growHeight;
            double offsetX = Math.Floor((workWidth - growWidth * scale) / 2);
            double offsetY = Math.Floor((workHeight - growHeight * scale) / 2);
            fitted.Left = (workLeft + offsetX) / scale;
            fitted.Top = (workTop + offsetY) / scale;
            return fitted;
        }

        /// <summary>
        /// The shown pane's cap for the available vertical space: half of it, never below the minimum.
        /// </summary>
        public static double LogPaneMaxHeight(double available)
        {
            // NaN, zero or negative space gives the minimum.
            if (double.IsNaN(available) || available <= 0) return LogPaneMin;
            // Example: 300 available gives 150, and 100 gives 50, which is raised to 64.
            return Math.Max(LogPaneMin, Math.Floor(available * LogPaneMaxFraction));
        }
    }
}
