using System;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Fits Cartesian math ranges into a plot rectangle while preserving equal horizontal
/// and vertical scale. The chosen rectangle may be smaller on one axis than the
/// supplied fixed-layout rectangle, but it is never allowed to distort the circle.
/// </summary>
public static class CartesianEqualAspect
{
    /// <summary>
    /// Returns a one-to-one viewport centered in a fixed-layout rectangle.
    /// A non-square box is letterboxed rather than drawing a circle as an ellipse.
    /// </summary>
    public static void Fit(
        double availableLeft,
        double availableTop,
        double availableWidth,
        double availableHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        out double left,
        out double top,
        out double width,
        out double height)
    {
        // Clamping to one pixel keeps the scale below positive, and the clamped size is also what
        // the early return hands back.
        availableWidth = Math.Max(1, availableWidth);
        availableHeight = Math.Max(1, availableHeight);
        left = availableLeft;
        top = availableTop;
        width = availableWidth;
        height = availableHeight;

        double mathWidth = xMax - xMin;
        double mathHeight = yMax - yMin;
        // Empty, reversed or non-finite ranges leave the whole available box as the result.
        if (mathWidth <= 0 || mathHeight <= 0 || double.IsNaN(mathWidth) || double.IsNaN(mathHeight) ||
            double.IsInfinity(mathWidth) || double.IsInfinity(mathHeight))
            return;

        // The smaller scale lets both ranges fit. For example, a 400x200 box with 20 units on each
        // axis gives min(20, 10) = 10 px per unit, so a 200x200 area.
        double pixelsPerUnit = Math.Min(availableWidth / mathWidth, availableHeight / mathHeight);
        width = Math.Max(1, pixelsPerUnit * mathWidth);
        height = Math.Max(1, pixelsPerUnit * mathHeight);
        // Leftover space is split evenly, so that 200x200 area starts 100 px in from the left.
        left = availableLeft + (availableWidth - width) * 0.5;
        top = availableTop + (availableHeight - height) * 0.5;
    }

    /// <summary>
    /// Expands ranges about the midpoint so the full box is filled with the same
    /// units-per-pixel scale on x and y. Use only when clipping is preferable to
    /// preserving all supplied coordinates.
    /// </summary>
    public static void ExpandToFill(
        double availableWidth,
        double availableHeight,
        ref double xMin,
        ref double xMax,
        ref double yMin,
        ref double yMax)
    {
        availableWidth = Math.Max(1, availableWidth);
        availableHeight = Math.Max(1, availableHeight);
        double mathWidth = xMax - xMin;
        double mathHeight = yMax - yMin;
        if (mathWidth <= 0 || mathHeight <= 0 || double.IsNaN(mathWidth) || double.IsNaN(mathHeight) ||
            double.IsInfinity(mathWidth) || double.IsInfinity(mathHeight))
            return;

        // The larger units-per-pixel only ever grows the ranges. For example, a 400x200 box with
        // 20 units on each axis gives 0.1, so x widens to 40 and y stays 20.
        double unitsPerPixel = Math.Max(mathWidth / availableWidth, mathHeight / availableHeight);
        // The midpoints stay fixed while the ranges widen.
        double cx = (xMin + xMax) * 0.5;
        double cy = (yMin + yMax) * 0.5;
        xMin = cx - unitsPerPixel * availableWidth * 0.5;
        xMax = cx + unitsPerPixel * availableWidth * 0.5;
        yMin = cy - unitsPerPixel * availableHeight * 0.5;
        yMax = cy + unitsPerPixel * availableHeight * 0.5;
    }
}
