/*
 * Loads the embedded JSON string tables and looks up localized strings in them. Reload picks the
 * current UI culture's two-letter language, or English when it is unsupported, and uses the cached
 * English table as the active map when English is chosen. T calls Reload on first use, then tries
 * the active map, then English, then returns the key itself. Tf formats the looked-up string.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace ElraNex.Core.Localization;

/// <summary>
/// The core's own string tables (embedded <c>strings.{lang}.json</c>), in the language of the
/// current UI culture with English as the per-key fallback. A missing key returns the key.
/// </summary>
public static class CoreLocalizer
{
    private static IReadOnlyDictionary<string, string> _map = new Dictionary<string, string>();
    private static IReadOnlyDictionary<string, string> _english = new Dictionary<string, string>();

    public static string Language { get; private set; } = "";

    public static void Reload()
    {
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        if (!AppLanguages.Supported.Contains(language))
            language = AppLanguages.Fallback;
        // English is loaded only while its table is empty, so later reloads reuse it.
        if (_english.Count == 0)
            _english = Load(AppLanguages.Fallback);
        _map = language == AppLanguages.Fallback ? _english : Load(language);
        Language = language;
    }

    public static string T(string key)
    {
        // Language stays empty until the first Reload.
        if (Language.Length == 0)
            Reload();
        if (_map.TryGetValue(key, out var value) || _english.TryGetValue(key, out value))
            return value;
        return key;
    }

    public static string Tf(string key, params object?[] args)
    {
        var format = T(key);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // A key whose text has bad placeholders, such as "{x}", is shown unformatted rather
            // than throwing.
            return format;
        }
    }

    private static IReadOnlyDictionary<string, string> Load(string language)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"ElraNex.Core.Localization.strings.{language}.json");
        // A missing resource gives an empty table, so lookups fall through to English or the key.
        if (stream is null)
            return map;
        using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            // Only string values are kept, so numbers or nested objects in the JSON are ignored.
            if (property.Value.ValueKind == JsonValueKind.String)
                map[property.Name] = property.Value.GetString() ?? "";
        }
        return map;
    }
}
