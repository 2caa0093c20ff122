/*
 * Reads and writes one settings object, kept as JSON in a settings.json file on native hosts or as
 * a JSON string through the browser host. No instance is cached: each Remember, Get or Save method
 * calls Load for a fresh copy, changes one or more fields and, where it writes, calls Save with
 * the whole object. Load turns any read or parse failure into a default object. Save drops common
 * native write errors and every browser error, so a write can fail with no sign to the caller.
 * Most getters pass stored values through a normalizer or clamp, so out-of-range values in the
 * file do not reach callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElraNex.Core.Editing;
using ElraNex.Core.Localization;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;
using ElraNex.Core.Settings;

namespace ElraNex.App.Services;

/// <summary>
/// Persists user preferences. Native desktop uses JSON on the local filesystem; browser (WASM) uses the
/// same JSON text via the host API.
/// </summary>
internal static class AppSettingsStore
{
    /// <summary>
    /// Upper bound on the recent-documents list. For example, with five entries stored, adding a
    /// new path puts it first and drops the oldest.
    /// </summary>
    public const int MaxRecentDocuments = 5;

    public static string SettingsDirectory
    {
        get
        {
            // The Android check comes before the Linux check, so Android never reaches the XDG
            // branch. It uses the same folder as the default branch below.
            if (OperatingSystem.IsAndroid())
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ElraNex");
            }

            if (OperatingSystem.IsLinux())
            {
                // A missing or whitespace-only XDG_CONFIG_HOME falls back to ~/.config, so the
                // result is, for example, /home/u/.config/ElraNex.
                var xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                var configBase = string.IsNullOrWhiteSpace(xdgConfigHome)
                    ? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        ".config")
                    : xdgConfigHome;
                return Path.Combine(configBase, "ElraNex");
            }

            // Every platform other than Android and Linux lands here.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElraNex");
        }
    }

    /// <summary>
    /// This is recomputed on each access, so on Linux it follows the current value of
    /// XDG_CONFIG_HOME.
    /// </summary>
    public static string SettingsFilePath => Path.Combine(SettingsDirectory, "settings.json");

    public static AppSettings Load()
    {
        // The browser path never touches the filesystem.
        if (AppHost.IsBrowser)
            return LoadBrowser();

        try
        {
            // A missing file is the normal first-run case and gives defaults without an exception.
            if (!File.Exists(SettingsFilePath))
                return new AppSettings();

            return AppSettingsSerializer.Load(SettingsFilePath);
        }
        catch
        {
            // Unreadable or corrupt JSON also gives defaults. A later Remember call therefore
            // writes defaults back with only its own change.
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        // A null argument throws on every host, before the browser branch.
        ArgumentNullException.ThrowIfNull(settings);

        if (AppHost.IsBrowser)
        {
            SaveBrowser(settings);
            return;
        }

        try
        {
            // This is a no-op when the folder exists. It is needed before the first write.
            Directory.CreateDirectory(SettingsDirectory);
            // Only IO, permission and unsupported-path exceptions are caught below. Any other
            // exception reaches the caller.
            AppSettingsSerializer.Save(settings, SettingsFilePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }

    private static AppSettings LoadBrowser()
    {
        try
        {
            // With no registered host, json is null and defaults are returned.
            var json = BrowserDocumentPersistence.Current?.TryLoadSettingsJson();
            if (string.IsNullOrWhiteSpace(json))
                return new AppSettings();

            // The text is encoded back to UTF-8 bytes so the browser path uses the same
            // stream-based serializer as native.
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
            return AppSettingsSerializer.Load(stream);
        }
        catch
        {
            return new AppSettings();
        }
    }

    private static void SaveBrowser(AppSettings settings)
    {
        try
        {
            var host = BrowserDocumentPersistence.Current;
            // With no host, the settings are dropped silently.
            if (host == null)
                return;

            using var stream = new MemoryStream();
            AppSettingsSerializer.Save(settings, stream);
            // ToArray copies the whole buffer whatever the stream position, so the full serialized
            // text is sent.
            var json = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            host.SaveSettingsJson(json);
        }
        catch
        {
        }
    }

    public static void RememberLastDocument(string path)
    {
        // A blank path is ignored and nothing is written.
        if (string.IsNullOrWhiteSpace(path))
            return;

        var settings = Load();
        settings.LastDocumentPath = path;
        Save(settings);
    }

    public static void RememberRecentDocument(string path, string title, DateOnly? createdDate = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        var settings = Load();
        // Settings with no list get an empty one before editing.
        settings.RecentDocuments ??= [];

        // Move (or insert) at the top so MRU ordering matches the native shell menu.
        settings.RecentDocuments.RemoveAll(
            e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
        // A null title is stored as an empty string. Paths are compared case-insensitively above,
        // so "C:\A.smate" and "c:\a.smate" collapse into one entry.
        settings.RecentDocuments.Insert(0, new RecentDocumentEntry
        {
            Path = path,
            Title = title ?? string.Empty,
            CreatedDate = createdDate
        });

        // A loop rather than a single removal, so a list that was already too long in the file is
        // cut down too. For example, 7 stored entries plus one insert gives 8, and three RemoveAt
        // calls leave 5.
        while (settings.RecentDocuments.Count > MaxRecentDocuments)
        {
            settings.RecentDocuments.RemoveAt(settings.RecentDocuments.Count - 1);
        }

        Save(settings);
    }

    /// <summary>
    /// Removes a saved path from the MRU list.
    /// </summary>
    public static void RemoveRecentDocument(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        var settings = Load();
        // Nothing to remove means no write.
        if (settings.RecentDocuments == null || settings.RecentDocuments.Count == 0)
            return;

        // RemoveAll returns the number of entries removed, so Save runs only when at least one
        // entry matched.
        if (settings.RecentDocuments.RemoveAll(
                e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            Save(settings);
        }
    }

    /// <summary>
    /// Returns the stored entries in MRU order (most recent first). Older settings entries
    /// without a persisted creation date are filled once from the document file and saved back.
    /// </summary>
    public static IReadOnlyList<RecentDocumentEntry> GetRecentDocuments()
    {
        var settings = Load();
        // When the list is null, an empty array is returned and nothing is saved. Otherwise the
        // loaded list itself is returned, with any dates filled in.
        var source = settings.RecentDocuments ?? [];

        var needsSave = false;
        foreach (var entry in source)
        {
            // Only entries with no date whose file exists and has a ElraNex document path are
            // opened. A file whose metadata also has no date stays undated and is opened again on
            // every call.
            if (entry.CreatedDate != null
                || string.IsNullOrWhiteSpace(entry.Path)
                || !File.Exists(entry.Path)
                || !ElraNexDocumentSerializer.IsElraNexDocumentPath(entry.Path))
                continue;

            // Load failures are ignored, so an unreadable file leaves its entry undated and does
            // not stop the loop.
            try
            {
                var doc = ElraNexDocumentSerializer.Load(entry.Path);
                if (doc.Metadata.CreatedDate is { } date)
                {
                    entry.CreatedDate = date;
                    needsSave = true;
                }
            }
            catch
            {
            }
        }

        // A single Save covers every entry dated in this pass.
        if (needsSave)
        {
            Save(settings);
        }

        return source;
    }

    public static void RememberAuthor(string? firstName, string? lastName)
    {
        // The names are stored as given, including nulls, with no trimming or normalizing.
        var settings = Load();
        settings.AuthorFirstName = firstName;
        settings.AuthorLastName = lastName;
        Save(settings);
    }

    public static void RememberDisplaySettings(double characterFontSize, double formulaLineSpacing)
    {
        var settings = Load();
        // Values are normalized before storing. GetDisplaySettings normalizes again, because the
        // file may hold values that were never passed through here.
        settings.CharacterFontSize = DisplaySettings.NormalizeCharacterFontSize(characterFontSize);
        settings.FormulaLineSpacing = DisplaySettings.NormalizeFormulaLineSpacing(formulaLineSpacing);
        Save(settings);
    }

    public static (double CharacterFontSize, double FormulaLineSpacing) GetDisplaySettings()
    {
        var settings = Load();
        return (
            DisplaySettings.NormalizeCharacterFontSize(settings.CharacterFontSize),
            DisplaySettings.NormalizeFormulaLineSpacing(settings.FormulaLineSpacing));
    }

    /// <summary>
    /// Persists the sheet drafting zoom. Not stored on documents.
    /// </summary>
    public static void RememberSheetZoom(double zoomLevel)
    {
        var settings = Load();
        // Clamped on write and again on read in GetSheetZoom.
        settings.SheetZoomLevel = SheetZoom.Clamp(zoomLevel);
        Save(settings);
    }

    public static double GetSheetZoom() => SheetZoom.Clamp(Load().SheetZoomLevel);

    /// <summary>Persists the width of the side plot panel on the workspace.</summary>
    public static void RememberSidePlotPanelWidth(double width)
    {
        var normalized = DisplaySettings.NormalizeSidePlotPanelWidth(width);
        var settings = Load();
        // Changes under 0.01 skip the write. For example, a stored 300 and a new 300.004 cause no
        // save. The comparison uses the normalized value, so an out-of-range width that normalizes
        // to the stored one is also skipped.
        if (Math.Abs(settings.SidePlotPanelWidth - normalized) < 0.01)
            return;

        settings.SidePlotPanelWidth = normalized;
        Save(settings);
    }

    public static double GetSidePlotPanelWidth() =>
        DisplaySettings.NormalizeSidePlotPanelWidth(Load().SidePlotPanelWidth);

    /// <summary>Persists the width of the templates side column.</summary>
    public static void RememberTemplatePanelWidth(double width)
    {
        var normalized = DisplaySettings.NormalizeTemplatePanelWidth(width);
        var settings = Load();
        if (Math.Abs(settings.TemplatePanelWidth - normalized) < 0.01)
            return;

        settings.TemplatePanelWidth = normalized;
        Save(settings);
    }

    public static double GetTemplatePanelWidth() =>
        DisplaySettings.NormalizeTemplatePanelWidth(Load().TemplatePanelWidth);

    public static DocumentMetadata NewSessionDefaults()
    {
        // A new document's metadata is seeded only with the stored author names.
        var settings = Load();
        return new DocumentMetadata
        {
            AuthorFirstName = settings.AuthorFirstName,
            AuthorLastName = settings.AuthorLastName
        };
    }

    /// <summary>Records a clicked bar symbol and returns the updated shortcut bar.</summary>
    public static IReadOnlyList<string> RememberBarSymbol(string symbol)
    {
        var settings = Load();
        // An untrackable symbol causes no write. The current bar is returned unchanged.
        if (!SymbolFavorites.IsTrackable(symbol))
            return SymbolFavorites.BuildBar(settings.SymbolUsage, settings.LastUsedBarSymbol);

        settings.SymbolUsage ??= [];
        // The result becomes the new LastUsedBarSymbol. The bar is then rebuilt from the same
        // usage data that was just saved.
        settings.LastUsedBarSymbol = SymbolFavorites.Remember(
            settings.SymbolUsage,
            settings.LastUsedBarSymbol,
            symbol);
        Save(settings);
        return SymbolFavorites.BuildBar(settings.SymbolUsage, settings.LastUsedBarSymbol);
    }

    public static IReadOnlyList<string> GetFavoriteBarSymbols()
    {
        var settings = Load();
        return SymbolFavorites.BuildBar(settings.SymbolUsage, settings.LastUsedBarSymbol);
    }

    public static IReadOnlyList<CustomFormulaTemplateEntry> GetCustomFormulaTemplates()
    {
        var templates = Load().CustomFormulaTemplates ?? [];
        // Topic IDs are ensured on the loaded copy only and are not saved back here.
        CustomFormulaTemplates.EnsureTopicIds(templates);
        return templates;
    }

    public static IReadOnlyList<CustomFormulaTemplateEntry> SaveCustomFormulaTemplates(
        IList<CustomFormulaTemplateEntry> templates)
    {
        ArgumentNullException.ThrowIfNull(templates);
        // This runs on the caller's list before the copy is taken.
        CustomFormulaTemplates.EnsureTopicIds(templates);
        var settings = Load();
        // ToList copies the list, so later adds or removes on the caller's list do not change the
        // stored settings. The entry objects themselves are shared.
        settings.CustomFormulaTemplates = templates.ToList();
        Save(settings);
        // The stored copy is returned, not the argument.
        return settings.CustomFormulaTemplates;
    }

    public static ToolbarFirstLevelVisibility GetFirstLevelBarVisibility() =>
        ToolbarFirstLevelVisibility.Normalize(Load().FirstLevelBar);

    public static void RememberFirstLevelBarVisibility(ToolbarFirstLevelVisibility visibility)
    {
        ArgumentNullException.ThrowIfNull(visibility);
        var settings = Load();
        settings.FirstLevelBar = ToolbarFirstLevelVisibility.Normalize(visibility);
        Save(settings);
    }

    public static bool HasShownAbout() => Load().HasShownAbout;

    public static void MarkAboutShown()
    {
        var settings = Load();
        // Skipping the write when the flag is already set avoids a save on every start.
        if (settings.HasShownAbout)
            return;

        settings.HasShownAbout = true;
        Save(settings);
    }

    public static string GetUiLanguagePreference() =>
        AppLanguages.NormalizePreference(Load().UiLanguage);

    public static void RememberUiLanguage(string? preference)
    {
        var settings = Load();
        settings.UiLanguage = AppLanguages.NormalizePreference(preference);
        Save(settings);
    }

    /// <summary>
    /// Parse followed by ToPreference turns whatever is stored, including null, into a canonical
    /// preference string.
    /// </summary>
    public static string GetEditionPreview() =>
        EditionPreviewModes.ToPreference(EditionPreviewModes.Parse(Load().EditionPreview));

    public static void RememberEditionPreview(EditionPreviewMode mode)
    {
        var settings = Load();
        settings.EditionPreview = EditionPreviewModes.ToPreference(mode);
        Save(settings);
    }

    public static IReadOnlyDictionary<string, string> GetKeyboardShortcuts() =>
        Load().KeyboardShortcuts ?? new Dictionary<string, string>(StringComparer.Ordinal);

    public static void RememberKeyboardShortcuts(IReadOnlyDictionary<string, string> overrides)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        var settings = Load();
        // The overrides are copied with an ordinal comparer, so shortcut keys stay case-sensitive.
        settings.KeyboardShortcuts = new Dictionary<string, string>(
            overrides,
            StringComparer.Ordinal);
        Save(settings);
    }

    public static KeyboardShortcutMap LoadKeyboardShortcutMap() =>
        KeyboardShortcutMap.Resolve(GetKeyboardShortcuts());
}
