namespace ElraNex.Core.Plotting;

/// <summary>Zoom, pan and clean-up of a plot viewport, kept within sane spans.</summary>
public static class GraphViewportNavigation
{
    /// <summary>Narrowest span either axis may zoom in to.</summary>
    public const double MinSpan = 1e-3;

    /// <summary>Widest span either axis may zoom out to.</summary>
    public const double MaxSpan = 1e6;

    /// <summary>
    /// A usable viewport: an x range that is not finite or not increasing becomes -10..10, and so
    /// does a y range that is missing, not finite or not increasing. Each span is then held within
    /// <see cref="MinSpan"/>..<see cref="MaxSpan"/> around its centre.
    /// </summary>
    public static GraphViewport Normalize(GraphViewport viewport)
    {
        var (xMin, xMax) = NormalizeRange(viewport.XMin, viewport.XMax);
        var (yMin, yMax) = viewport is { YMin: { } y0, YMax: { } y1 } ? NormalizeRange(y0, y1) : (-10d, 10d);
        return new GraphViewport(xMin, xMax, yMin, yMax);
    }

    /// <summary>
    /// Scales both spans by factor (below 1 zooms in) while the math point (anchorX, anchorY) stays
    /// where it is on screen. The factor is reduced so that no span leaves the allowed range; a
    /// factor that is not a positive number leaves the viewport as it is.
    /// </summary>
    public static GraphViewport ZoomAt(GraphViewport viewport, double anchorX, double anchorY, double factor)
    {
        var v = Normalize(viewport);
        if (!(factor > 0) || double.IsInfinity(factor) || !double.IsFinite(anchorX) || !double.IsFinite(anchorY))
        {
            return v;
        }

        var xSpan = v.XMax - v.XMin;
        var ySpan = v.YMax!.Value - v.YMin!.Value;
        var f = Math.Clamp(factor, MinSpan / Math.Min(xSpan, ySpan), MaxSpan / Math.Max(xSpan, ySpan));
        return new GraphViewport(
            anchorX - (anchorX - v.XMin) * f,
            anchorX + (v.XMax - anchorX) * f,
            anchorY - (anchorY - v.YMin.Value) * f,
            anchorY + (v.YMax.Value - anchorY) * f);
    }

    /// <summary>Moves the viewport by (dx, dy) math units; a shift that is not finite is ignored.</summary>
    public static GraphViewport PanBy(GraphViewport viewport, double dx, double dy)
    {
        var v = Normalize(viewport);
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
        {
            return v;
        }

        return new GraphViewport(v.XMin + dx, v.XMax + dx, v.YMin + dy, v.YMax + dy);
    }

    private static (double Min, double Max) NormalizeRange(double min, double max)
    {
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
        {
            return (-10, 10);
        }

        var span = max - min;
        if (span >= MinSpan && span <= MaxSpan)
        {
            return (min, max);
        }

        var centre = (min + max) * 0.5;
        var half = Math.Clamp(span, MinSpan, MaxSpan) * 0.5;
        return (centre - half, centre + half);
    }
}
