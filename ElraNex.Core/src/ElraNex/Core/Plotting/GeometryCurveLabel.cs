namespace ElraNex.Core.Plotting;

/// <summary>
/// Anchor (and <see cref="GeometryLabelOffset"/>) helpers for label hit-testing
/// and incidence-marker placement on fitted curves and strokes.
/// </summary>
public static class GeometryCurveLabel
{
    /// <summary>Parabola vertex; line/circle/stroke midpoint; empty sample ⇒ unanchored.</summary>
    public static bool TryAnchor(GeometryFittedCurve curve, out double x, out double y)
    {
        if (curve.Vertex is ({ } vx, { } vy))
        {
            x = vx;
            y = vy;
            return true;
        }
        // Without a vertex, anchor at the middle of a 32-point sample; index Count / 2 takes the
        // later of two middles, e.g. 16 of 32.
        var s = curve.Sample(32);
        if (s.Count == 0)
        {
            x = y = 0;
            return false;
        }
        var mid = s[s.Count / 2];
        x = mid.X;
        y = mid.Y;
        return true;
    }

    public static bool TryAnchor(GeometryStroke stroke, out double x, out double y)
    {
        if (stroke.Points.Count == 0)
        {
            x = y = 0;
            return false;
        }
        // Middle by point index, not by length, so uneven point spacing shifts the anchor.
        var mid = stroke.Points[stroke.Points.Count / 2];
        x = mid.X;
        y = mid.Y;
        return true;
    }

    public static GeometryPoint AsPoint(double x, double y, string label, GeometryLabelOffset? offset)
        => new(x, y, label, null, GeometryPointRole.Free, false, offset);
}
