/*
 * Holds the application's saved preferences as one mutable object and reads or writes it as
 * indented camel-case JSON. The path overloads open or create a file and hand it to the stream
 * overloads, so all serialization goes through one shared options instance. Loading accepts
 * comments and trailing commas. A document holding only the JSON literal null yields a fresh
 * default instance instead of null.
 */
using System.Text.Json;

namespace ElraNex.Core.Settings;

public sealed class AppSettings
{
    public string? LastDocumentPath { get; set; }

    public string? LastUsedBarSymbol { get; set; }

    public bool HasShownAbout { get; set; }

    public string UiLanguage { get; set; } = "system";

    public string AuthorFirstName { get; set; } = string.Empty;

    public string AuthorLastName { get; set; } = string.Empty;

    public List<RecentDocumentEntry> RecentDocuments { get; set; } = [];

    /// <summary>
    /// Loading does not normalize these values, so a stored size, spacing or width outside the
    /// DisplaySettings ranges stays as is until a caller passes it through the matching normalizer.
    /// </summary>
    public double CharacterFontSize { get; set; } = DisplaySettings.DefaultCharacterFontSize;

    public double FormulaLineSpacing { get; set; } = DisplaySettings.DefaultFormulaLineSpacing;

    public double SheetZoomLevel { get; set; } = 1.0;

    public double SidePlotPanelWidth { get; set; } = DisplaySettings.DefaultSidePlotPanelWidth;

    public List<SymbolUsageEntry> SymbolUsage { get; set; } = [];

    public List<CustomFormulaTemplateEntry> CustomFormulaTemplates { get; set; } = [];

    public ToolbarFirstLevelVisibility FirstLevelBar { get; set; } = new();

    public Dictionary<string, string> KeyboardShortcuts { get; set; } = new(StringComparer.Ordinal);
}

public static class AppSettingsSerializer
{
    /// <summary>
    /// WhenWritingNull leaves out null properties such as LastDocumentPath; on load, any property
    /// missing from the JSON keeps the initializer default shown above.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static void Save(AppSettings settings, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(stream);

        JsonSerializer.Serialize(stream, settings, JsonOptions);
    }

    public static void Save(AppSettings settings, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // File.Create overwrites an existing file, and the using block disposes the stream once
        // Save returns or throws.
        using var fs = File.Create(path);
        Save(settings, fs);
    }

    public static AppSettings Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Malformed JSON throws a JsonException; only the literal null falls through to the new
        // default instance.
        return JsonSerializer.Deserialize<AppSettings>(stream, JsonOptions) ?? new AppSettings();
    }

    public static AppSettings Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        using var fs = File.OpenRead(path);
        return Load(fs);
    }
}
