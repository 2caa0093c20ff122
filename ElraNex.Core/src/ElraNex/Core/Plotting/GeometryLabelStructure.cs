namespace ElraNex.Core.Plotting;

/// <summary>
/// The stacking form a superscript entry resolves to. The pad always tracks
/// base height; it never asks a mode ‘which rendering do you want?’ Digit and
/// name exponents collapse to <see cref="Power"/>, direction letters to
/// <see cref="Subscript"/>, a ‘×’ or ‘/’ inside the entry flips it to
/// <see cref="Fraction"/>, and ‘‖’ (the escaped tilde) to <see cref="Root"/>.
/// </summary>
public enum GeometryLabelStructure
{
    /// <summary>
    /// First, so default(GeometryLabelStructure) is Power, the form plain exponents take.
    /// </summary>
    Power,
    Subscript,
    Fraction,
    Root,
}
