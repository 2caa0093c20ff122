namespace ElraNex.Core.Plotting;

/// <summary>
/// Visual style for a geometry stroke (segment or ray).
/// </summary>
public readonly record struct GeometryStrokeStyle(
    bool Dashed = false,
    bool Thick = false,
    GeometrySegmentColor Color = GeometrySegmentColor.Blue,
    bool Thin = false
)
{
    /// <summary>
    /// Unlisted colors, Blue included, use the default hex. In ShaftThicknessPx, Thick wins when
    /// Thick and Thin are both set.
    /// </summary>
    public string ColorHex => Color switch
    {
        GeometrySegmentColor.Black => "#1A1A1A",
        GeometrySegmentColor.Red => "#C0392B",
        GeometrySegmentColor.Green => "#1E7A46",
        _ => "#1F6AA5",
    };

    /// <summary>Shaft width in pixels, before any zoom scaling.</summary>
    public double ShaftThicknessPx => Thick ? 5.6 : (Thin ? 1.15 : 2.4);
}
