namespace ElraNex.Core.Plotting;

/// <summary>
/// The mark a row shows where it crosses a zero column: none, a filled dot (the row is zero
/// there, a root) or a hollow dot (the row is not defined there, an open point). Saved charts
/// store the number, so the order stays as it is.
/// </summary>
public enum SignColumnMark
{
    Empty,
    Filled,
    Hollow,

    /// <summary>The name the editor's messages use for <see cref="Filled"/>.</summary>
    Root = Filled,

    /// <summary>The name the editor's messages use for <see cref="Hollow"/>.</summary>
    Open = Hollow,
}
