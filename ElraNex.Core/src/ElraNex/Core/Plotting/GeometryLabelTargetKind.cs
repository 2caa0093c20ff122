namespace ElraNex.Core.Plotting;

/// <summary>
/// Names the kind of widget a Geometry Pad label points at. Mirrors
/// <see cref="DrawStyleTargetKind"/> but is a separate axis.
/// </summary>
public enum GeometryLabelTargetKind
{
    /// <summary>
    /// Values differ from DrawStyleTargetKind's, so a cast between them mislabels.
    /// </summary>
    None = 0,
    Point = 1,
    Segment = 2,
    Vector = 3,
    Angle = 4,
    Curve = 5,
    Stroke = 6,
    /// <summary>The drawing pad names each label after the element it belongs to.</summary>
    PointLabel = Point,
    SegmentLabel = Segment,
    VectorLabel = Vector,
    CurveLabel = Curve,
    StrokeLabel = Stroke,
}
