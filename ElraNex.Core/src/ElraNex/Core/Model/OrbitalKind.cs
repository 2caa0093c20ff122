namespace ElraNex.Core.Model;

/// <summary>
/// Distinguishes an orbital slot that currently holds one source widget, two
/// widgets stacked by a Combine gesture, or no widget at all. A pair is
/// transient: the combine row collapses back to a single widget once the
/// user answers with ‘syn’ or ‘anti’.
/// </summary>
public enum OrbitalKind
{
    /// <summary>
    /// First, so default(OrbitalKind) is Single, not Empty; set Empty explicitly.
    /// </summary>
    Single,
    Pair,
    Empty,
    Up,
}
