namespace ElraNex.Core.Plotting;

/// <summary>Frames a drawing for the sheet: a viewport around what is drawn, not the pad's pan and zoom.</summary>
public static class GeometrySceneViewportFit
{
    /// <summary>Margin around the content, as a share of its larger span.</summary>
    public const double MarginShare = 0.1;

    /// <summary>Smallest margin, in math units.</summary>
    public const double MinMargin = 1;

    /// <summary>
    /// The box around every point, edge end, stroke, polygon, angle and curve, with a margin, as a
    /// viewport. Curve samples count only where they lie within the scene's own y range, so a branch
    /// running off to an asymptote does not stretch the frame. A scene with nothing to frame keeps
    /// its viewport, normalised.
    /// </summary>
    public static GraphViewport FitViewportToContent(GeometryScene scene)
    {
        var current = GraphViewportNavigation.Normalize(scene.Viewport);
        var (xMin, xMax, yMin, yMax) = (double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity);

        void Add(double x, double y)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                return;
            }

            xMin = Math.Min(xMin, x);
            xMax = Math.Max(xMax, x);
            yMin = Math.Min(yMin, y);
            yMax = Math.Max(yMax, y);
        }

        foreach (var p in scene.Points)
        {
            Add(p.X, p.Y);
        }

        foreach (var s in scene.Segments)
        {
            Add(s.X1, s.Y1);
            Add(s.X2, s.Y2);
        }

        foreach (var v in scene.Vectors)
        {
            Add(v.X1, v.Y1);
            Add(v.X2, v.Y2);
        }

        foreach (var (x, y) in scene.Strokes.SelectMany(s => s.Points).Concat(scene.Polygons.SelectMany(p => p.Vertices)))
        {
            Add(x, y);
        }

        foreach (var a in scene.Angles)
        {
            Add(a.VertexX, a.VertexY);
            Add(a.Arm1X, a.Arm1Y);
            Add(a.Arm2X, a.Arm2Y);
        }

        foreach (var (x, y) in scene.Curves.SelectMany(c => c.Sample()))
        {
            if (y >= current.YMin && y <= current.YMax)
            {
                Add(x, y);
            }
        }

        if (xMin > xMax)
        {
            return current;
        }

        var margin = Math.Max(MinMargin, Math.Max(xMax - xMin, yMax - yMin) * MarginShare);
        return GraphViewportNavigation.Normalize(new GraphViewport(xMin - margin, xMax + margin, yMin - margin, yMax + margin));
    }
}
