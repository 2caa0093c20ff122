/*
 * Defines the default, minimum and maximum for character font size, formula line spacing and side
 * plot panel width. It also provides normalizers that map any double into those ranges. NaN or
 * infinite input falls back to the default. Font size and spacing are rounded to whole numbers
 * before clamping, while width is only clamped.
 */
namespace ElraNex.Core.Settings;

public static class DisplaySettings
{
    public const double DefaultCharacterFontSize = 12d;

    public const double MinCharacterFontSize = 8d;

    public const double MaxCharacterFontSize = 24d;

    public const double DefaultFormulaLineSpacing = 4d;

    public const double MinFormulaLineSpacing = 1d;

    public const double MaxFormulaLineSpacing = 10d;

    public const double DefaultSidePlotPanelWidth = 420d;

    public const double MinSidePlotPanelWidth = 280d;

    public const double MaxSidePlotPanelWidth = 900d;

    public static double NormalizeCharacterFontSize(double size)
    {
        if (double.IsNaN(size) || double.IsInfinity(size))
        {
            return DefaultCharacterFontSize;
        }

        // Math.Round rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14; an input of 30
        // rounds to 30 and clamps to 24, and 3.2 clamps to 8.
        return Math.Clamp(Math.Round(size), MinCharacterFontSize, MaxCharacterFontSize);
    }

    public static double NormalizeFormulaLineSpacing(double spacing)
    {
        if (double.IsNaN(spacing) || double.IsInfinity(spacing))
        {
            return DefaultFormulaLineSpacing;
        }

        return Math.Clamp(Math.Round(spacing), MinFormulaLineSpacing, MaxFormulaLineSpacing);
    }

    public static double NormalizeSidePlotPanelWidth(double width)
    {
        if (double.IsNaN(width) || double.IsInfinity(width))
        {
            return DefaultSidePlotPanelWidth;
        }

        // Width keeps its fraction: 300.7 stays 300.7, while 100 becomes 280 and 1200 becomes 900.
        return Math.Clamp(width, MinSidePlotPanelWidth, MaxSidePlotPanelWidth);
    }
}
