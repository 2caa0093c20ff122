namespace ElraNex.Core.Plotting;

/// <summary>
/// The colour a segment selects on the Geometry Pad. Blue is the sketch
/// default.
/// </summary>
public enum GeometrySegmentColor
{
    /// <summary>
    /// Kept first so default(GeometrySegmentColor) is Blue, the sketch default.
    /// </summary>
    Blue,
    Black,
    Red,
    Green,
}
