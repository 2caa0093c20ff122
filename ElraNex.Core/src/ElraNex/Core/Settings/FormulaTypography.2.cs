/*
 * Collects fixed numeric factors for laying out formulas: scales, rises, drops, insets, gaps and
 * paddings, plus the red, green and blue bytes of the ink used for cancelled terms. It also
 * decides whether a piece of text counts as a large operator glyph.
 */
namespace ElraNex.Core.Settings;

public static class FormulaTypography
{
    public const double LargeOperatorScale = 2.1;

    public const double ScriptScale = 0.78;

    public const double SuperscriptScale = 0.62;

    public const double SubscriptScale = 0.72;

    public const double RootIndexScale = 0.72;

    public const double SuperscriptRise = 0.35;

    public const double SubscriptDrop = 0.28;

    public const double ScriptPullIn = 0.18;

    public const double RootIndexInset = 0.12;

    public const double RootIndexRaise = 0.05;

    public const double FractionBarGap = 0.32;

    public const double FractionBarOverhang = 0.14;

    public const double FractionSidePad = 0.18;

    public const double FenceScale = 1.35;

    public const double FenceContentPad = 0.06;

    public const double AbsFenceContentPad = 0.02;

    public const double PlaceholderScale = 0.85;

    public const byte CancelInkR = 122;

    public const byte CancelInkG = 132;

    public const byte CancelInkB = 148;

    /// <summary>
    /// Compares the whole string exactly, so text with extra spaces or more than one of these
    /// symbols returns false; both the n-ary sum and product signs and the Greek capital Sigma and
    /// Pi match.
    /// </summary>
    public static bool IsLargeOperatorGlyph(string text) =>
        text switch
        {
            "∑" or "∏" or "∫" or "∬" or "∭" or "√" or "Σ" or "Π" => true,
            _ => false,
        };
}
