namespace ElraNex.Core.Model;

/// <summary>Font sizes and families of text lines, on screen and in exports.</summary>
public static class TextTypography
{
    public const string DefaultFontFamily = "Inter";

    private static readonly string[] SerifFallbacks = ["Georgia", "Times New Roman", "DejaVu Serif", "Liberation Serif", "Noto Serif", "serif"];
    private static readonly string[] SansFallbacks = ["Inter", "Arial", "Helvetica", "DejaVu Sans", "Liberation Sans", "Noto Sans", "sans-serif"];
    private static readonly string[] MonoFallbacks = ["Consolas", "Menlo", "DejaVu Sans Mono", "Liberation Mono", "monospace"];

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
    /// Families to try in turn for a text font in SkiaSharp: the family itself, then common faces
    /// of its generic kind (serif, sans-serif or monospace), ending with the generic name.
    /// </summary>
    public static IEnumerable<string> SkiaFamilyFallbacks(string? family)
    {
        var name = ToDisplayName(family);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (seen.Add(name))
            yield return name;
        foreach (var candidate in FallbacksOf(name))
        {
            if (seen.Add(candidate))
                yield return candidate;
        }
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

    private static string[] FallbacksOf(string family)
    {
        if (family.Contains("mono", StringComparison.OrdinalIgnoreCase)
            || family.Contains("courier", StringComparison.OrdinalIgnoreCase)
            || family.Contains("consolas", StringComparison.OrdinalIgnoreCase))
            return MonoFallbacks;
        if (family.Contains("sans", StringComparison.OrdinalIgnoreCase)
            || SansFallbacks.Contains(family, StringComparer.OrdinalIgnoreCase)
            || family.Equals("Segoe UI", StringComparison.OrdinalIgnoreCase))
            return SansFallbacks;
        return SerifFallbacks;
    }
}
