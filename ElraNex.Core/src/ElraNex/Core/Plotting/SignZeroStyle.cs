namespace ElraNex.Core.Plotting;

/// <summary>How a zero column is drawn on the axis. Saved charts store the number.</summary>
public enum SignZeroStyle
{
    /// <summary>First, so default(SignZeroStyle) is a filled point.</summary>
    Filled,
    Hollow,
}
