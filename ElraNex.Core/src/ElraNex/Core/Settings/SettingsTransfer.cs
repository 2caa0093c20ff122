using System.Text.Json;
using App.Serialization;
using ElraNex.Core.Editing;
using ElraNex.Core.Localization;

namespace ElraNex.Core.Settings;

/// <summary>
/// Export and import user settings as a portable JSON file (<c>*.stonemate-settings</c>), for sharing preferences between devices.
/// </summary>
/// <remarks>
/// <para>What travels:</para>
/// <list type="bullet">
/// <item><description>Ergonomic preferences — language, author, zoom, symbol usage, toolbar layout, shortcuts, Graffetta toggle.</description></item>
/// <item><description>Artistic formulas (<see cref="AppSettings.CustomFormulaTemplates"/>), because they already carry portable <c>TopicId</c> links.</description></item>
/// </list>
/// <para>What does not travel (device-local state):</para>
/// <list type="bullet">
/// <item><description>Last opened document and recent-documents list.</description></item>
/// <item><description>First-run flags (<c>HasShownAbout</c>) and the edition preview mode.</description></item>
/// </list>
/// </remarks>
public static class SettingsTransfer
{
    /// <summary>Stable <c>format</c> discriminator stored inside every exported file.</summary>
    public const string FormatId = "stonemate-settings";

    /// <summary>Current settings-file format version. Unknown versions are rejected, not guessed at.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>User-visible file extension, without the dot.</summary>
    public const string FileExtension = "stonemate-settings";

    /// <summary>
    /// Portable projection of the current preferences: everything portable, nothing device-local.
    /// </summary>
    public static AppSettings ToPortable(AppSettings source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Builds a fresh instance with copied entries and a new ordinal dictionary, so changing
        // the result never touches the source. Null strings and lists become empty, and formulas
        // with null content are dropped. HasShownAbout and EditionPreview are left at the
        // AppSettings defaults.
        return new AppSettings
        {
            UiLanguage = AppLanguages.NormalizePreference(source.UiLanguage),
            AuthorFirstName = source.AuthorFirstName ?? string.Empty,
            AuthorLastName = source.AuthorLastName ?? string.Empty,
            CharacterFontSize = DisplaySettings.NormalizeCharacterFontSize(source.CharacterFontSize),
            FormulaLineSpacing = DisplaySettings.NormalizeFormulaLineSpacing(source.FormulaLineSpacing),
            SheetZoomLevel = SheetZoom.Clamp(source.SheetZoomLevel),
            SidePlotPanelWidth = DisplaySettings.NormalizeSidePlotPanelWidth(source.SidePlotPanelWidth),
            TemplatePanelWidth = DisplaySettings.NormalizeTemplatePanelWidth(source.TemplatePanelWidth),
            SymbolUsage = (source.SymbolUsage ?? [])
                .Select(e => new SymbolUsageEntry { Key = e.Key, Count = e.Count, LastUsedTicks = e.LastUsedTicks })
                .ToList(),
            LastUsedBarSymbol = source.LastUsedBarSymbol,
            CustomFormulaTemplates = (source.CustomFormulaTemplates ?? [])
                .Where(e => e.Content is not null)
                .Select(e => new CustomFormulaTemplateEntry
                {
                    Id = e.Id,
                    TopicId = FormulaTemplateCatalog.NormalizeCustomTopicId(e.TopicId),
                    Title = e.Title,
                    Preview = e.Preview,
                    Content = e.Content
                })
                .ToList(),
            FirstLevelBar = ToolbarFirstLevelVisibility.Normalize(source.FirstLevelBar),
            KeyboardShortcuts = new Dictionary<string, string>(
                source.KeyboardShortcuts ?? [],
                StringComparer.Ordinal),
            GraffettaEnabled = source.GraffettaEnabled,

            // Device-local residue must never leak into an exported file.
            LastDocumentPath = null,
            RecentDocuments = []
        };
    }

    /// <summary>Serializes the portable projection to exported JSON text.</summary>
    public static string Export(AppSettings settings, string appVersion, DateTimeOffset? now = null)
    {
        // Passing now gives a fixed timestamp; without it the local time with offset is used.
        var file = new SettingsExportFile
        {
            AppVersion = appVersion ?? string.Empty,
            ExportedAt = now ?? DateTimeOffset.Now,
            Settings = ToPortable(settings)
        };

        return JsonSerializer.Serialize(file, SettingsJsonContext.Default.SettingsExportFileTypeInfo);
    }

    /// <summary>
    /// Always stamps the current time, since there is no now override here.
    /// </summary>
    public static byte[] ExportUtf8(AppSettings settings, string appVersion)
        => System.Text.Encoding.UTF8.GetBytes(Export(settings, appVersion));

    /// <summary>
    /// Reads exported settings text without applying them. Anything that is not a settings file is refused.
    /// </summary>
    public static SettingsImportError TryParse(string json, out SettingsExportFile? file)
    {
        // Reset first so that every failure path leaves file null.
        file = null;

        if (string.IsNullOrWhiteSpace(json))
        {
            return SettingsImportError.Empty;
        }

        SettingsExportFile? parsed;
        try
        {
            // The JSON literal null deserializes to null rather than throwing, and the check below
            // handles it.
            parsed = JsonSerializer.Deserialize(
                json,
                SettingsJsonContext.Default.SettingsExportFileTypeInfo);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            // Only these exception types map to InvalidJson; any other exception propagates to the
            // caller.
            return SettingsImportError.InvalidJson;
        }

        // Format is checked before version, so unrelated JSON reports NotSettingsFile rather than
        // UnsupportedVersion.
        if (parsed is null
            || !string.Equals(parsed.Format, FormatId, StringComparison.Ordinal)
            || parsed.Settings is null)
        {
            return SettingsImportError.NotSettingsFile;
        }

        // Accepts only 1 through CurrentFormatVersion. With the current value 1, versions 0, -3
        // and 2 are all refused.
        if (parsed.FormatVersion is < 1 or > CurrentFormatVersion)
        {
            return SettingsImportError.UnsupportedVersion;
        }

        file = parsed;
        return SettingsImportError.None;
    }

    /// <summary>
    /// Applies a parsed file onto the current settings, preserving device-local state.
    /// </summary>
    /// <param name="replaceFormulas">
    /// When true, artistic formulas are replaced wholesale by the file's list. Otherwise they are merged,
    /// and formulas already present are kept untouched (same content under the same topic counts as present).
    /// </param>
    public static SettingsImportOutcome Apply(
        AppSettings current,
        SettingsExportFile file,
        bool replaceFormulas)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(file);

        // Strip device-local residue smuggled into the file by a hand edit or a foreign exporter.
        var incoming = ToPortable(file.Settings ?? new AppSettings());

        // Normalizing an already portable value only yields a fresh copy. next then shares no
        // collections with incoming, whose formula list the loop below reads.
        var next = ToPortable(incoming);

        // Device-local state always survives, whatever the file claims.
        next.LastDocumentPath = current.LastDocumentPath;
        // A null list on the current side is stored as empty.
        next.RecentDocuments = current.RecentDocuments ?? [];
        next.HasShownAbout = current.HasShownAbout;
        // The parse and format round trip stores the current mode in its canonical preference
        // form.
        next.EditionPreview = EditionPreviewModes.ToPreference(
            EditionPreviewModes.Parse(current.EditionPreview));

        // In replace mode the list starts empty. Duplicates inside the file are still collapsed,
        // because each added formula joins existing and is compared against later ones.
        var existing = replaceFormulas
            ? []
            : (current.CustomFormulaTemplates ?? []).ToList();
        // Topic ids are filled in before the equivalence check, so stored entries compare on the
        // same terms as incoming ones.
        CustomFormulaTemplates.EnsureTopicIds(existing);

        int added = 0, skipped = 0;
        // Never null, because ToPortable always builds this list, and it holds no entries with
        // null content.
        foreach (var incomingFormula in incoming.CustomFormulaTemplates)
        {
            var topicId = FormulaTemplateCatalog.NormalizeCustomTopicId(incomingFormula.TopicId);

            if (CustomFormulaTemplates.ContainsEquivalentContent(existing, incomingFormula.Content, topicId))
            {
                skipped++;
                continue;
            }

            // A blank id, or one already taken (including by a formula added earlier in this
            // loop), is replaced with "custom-" plus 32 hex digits.
            var formula = new CustomFormulaTemplateEntry
            {
                Id = string.IsNullOrWhiteSpace(incomingFormula.Id)
                     || existing.Any(e => e.Id == incomingFormula.Id)
                    ? $"custom-{Guid.NewGuid():N}"
                    : incomingFormula.Id,
                TopicId = topicId,
                Title = incomingFormula.Title,
                Preview = incomingFormula.Preview,
                Content = incomingFormula.Content
            };
            existing.Add(formula);
            added++;
        }

        // Run again so the appended entries follow the same topic-id rule as the rest of the list.
        CustomFormulaTemplates.EnsureTopicIds(existing);
        next.CustomFormulaTemplates = existing;

        // next.UiLanguage is already normalized. The case-insensitive comparison means "IT"
        // against "it" is not reported as a change.
        var languageChanged = !string.Equals(
            AppLanguages.NormalizePreference(current.UiLanguage),
            next.UiLanguage,
            StringComparison.OrdinalIgnoreCase);

        return new SettingsImportOutcome(next, added, skipped, languageChanged);
    }
}
