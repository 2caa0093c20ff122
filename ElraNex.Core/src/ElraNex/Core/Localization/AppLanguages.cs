using System.Globalization;

namespace ElraNex.Core.Localization;

/// <summary>
/// The UI language preference: <see cref="System"/> follows the operating system, anything else
/// is one of the <see cref="Supported"/> culture codes.
/// </summary>
public static class AppLanguages
{
    public const string System = "system";
    public const string Fallback = "en";

    public static IReadOnlyList<string> Supported { get; } = ["en", "it", "es", "fr"];

    /// <summary>Blank or unknown preferences become <see cref="System"/>; codes are lower-cased.</summary>
    public static string NormalizePreference(string? preference)
    {
        if (string.IsNullOrWhiteSpace(preference))
            return System;
        var code = preference.Trim().ToLowerInvariant();
        return Supported.Contains(code) ? code : System;
    }

    public static CultureInfo DetectOsUiCulture() => CultureInfo.InstalledUICulture;

    /// <summary>The language actually shown: the preference, else the OS culture when supported, else English.</summary>
    public static string ResolveEffective(string? preference, CultureInfo? osUiCulture)
    {
        var normalized = NormalizePreference(preference);
        if (normalized != System)
            return normalized;
        var os = (osUiCulture ?? DetectOsUiCulture()).TwoLetterISOLanguageName.ToLowerInvariant();
        return Supported.Contains(os) ? os : Fallback;
    }

    /// <summary>Makes the effective language the current UI culture and reloads the core strings.</summary>
    public static void Apply(string? preference, CultureInfo? osUiCulture)
    {
        var culture = CultureInfo.GetCultureInfo(ResolveEffective(preference, osUiCulture));
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CoreLocalizer.Reload();
    }
}
