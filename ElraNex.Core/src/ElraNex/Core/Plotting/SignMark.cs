namespace ElraNex.Core.Plotting;

/// <summary>
/// The sign written in one interval of a sign-chart row. Saved charts store the number, so the
/// order stays as it is.
/// </summary>
public enum SignMark
{
    /// <summary>First, so default(SignMark) and any unknown saved number read as no sign.</summary>
    Empty,
    Plus,
    Minus,
}
