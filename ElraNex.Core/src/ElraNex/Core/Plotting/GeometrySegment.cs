namespace ElraNex.Core.Plotting;

/// <summary>
/// A segment between two points in plot units, or the whole line through them when Infinite.
/// </summary>
public record struct GeometrySegment(
    double X1,
    double Y1,
    double X2,
    double Y2,
    string Label = "",
    bool Dashed = false,
    bool Thick = false,
    GeometrySegmentColor Color = GeometrySegmentColor.Blue,
    bool Thin = false,
    bool Infinite = false,
    bool Locked = false,
    GeometryLabelOffset? LabelOffset = null,
    Guid? GroupId = null)
{
    public readonly GeometryStrokeStyle StrokeStyle => new(Dashed, Thick, Color, Thin);

    public readonly string ColorHex => StrokeStyle.ColorHex;

    public readonly double ShaftThicknessPx => StrokeStyle.ShaftThicknessPx;

    public readonly bool HasCustomLabelOffset => LabelOffset is not null;
}
