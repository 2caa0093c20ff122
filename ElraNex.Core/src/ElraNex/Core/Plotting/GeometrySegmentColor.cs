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
    /// <summary>The colour a stored value that names no colour loads as: the default.</summary>
    Automatic = Blue,
    /// <summary>The drawing's main colour: the default.</summary>
    Primary = Blue,
}
