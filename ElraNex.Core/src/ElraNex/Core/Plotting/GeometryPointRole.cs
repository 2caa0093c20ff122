namespace ElraNex.Core.Plotting;

/// <summary>
/// What a drawn point stands for. The values are stored as ints in saved drawings, so new roles go
/// at the end; an unknown stored value loads as <see cref="Normal"/>.
/// </summary>
public enum GeometryPointRole
{
    /// <summary>First, so default(GeometryPointRole) is a plain point.</summary>
    Normal,
    Free,
    Intersection,
    OnCurve,
    Label,
    Generic,
    Origin,
    Weighted,
    Centroid,
    LineHandle,
    Vertex,
    Focus,
    Directrix,
    Center,
    CurveControl,
    ControlM1,
    ControlM2,
    ControlM3,
    CurveCenter,
    CurveRadius,
    CurveU,
    CurvePlacement,
}
