/*
 * Works out which scene elements a rectangle drawn in math coordinates selects, and merges that
 * hit with an existing selection. CollectFullyContained tests each element kind by its own
 * geometry. UnionLabelAnchors then adds labelled points, segments, vectors and angles whose label
 * anchor lands inside. MergeWithVisible folds in what is already selected, given either as an
 * index list or as a single index. Every result is a set of indices into the scene's collections;
 * MathRect holds the bounds and Result carries one index list per element kind.
 */
namespace ElraNex.Core.Plotting;

public static class GeometryAreaSelect
{
    public static Result CollectFullyContained(GeometryScene scene, MathRect rect)
    {
        // A rectangle with width or height at or below 1e-12, such as a click without a drag,
        // selects nothing.
        if (rect.IsEmpty())
            return Result.Empty;

        var points = new List<int>();
        for (var i = 0; i < scene.Points.Count; i++)
        {
            var p = scene.Points[i];
            if (rect.ContainsPoint(p.X, p.Y))
                points.Add(i);
        }

        var segments = new List<int>();
        for (var i = 0; i < scene.Segments.Count; i++)
        {
            var s = scene.Segments[i];
            // Both endpoints must be inside; because the rectangle is convex, the whole segment
            // then lies inside it.
            if (rect.ContainsPoint(s.X1, s.Y1) && rect.ContainsPoint(s.X2, s.Y2))
                segments.Add(i);
        }

        var vectors = new List<int>();
        for (var i = 0; i < scene.Vectors.Count; i++)
        {
            var v = scene.Vectors[i];
            if (rect.ContainsPoint(v.X1, v.Y1) && rect.ContainsPoint(v.X2, v.Y2))
                vectors.Add(i);
        }

        var curves = new List<int>();
        for (var i = 0; i < scene.Curves.Count; i++)
        {
            if (CurveFullyContained(scene.Curves[i], rect))
                curves.Add(i);
        }

        var strokes = new List<int>();
        for (var i = 0; i < scene.Strokes.Count; i++)
        {
            if (StrokeFullyContained(scene.Strokes[i], rect))
                strokes.Add(i);
        }

        var angles = new List<int>();
        for (var i = 0; i < scene.Angles.Count; i++)
        {
            var a = scene.Angles[i];
            // Angles are picked by their vertex alone; the arc and the arms are not tested.
            if (rect.ContainsPoint(a.VertexX, a.VertexY))
                angles.Add(i);
        }

        return new Result(points, segments, vectors, curves, strokes, angles);
    }

    public static bool CurveFullyContained(GeometryFittedCurve curve, MathRect rect)
    {
        // The curve is judged by the bounding box of 48 samples, so a bulge that falls between two
        // samples can poke outside without being noticed.
        var pts = curve.Sample(48);
        if (pts.Count == 0)
            return false;

        // Bounds start from the first sample without a finiteness check; a non-finite first sample
        // can leave a non-finite bound, which the check after the loop rejects.
        var minX = pts[0].Item1;
        var maxX = pts[0].Item1;
        var minY = pts[0].Item2;
        var maxY = pts[0].Item2;
        for (var i = 1; i < pts.Count; i++)
        {
            var (x, y) = pts[i];
            // Non-finite samples, for example near an asymptote, are skipped rather than spoiling
            // the bounds.
            if (!double.IsFinite(x) || !double.IsFinite(y))
                continue;
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
        }

        if (!double.IsFinite(minX) || !double.IsFinite(maxX) ||
            !double.IsFinite(minY) || !double.IsFinite(maxY))
        {
            return false;
        }

        return rect.ContainsBounds(minX, maxX, minY, maxY);
    }

    public static bool StrokeFullyContained(GeometryStroke stroke, MathRect rect)
    {
        // An empty stroke is never selected, even though the loop below would otherwise return
        // true for it.
        if (stroke.Points.Count == 0)
            return false;

        // Every recorded point must be inside; the straight pieces between points are covered
        // because the rectangle is convex.
        foreach (var (x, y) in stroke.Points)
        {
            if (!rect.ContainsPoint(x, y))
                return false;
        }

        return true;
    }

    /// <summary>Adds labelled elements whose label anchors fall inside the rectangle.</summary>
    public static Result UnionLabelAnchors(GeometryScene scene, MathRect rect, Result geometric)
    {
        // Seeding the set with the geometric hits skips elements that are already selected and
        // keeps indices from repeating.
        var pointSet = geometric.Points.ToHashSet();
        for (var i = 0; i < scene.Points.Count; i++)
        {
            if (pointSet.Contains(i))
                continue;
            var p = scene.Points[i];
            // Only elements with a visible label text can be picked up through their label.
            if (string.IsNullOrWhiteSpace(p.Label))
                continue;
            var (lx, ly) = ApplyLabelOffset(p.X, p.Y, p.LabelOffset);
            if (rect.ContainsPoint(lx, ly))
                pointSet.Add(i);
        }

        var segSet = geometric.Segments.ToHashSet();
        for (var i = 0; i < scene.Segments.Count; i++)
        {
            if (segSet.Contains(i))
                continue;
            var s = scene.Segments[i];
            if (string.IsNullOrWhiteSpace(s.Label))
                continue;
            // A segment's label anchor is its midpoint; for (0,0)-(4,2) that is (2,1), and the
            // label offset is then added to it.
            var anchorX = (s.X1 + s.X2) * 0.5;
            var anchorY = (s.Y1 + s.Y2) * 0.5;
            var (lx, ly) = ApplyLabelOffset(anchorX, anchorY, s.LabelOffset);
            if (rect.ContainsPoint(lx, ly))
                segSet.Add(i);
        }

        var vecSet = geometric.Vectors.ToHashSet();
        for (var i = 0; i < scene.Vectors.Count; i++)
        {
            if (vecSet.Contains(i))
                continue;
            var v = scene.Vectors[i];
            if (string.IsNullOrWhiteSpace(v.Label))
                continue;
            var anchorX = (v.X1 + v.X2) * 0.5;
            var anchorY = (v.Y1 + v.Y2) * 0.5;
            var (lx, ly) = ApplyLabelOffset(anchorX, anchorY, v.LabelOffset);
            if (rect.ContainsPoint(lx, ly))
                vecSet.Add(i);
        }

        var angleSet = geometric.AngleIndices.ToHashSet();
        for (var i = 0; i < scene.Angles.Count; i++)
        {
            if (angleSet.Contains(i))
                continue;
            var a = scene.Angles[i];
            if (string.IsNullOrWhiteSpace(a.Label))
                continue;
            // The angle's label position comes from GeometryAngles, using the default arc radius
            // and the measure-label font size.
            var (lx, ly) = GeometryAngles.MeasureLabelAnchor(a, GeometryAngles.DefaultArcRadiusMath, 1d, a.LabelOffset, GeometryAngles.MeasureLabelFontSizePx);
            if (rect.ContainsPoint(lx, ly))
                angleSet.Add(i);
        }

        // Curves and strokes have no label test here, so their geometric lists pass through
        // unchanged; the other lists are sorted ascending.
        return new Result(
            pointSet.OrderBy(i => i).ToList(),
            segSet.OrderBy(i => i).ToList(),
            vecSet.OrderBy(i => i).ToList(),
            geometric.Curves,
            geometric.Strokes,
            angleSet.OrderBy(i => i).ToList());
    }

    public static IReadOnlyList<int> VisibleIndices(IReadOnlyList<int>? multi, int? scalar)
    {
        // A non-empty list takes priority over the single index; the single index counts only when
        // it is zero or more, so null or -1 yields an empty list.
        if (multi is { Count: > 0 })
            return multi;
        if (scalar is >= 0)
            return [scalar.Value];
        return [];
    }

    public static Result MergeWithVisible(
        Result hit,
        IReadOnlyList<int>? selectedPoints, int? selectedPoint,
        IReadOnlyList<int>? selectedSegments, int? selectedSegment,
        IReadOnlyList<int>? selectedVectors, int? selectedVector,
        IReadOnlyList<int>? selectedCurves, int? selectedCurve,
        IReadOnlyList<int>? selectedStrokes, int? selectedStroke,
        IReadOnlyList<int>? selectedAngles = null, int? selectedAngle = null) =>
        new(
            UnionIndices(VisibleIndices(selectedPoints, selectedPoint), hit.Points),
            UnionIndices(VisibleIndices(selectedSegments, selectedSegment), hit.Segments),
            UnionIndices(VisibleIndices(selectedVectors, selectedVector), hit.Vectors),
            UnionIndices(VisibleIndices(selectedCurves, selectedCurve), hit.Curves),
            UnionIndices(VisibleIndices(selectedStrokes, selectedStroke), hit.Strokes),
            UnionIndices(VisibleIndices(selectedAngles, selectedAngle), hit.AngleIndices));

    private static (double X, double Y) ApplyLabelOffset(double x, double y, GeometryLabelOffset? offset)
    {
        if (offset is { } o)
            return (x + o.X, y + o.Y);
        return (x, y);
    }

    /// <summary>
    /// Joins both lists, drops repeats and sorts them, so [3,1] and [1,2] become [1,2,3].
    /// </summary>
    internal static IReadOnlyList<int> UnionIndices(IReadOnlyList<int> a, IReadOnlyList<int> b) =>
        a.Concat(b).Distinct().OrderBy(i => i).ToList();

    public readonly record struct MathRect(double XMin, double XMax, double YMin, double YMax)
    {
        /// <summary>
        /// Accepts the corners in any order; (5,1) and (2,4) give XMin 2, XMax 5, YMin 1, YMax 4.
        /// </summary>
        public static MathRect FromCorners(double x0, double y0, double x1, double y1) =>
            new(Math.Min(x0, x1), Math.Max(x0, x1), Math.Min(y0, y1), Math.Max(y0, y1));

        /// <summary>
        /// The edges count as inside.
        /// </summary>
        public bool ContainsPoint(double x, double y) =>
            x >= XMin && x <= XMax && y >= YMin && y <= YMax;

        /// <summary>
        /// Here bottom and top mean the smallest and the largest y of the tested box.
        /// </summary>
        public bool ContainsBounds(double left, double right, double bottom, double top) =>
            left >= XMin && right <= XMax && bottom >= YMin && top <= YMax;

        public double Width => XMax - XMin;
        public double Height => YMax - YMin;

        public bool IsEmpty(double epsilon = 1e-12) =>
            Width <= epsilon || Height <= epsilon;
    }

    public readonly record struct Result(
        IReadOnlyList<int> Points,
        IReadOnlyList<int> Segments,
        IReadOnlyList<int> Vectors,
        IReadOnlyList<int> Curves,
        IReadOnlyList<int> Strokes,
        IReadOnlyList<int>? Angles = null)
    {
        /// <summary>
        /// Angles may be left out by callers; AngleIndices turns a missing list into an empty one
        /// so that counts and unions never see null.
        /// </summary>
        public IReadOnlyList<int> AngleIndices => Angles ?? [];

        public int TotalCount =>
            Points.Count + Segments.Count + Vectors.Count + Curves.Count + Strokes.Count +
            AngleIndices.Count;

        /// <summary>
        /// A single shared instance whose lists are all empty.
        /// </summary>
        public static Result Empty { get; } = new([], [], [], [], [], []);
    }
}
