using ElraNex.Core.Export;

namespace ElraNex.Core.Model;

/// <summary>Font sizes and families of text lines, on screen and in exports.</summary>
public static class TextTypography
{
    public const string DefaultFontFamily = "Inter";

    /// <summary>Style words a face name may end with ("Noto Sans Bold Italic").</summary>
    private static readonly string[] StyleSuffixes =
    [
        "Regular", "Normal", "Book", "Roman", "Medium", "Bold", "SemiBold", "Semibold", "DemiBold", "ExtraBold",
        "Black", "Heavy", "Light", "ExtraLight", "Thin", "Italic", "Oblique", "Condensed",
    ];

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

    /// <summary>
    /// An Avalonia font family list for a text font: the bundled Inter for the default family,
    /// otherwise the family followed by faces of its generic kind.
    /// </summary>
    public static string ToAvaloniaFontFamily(string? family)
    {
        var name = ToDisplayName(family);
        if (string.Equals(name, DefaultFontFamily, StringComparison.OrdinalIgnoreCase))
            return "fonts:Inter#Inter, $Default";
        return string.Join(", ", SkiaFamilyFallbacks(name));
    }

    /// <summary>The family name without a trailing style ("Noto Serif Bold" → "Noto Serif"); blank gives the default.</summary>
    public static string ToDisplayName(string? family)
    {
        var name = (family ?? string.Empty).Trim();
        var comma = name.IndexOf(',');
        if (comma >= 0)
            name = name[..comma].Trim();
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 1 && StyleSuffixes.Contains(words[^1], StringComparer.OrdinalIgnoreCase))
            words.RemoveAt(words.Count - 1);
        return words.Count == 0 ? DefaultFontFamily : string.Join(' ', words);
    }
}
