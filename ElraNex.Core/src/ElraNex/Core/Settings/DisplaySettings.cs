/*
 * Holds the defaults and inclusive limits for character font size, formula line spacing and two
 * panel widths, and maps any incoming value into range. Non-finite input falls back to the
 * default. Font size and spacing are rounded to whole numbers before clamping, while widths keep
 * their fractions.
 */
using System;

namespace ElraNex.Core.Settings;

/// <summary>
/// 解题台偏好值与有效范围的唯一契约。Avalonia 适配层负责应用到界面，
/// 但字号 / 行距 / 面板宽度的默认值与 Clamp 边界必须放在这里，避免 View
/// 与 ViewModel 各写一套导致偏好保存和设置交接读到不同范围。
/// </summary>
public static class DisplaySettings
{
    public const double DefaultCharacterFontSize = 12;
    public const double MinCharacterFontSize = 8;
    public const double MaxCharacterFontSize = 24;
    public const double DefaultFormulaLineSpacing = 4;
    public const double MinFormulaLineSpacing = 1;
    public const double MaxFormulaLineSpacing = 10;
    public const double DefaultSidePlotPanelWidth = 420;
    public const double MinSidePlotPanelWidth = 280;
    public const double MaxSidePlotPanelWidth = 900;
    public const double DefaultTemplatePanelWidth = 300;
    public const double MinTemplatePanelWidth = 200;
    public const double MaxTemplatePanelWidth = 560;

    public static double NormalizeCharacterFontSize(double size)
    {
        if (double.IsNaN(size) || double.IsInfinity(size)) return DefaultCharacterFontSize;
        // Rounding comes before clamping, so 30.2 becomes 30 and then 24. Midpoints round to even,
        // so 12.5 becomes 12.
        return Math.Clamp(Math.Round(size), MinCharacterFontSize, MaxCharacterFontSize);
    }

    public static double NormalizeFormulaLineSpacing(double spacing)
    {
        if (double.IsNaN(spacing) || double.IsInfinity(spacing)) return DefaultFormulaLineSpacing;
        // For example, 0.4 rounds to 0 and is then clamped up to 1.
        return Math.Clamp(Math.Round(spacing), MinFormulaLineSpacing, MaxFormulaLineSpacing);
    }

    public static double NormalizeSidePlotPanelWidth(double width)
    {
        if (double.IsNaN(width) || double.IsInfinity(width)) return DefaultSidePlotPanelWidth;
        // Widths are not rounded: 350.5 stays 350.5, and 1000 becomes 900.
        return Math.Clamp(width, MinSidePlotPanelWidth, MaxSidePlotPanelWidth);
    }

    public static double NormalizeTemplatePanelWidth(double width)
    {
        if (double.IsNaN(width) || double.IsInfinity(width)) return DefaultTemplatePanelWidth;
        return Math.Clamp(width, MinTemplatePanelWidth, MaxTemplatePanelWidth);
    }
}
