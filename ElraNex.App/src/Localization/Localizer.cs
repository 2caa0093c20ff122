/*
 * Loads flat JSON string catalogs per language and resolves keys against them, with English as a
 * second chance. Initialize settles the effective language through AppLanguages and sets the
 * shared static map. T, Tf and Tn all read that state, so lookups made before Initialize use "en".
 * On a limited host, catalogs come only from embedded resources. Elsewhere they come from files
 * beside the executable first, then from embedded resources. Non-empty catalogs are cached per
 * language, and TrExtension exposes T to XAML markup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Avalonia.Markup.Xaml;
using ElraNex.Core.Localization;

namespace ElraNex.App.Localization;

public static class Localizer
{
    /// <summary>
    /// Only non-empty catalogs are stored, so a language with no usable catalog is reloaded on
    /// every GetMap call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Cache = new(StringComparer.Ordinal);

    private static IReadOnlyDictionary<string, string> _map = new Dictionary<string, string>(StringComparer.Ordinal);
    private static string _language = "en";

    public static string Language => _language;

    /// <param name="preference"><see cref="AppLanguages.System"/> or an explicit culture code.</param>
    public static void Initialize(string? preference, CultureInfo? osUiCulture = null)
    {
        AppLanguages.Apply(preference, osUiCulture);
        _language = AppLanguages.ResolveEffective(preference, osUiCulture);
        _map = ResolveMap(_language);
    }

    public static string T(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        // An empty active map, such as after a failed load, triggers another load attempt on each
        // lookup.
        if (_map.Count == 0)
            _map = ResolveMap(_language);

        if (_map.TryGetValue(key, out var value))
            return value;

        // A key missing from both the active map and English comes back unchanged, which lets
        // callers detect misses by comparing with the key.
        if (_language != "en" && GetMap("en").TryGetValue(key, out value))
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
            // A translation whose placeholders don't parse, or that refers to more arguments than
            // were given, is shown unformatted rather than throwing.
            return format;
        }
    }

    public static string Tn(string baseKey, int count)
    {
        // Under French rules, 0 and 1 are both singular. With count 0, "fr" picks ".One" while
        // "en" picks ".Other". Key "X" with count 3 becomes "X.Other", formatted with 3 as {0}.
        var suffix = IsSingular(count, _language) ? ".One" : ".Other";
        return Tf(baseKey + suffix, count);
    }

    public static bool IsSingular(int count, string language) =>
        language == "fr" ? count is 0 or 1 : count == 1;

    private static IReadOnlyDictionary<string, string> ResolveMap(string language)
    {
        var map = GetMap(language);
        // The map may hold English entries while _language keeps the requested code, so Tn still
        // applies that language's plural rule.
        if (map.Count == 0 && language != "en")
            map = GetMap("en");
        return map;
    }

    internal static IReadOnlyDictionary<string, string> Catalog(string language) => GetMap(language);

    private static IReadOnlyDictionary<string, string> GetMap(string language)
    {
        if (Cache.TryGetValue(language, out var existing))
            return existing;

        var loaded = LoadMap(language);
        if (loaded.Count > 0)
            Cache[language] = loaded;

        return loaded;
    }

    private static IReadOnlyDictionary<string, string> LoadMap(string language)
    {
        if (AppHost.IsLimitedHost)
        {
            if (TryLoadEmbedded(language, out var embedded))
                return embedded;
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        // Candidates are tried in order: the Localization subfolder, then the base directory. The
        // first file that parses wins, even if it yields no entries. A file that fails to open or
        // parse moves on to the next candidate.
        foreach (var path in CandidatePaths(language))
        {
            if (!File.Exists(path))
                continue;

            try
            {
                using var stream = File.OpenRead(path);
                return Deserialize(stream);
            }
            catch
            {
                // ignore and try next candidate / fallback
            }
        }

        if (TryLoadEmbedded(language, out var fallback))
            return fallback;

        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private static bool TryLoadEmbedded(string language, out IReadOnlyDictionary<string, string> map)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The resource name is derived from the language code, e.g. "de" gives ...strings.de.json.
        var name = $"ElraNex.App.Localization.strings.{language}.json";
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is not null)
        {
            try
            {
                map = Deserialize(stream);
                return true;
            }
            catch
            {
                // ignore
            }
        }

        map = new Dictionary<string, string>(StringComparer.Ordinal);
        return false;
    }

    private static IEnumerable<string> CandidatePaths(string language)
    {
        var fileName = $"strings.{language}.json";
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Localization", fileName);
        yield return Path.Combine(baseDir, fileName);
    }

    private static IReadOnlyDictionary<string, string> Deserialize(Stream stream)
    {
        using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });

        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // A non-object root gives an empty map, and non-string values are skipped. A repeated key
        // keeps the last value read.
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return map;

        foreach (var property in doc.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.String)
                map[property.Name] = property.Value.GetString() ?? string.Empty;
        }

        return map;
    }
}

public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public TrExtension()
    {
    }

    public TrExtension(string key)
    {
        Key = key;
    }

    /// <summary>
    /// A plain string is returned, so the text is fixed when the markup loads and does not follow
    /// later language changes.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Localizer.T(Key);
}
