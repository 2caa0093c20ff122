namespace ElraNex.Core.Plotting;

/// <summary>
/// Names the kind of geometry a DrawStyle entity addresses. Style expressions
/// reference each target by letter, so the application layer assigns the
/// letters in a fixed order: segments, then vectors, then curves, then stroke
/// chains. The progression mirrors the extraction pipeline: cheap targets come
/// first, then heavier classifier-backed curve and stroke work.
/// </summary>
public enum DrawStyleTargetKind
{
    /// <summary>
    /// Zero, so an unset target reads as None.
    /// </summary>
    None = 0,
    /// <summary>
    /// Values follow the letter-assignment order: segments, vectors, curves, strokes.
    /// </summary>
    Segment = 1,
    Vector = 2,
    Curve = 3,
    Stroke = 4,
}
