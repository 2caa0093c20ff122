namespace ElraNex.Core.Plotting;

/// <summary>
/// The family of a fitted curve. The values are stored as ints in saved drawings, so new kinds go
/// at the end; a stored value that names no kind drops the curve on load.
/// </summary>
public enum GeometryCurveKind
{
    Line,
    Parabola,
    Circle,
    Ellipse,
    Sinusoid,
    Tangent,
    Exponential,
    Logarithm,
    Hyperbola,
    Cubic,
    Quadratic,
    Rational,
    Sine,
    Cosine,
    Tan,
    Cot,
    Sec,
    HorizontalLine,
    VerticalLine,
    PerpendicularIntersection,
}
