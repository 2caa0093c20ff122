namespace ElraNex.Core.Plotting;

/// <summary>
/// Everything on the drawing pad: the viewport and the drawn elements, plus the point and stroke
/// still being drawn. A list left out is empty; a left-out viewport is -10..10 on both axes.
/// </summary>
public sealed class GeometryScene(
    GraphViewport? Viewport = null,
    IReadOnlyList<GeometryPoint>? Points = null,
    IReadOnlyList<GeometrySegment>? Segments = null,
    IReadOnlyList<GeometryStroke>? Strokes = null,
    IReadOnlyList<GeometryFittedCurve>? Curves = null,
    GeometryPoint? PendingPoint = null,
    GeometryStroke? PendingStroke = null,
    IReadOnlyList<GeometryVector>? Vectors = null,
    IReadOnlyList<GeometryPolygon>? Polygons = null,
    IReadOnlyList<GeometryAngle>? Angles = null)
{
    public static GeometryScene Empty { get; } = new();

    public GraphViewport Viewport { get; } = Viewport ?? new GraphViewport(-10, 10, -10, 10);
    public IReadOnlyList<GeometryPoint> Points { get; } = Points ?? [];
    public IReadOnlyList<GeometrySegment> Segments { get; } = Segments ?? [];
    public IReadOnlyList<GeometryStroke> Strokes { get; } = Strokes ?? [];
    public IReadOnlyList<GeometryFittedCurve> Curves { get; } = Curves ?? [];
    public GeometryPoint? PendingPoint { get; } = PendingPoint;
    public GeometryStroke? PendingStroke { get; } = PendingStroke;
    public IReadOnlyList<GeometryVector> Vectors { get; } = Vectors ?? [];
    public IReadOnlyList<GeometryPolygon> Polygons { get; } = Polygons ?? [];
    public IReadOnlyList<GeometryAngle> Angles { get; } = Angles ?? [];

    /// <summary>True when nothing is drawn, pending or placed.</summary>
    public bool IsEmpty => Points.Count == 0 && Segments.Count == 0 && Strokes.Count == 0 && Curves.Count == 0
        && Vectors.Count == 0 && Polygons.Count == 0 && Angles.Count == 0 && PendingPoint is null && PendingStroke is null;
}
