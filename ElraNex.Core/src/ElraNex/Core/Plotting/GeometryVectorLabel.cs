namespace ElraNex.Core.Plotting;

/// <summary>
/// Places the labels of segments and vectors beside their edge, clear of the points, edges and
/// labels around them. Everything here is in plot pixels, y growing downward.
/// </summary>
public static class GeometryVectorLabel
{
    /// <summary>Plot width at which label fonts have their nominal size.</summary>
    public const double ReferencePlotWidthPx = 560;

    /// <summary>Smallest share of the nominal size a label shrinks to on a narrow plot.</summary>
    public const double MinFontScale = 0.7;

    /// <summary>Radius each point marker reserves.</summary>
    public const double PointObstacleRadiusPx = 7;

    /// <summary>Radius each sample along an edge reserves, and the spacing of those samples.</summary>
    public const double EdgeObstacleRadiusPx = 4;

    /// <summary>Gap between an edge and the near side of its label.</summary>
    public const double EdgeGapPx = 4;

    /// <summary>A disc the label must stay out of.</summary>
    public readonly record struct Obstacle(double X, double Y, double Radius);

    /// <summary>The label as shown: trimmed, and empty for null.</summary>
    public static string DisplayText(string? label) => (label ?? string.Empty).Trim();

    /// <summary>
    /// The font size for a plot of the given width: nominal at the reference width and wider,
    /// shrinking in proportion below it, but never under <see cref="MinFontScale"/> of nominal.
    /// </summary>
    public static double ScaleFontSize(double basePx, double plotWidthPx)
    {
        if (!(plotWidthPx > 0) || double.IsInfinity(plotWidthPx))
        {
            return basePx;
        }

        return basePx * Math.Clamp(plotWidthPx / ReferencePlotWidthPx, MinFontScale, 1.0);
    }

    /// <summary>
    /// How far a w × h label centred at (cx, cy) and turned by angleDeg stays from the nearest
    /// obstacle: positive when clear of all, negative when one overlaps it. No obstacles give +∞.
    /// </summary>
    public static double Clearance(double cx, double cy, double angleDeg, double w, double h, IReadOnlyList<Obstacle> obstacles)
    {
        var radians = -angleDeg * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var halfW = w * 0.5;
        var halfH = h * 0.5;
        var best = double.PositiveInfinity;
        foreach (var o in obstacles)
        {
            // The obstacle centre is turned into the label's own frame, where the label is an
            // axis-aligned box around the origin.
            var dx = o.X - cx;
            var dy = o.Y - cy;
            var lx = Math.Abs(dx * cos - dy * sin);
            var ly = Math.Abs(dx * sin + dy * cos);
            var outX = Math.Max(lx - halfW, 0);
            var outY = Math.Max(ly - halfH, 0);
            var distance = outX > 0 || outY > 0
                ? Math.Sqrt(outX * outX + outY * outY)
                : -Math.Min(halfW - lx, halfH - ly);
            best = Math.Min(best, distance - o.Radius);
        }

        return best;
    }

    /// <summary>
    /// Obstacles for the point markers, for samples along every edge except skipStrokeIndex (the
    /// edge being labelled), and the labels already placed.
    /// </summary>
    public static List<Obstacle> BuildObstacles(
        IReadOnlyList<(double X, double Y)> pointsPx,
        IReadOnlyList<(double X1, double Y1, double X2, double Y2)> strokesPx,
        int skipStrokeIndex,
        IReadOnlyList<Obstacle>? placed)
    {
        var obstacles = new List<Obstacle>(pointsPx.Count + strokesPx.Count * 8 + (placed?.Count ?? 0));
        foreach (var (x, y) in pointsPx)
        {
            obstacles.Add(new Obstacle(x, y, PointObstacleRadiusPx));
        }

        for (var i = 0; i < strokesPx.Count; i++)
        {
            if (i == skipStrokeIndex)
            {
                continue;
            }

            var (x1, y1, x2, y2) = strokesPx[i];
            var length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            var steps = double.IsFinite(length) ? Math.Max(1, (int)Math.Ceiling(length / EdgeObstacleRadiusPx)) : 1;
            for (var s = 0; s <= steps; s++)
            {
                var t = s / (double)steps;
                obstacles.Add(new Obstacle(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t, EdgeObstacleRadiusPx));
            }
        }

        if (placed is not null)
        {
            obstacles.AddRange(placed);
        }

        return obstacles;
    }

    /// <summary>
    /// Finds the label centre for the edge (x1, y1)–(x2, y2): the text runs along the edge, kept
    /// upright, on one side of it. Spots nearer the middle and nearer the edge come first; the
    /// first one clear of every obstacle wins, else the least crowded one. Fails only for
    /// coordinates that are not finite.
    /// </summary>
    public static bool TryPlace(
        double x1,
        double y1,
        double x2,
        double y2,
        double w,
        double h,
        IReadOnlyList<Obstacle> obstacles,
        out double cx,
        out double cy,
        out double angleDeg)
    {
        cx = cy = angleDeg = 0;
        if (!double.IsFinite(x1) || !double.IsFinite(y1) || !double.IsFinite(x2) || !double.IsFinite(y2))
        {
            return false;
        }

        var dx = x2 - x1;
        var dy = y2 - y1;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length edge has no direction: its label lies flat above the point.
        var (ux, uy) = length > 1e-9 ? (dx / length, dy / length) : (1.0, 0.0);
        angleDeg = Math.Atan2(uy, ux) * 180 / Math.PI;
        if (angleDeg > 90)
        {
            angleDeg -= 180;
        }
        else if (angleDeg < -90)
        {
            angleDeg += 180;
        }

        // The unit normal pointing up the screen (smaller y) comes first; a vertical edge tries
        // its left side first.
        var (nx, ny) = ux > 0 || (ux == 0 && uy < 0) ? (uy, -ux) : (-uy, ux);
        var bestClearance = double.NegativeInfinity;
        foreach (var along in new[] { 0.5, 0.38, 0.62, 0.26, 0.74 })
        {
            foreach (var extra in new[] { 0.0, h * 0.75, h * 1.5 })
            {
                foreach (var side in new[] { 1.0, -1.0 })
                {
                    var offset = (h * 0.5 + EdgeGapPx + extra) * side;
                    var px = x1 + dx * along + nx * offset;
                    var py = y1 + dy * along + ny * offset;
                    var clearance = Clearance(px, py, angleDeg, w, h, obstacles);
                    if (clearance > 0)
                    {
                        cx = px;
                        cy = py;
                        return true;
                    }

                    if (clearance > bestClearance)
                    {
                        bestClearance = clearance;
                        cx = px;
                        cy = py;
                    }
                }
            }
        }

        return true;
    }
}
