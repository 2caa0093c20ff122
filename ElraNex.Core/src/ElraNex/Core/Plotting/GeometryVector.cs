namespace ElraNex.Core.Plotting;

/// <summary>A vector drawn as an arrow from (X1, Y1) to (X2, Y2) in plot units.</summary>
public record struct GeometryVector(
    double X1,
    double Y1,
    double X2,
    double Y2,
    string Label = "",
    GeometryStrokeStyle StrokeStyle = default,
    bool Locked = false,
    GeometryLabelOffset? LabelOffset = null,
    Guid? GroupId = null)
{
    public readonly bool HasCustomLabelOffset => LabelOffset is not null;
}
