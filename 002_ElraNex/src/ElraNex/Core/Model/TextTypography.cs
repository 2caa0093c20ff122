using ElraNex.Core.Export;

namespace ElraNex.Core.Model;

/// <summary>Font sizes and families of text lines, on screen and in exports.</summary>
public static class TextTypography
{
    public const string DefaultFontFamily = "Inter";

    public static double DefaultFontSizePx { get; set; } = 16;

    /// <summary>96 px make 72 pt.</summary>
    public static float ToPdfPoints(float px) => px * 72f / 96f;

    /// <summary>
    /// The family names to try in turn when SkiaSharp draws text in <paramref name="family"/>: each
    /// name of a comma list, then common faces of its generic kind (sans-serif, serif or
    /// monospace), then the generic name itself.
    /// </summary>
    public static IEnumerable<string> SkiaFamilyFallbacks(string? family)
    {
        var names = (family ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var generic = ExportFonts.GenericFamilyOf(names.FirstOrDefault() ?? DefaultFontFamily);
        string[] kin = generic switch
        {
            ExportFonts.SansSerif => ["DejaVu Sans", "Liberation Sans", "Arial", "Helvetica"],
            "monospace" => ["DejaVu Sans Mono", "Liberation Mono", "Courier New"],
            _ => ["DejaVu Serif", "Liberation Serif", "Times New Roman", "Georgia"],
        };
        return names.Concat(kin).Append(generic).Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
