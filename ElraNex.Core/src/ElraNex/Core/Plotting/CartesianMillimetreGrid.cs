using System;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Shared physical-grid rules for editor and exported Cartesian plots.
/// A 1 mm square contains exactly five 0.2 mm minor cells.
/// </summary>
public static class CartesianMillimetreGrid
{
    public const int MinorDivisions = 5;
    public const double MinMinorPixelSpacing = 4.0;

    /// <summary>
    /// Returns the 1-2-5 step whose coarse grid uses approximately eight intervals.
    /// </summary>
    public static double NiceStep(double range)
    {
        // Invalid ranges fall back to a step of 1.
        if (range <= 0 || double.IsNaN(range) || double.IsInfinity(range))
            return 1.0;

        double rough = range / 8.0;
        double exponent = Math.Floor(Math.Log10(rough));
        double magnitude = Math.Pow(10, exponent);
        double normalized = rough / magnitude;
        // For example, a range of 37 gives rough 4.625, magnitude 1, and a step of 5.
        double multiplier = normalized < 1.5 ? 1 : normalized < 3 ? 2 : normalized < 7 ? 5 : 10;
        return multiplier * magnitude;
    }

    public static double MajorStep(double xMin, double xMax, double yMin, double yMax)
    {
        // The wider span sets one step shared by both axes.
        return NiceStep(Math.Max(xMax - xMin, yMax - yMin));
    }

    public static double MinorStep(double majorStep) => majorStep / MinorDivisions;

    public static bool IsNearMultiple(double value, double step)
    {
        if (step <= 0 || double.IsNaN(value) || double.IsNaN(step)) return false;
        double q = value / step;
        // The tolerance absorbs rounding in computed grid values.
        return Math.Abs(q - Math.Round(q)) < 1e-8;
    }

    public static bool IsOrigin(double value, double step)
    {
        // The floor stops a zero step from making the threshold zero.
        return Math.Abs(value) < Math.Max(step, 1e-12) * 1e-9;
    }

    /// <summary>
    /// True when a minor cell is at least <see cref="MinMinorPixelSpacing"/> pixels wide
    /// along one plot axis. The decision is independent of the clipped dirty rectangle.
    /// </summary>
    public static bool ShouldDrawMinor(double plotSizePx, double mathSpan, double minorStep)
    {
        if (mathSpan <= 0 || minorStep <= 0 || plotSizePx <= 0) return false;
        // For example, 500 px over 10 units with a 0.2 step gives 10 px, so minor lines are drawn.
        return plotSizePx / mathSpan * minorStep >= MinMinorPixelSpacing;
    }
}
