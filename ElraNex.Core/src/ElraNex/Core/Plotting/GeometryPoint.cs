namespace ElraNex.Core.Plotting;

/// <summary>
/// A drawn point in plot units. A point with a control role is a handle that reshapes the curve
/// named by its AttachedCurveId.
/// </summary>
public record struct GeometryPoint(
    double X,
    double Y,
    string Label = "",
    Guid? AttachedCurveId = null,
    GeometryPointRole Role = GeometryPointRole.Normal,
    bool Locked = false,
    GeometryLabelOffset? LabelOffset = null,
    string? IntersectionKey = null,
    Guid? GroupId = null)
{
    public readonly bool IsCurveControl => Role is GeometryPointRole.CurveControl
        or GeometryPointRole.ControlM1 or GeometryPointRole.ControlM2 or GeometryPointRole.ControlM3
        or GeometryPointRole.CurveCenter or GeometryPointRole.CurveRadius or GeometryPointRole.CurveU
        or GeometryPointRole.CurvePlacement;

    public readonly bool HasCustomLabelOffset => LabelOffset is not null;
}
