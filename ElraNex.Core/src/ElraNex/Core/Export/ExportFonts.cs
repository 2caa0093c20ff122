using SkiaSharp;

namespace ElraNex.Core.Export;

/// <summary>
/// Exact-font table for the exporters.
///
/// The application hands font bytes in here. Only generic families are
/// accepted. Registered bytes are whatever the host supplied; local font
/// files are never read through this path.
/// </summary>
public static class ExportFonts
{
    public const string Serif = "serif";
    public const string SansSerif = "sans-serif";

    private static readonly object Gate = new();

    private static readonly Dictionary<(string Family, bool Bold, bool Italic), SKData> Registered = new();

    /// <summary>
    /// Optional hook an application can set so that fonts are registered
    /// lazily, on first use.
    /// </summary>
    public static Func<Task>? EnsureLoadedAsync { get; set; }

    /// <summary>
    /// True while at least one font face is registered.
    /// </summary>
    public static bool HasRegisteredFonts
    {
        get { lock (Gate) return Registered.Count > 0; }
    }

    /// <summary>Register one exact face for a generic family.</summary>
    public static void Register(string generic, bool bold, bool italic, byte[] fontData)
    {
        ArgumentNullException.ThrowIfNull(fontData);
        // An empty array is ignored and leaves any existing face in place.
        if (fontData.Length == 0)
        {
            return;
        }

        string family = GenericNameOrSerif(generic);
        lock (Gate)
        {
            // The bytes are copied, so later changes to the caller's array have no effect.
            // Registering the same key again replaces the earlier face.
            Registered[(family, bold, italic)] = SKData.CreateCopy(fontData);
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Registered.Clear();
        }
    }

    /// <summary>
    /// Normalize an authored family/font-stack request to one of the generic
    /// tokens this registry can satisfy. Unknown/empty families stay serif.
    /// </summary>
    public static string GenericFamilyOf(string family)
    {
        string f = (family ?? string.Empty).Trim();
        if (f.Length == 0)
        {
            return Serif;
        }

        // Mono is checked before sans so that "DejaVu Sans Mono" maps to monospace rather than
        // sans-serif.
        if (f.Contains("mono", StringComparison.OrdinalIgnoreCase) ||
            f.Contains("courier", StringComparison.OrdinalIgnoreCase))
        {
            return "monospace";
        }

        // The names are exact, whole-string matches, so "Arial Black" or "Helvetica, Arial" fall
        // through to serif.
        if (f.Contains("sans", StringComparison.OrdinalIgnoreCase) ||
            f.Equals("Arial", StringComparison.OrdinalIgnoreCase) ||
            f.Equals("Inter", StringComparison.OrdinalIgnoreCase) ||
            f.Equals("Helvetica", StringComparison.OrdinalIgnoreCase))
        {
            return SansSerif;
        }

        return Serif;
    }

    /// <summary>
    /// Create an exact face for the generic family, falling back to the other
    /// registered generic family. Returns null for monospace and whenever
    /// nothing is registered, leaving callers free to use their ordinary
    /// layout path.
    /// </summary>
    public static SKTypeface? TryCreate(string family, SKFontStyle? style = null)
    {
        string generic = GenericFamilyOf(family);
        if (generic == "monospace")
        {
            return null;
        }

        // A weight of 600 or more counts as bold, so 500 (medium) looks up the regular face.
        bool bold = style != null && style.Weight >= 600;
        // Oblique also counts as italic.
        bool italic = style != null && style.Slant != SKFontStyleSlant.Upright;

        SKData? data;
        lock (Gate)
        {
            if (Registered.Count == 0)
            {
                return null;
            }

            // The probe order is exact, then without italic, then without bold, then regular,
            // before trying the other family. For example, bold italic serif with only regular
            // sans registered returns regular sans.
            data = FindRegistered(generic, bold, italic)
                   ?? FindRegistered(generic == Serif ? SansSerif : Serif, bold, italic);
        }

        // A new typeface is created on each call, outside the lock.
        return data == null ? null : SKTypeface.FromData(data);
    }

    private static SKData? FindRegistered(string generic, bool bold, bool italic)
    {
        (string Family, bool Bold, bool Italic)[] probes =
        {
            (generic, bold, italic),
            (generic, bold, false),
            (generic, false, italic),
            (generic, false, false),
        };

        foreach (var probe in probes)
        {
            if (Registered.TryGetValue(probe, out SKData? data))
            {
                return data;
            }
        }

        return null;
    }

    private static string GenericNameOrSerif(string? family)
    {
        string generic = GenericFamilyOf(family ?? string.Empty);
        // Monospace is stored as serif, since the table only holds serif and sans-serif keys.
        return generic is SansSerif ? SansSerif : Serif;
    }
}
