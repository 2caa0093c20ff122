using System.Text.Json.Serialization;

namespace ElraNex.Core.Settings;

/// <summary>
/// On-disk shape of an exported settings file.
/// </summary>
public sealed class SettingsExportFile
{
    /// <summary>Always <see cref="SettingsTransfer.FormatId"/>; lets us reject unrelated JSON cleanly.</summary>
    public string Format { get; set; } = SettingsTransfer.FormatId;

    /// <summary>Rejected on import when unknown, never silently coerced.</summary>
    public int FormatVersion { get; set; } = SettingsTransfer.CurrentFormatVersion;

    /// <summary>Informational only.</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// Set by Export to the caller's time or the current time. It is nullable, so a file without
    /// this field still parses.
    /// </summary>
    public DateTimeOffset? ExportedAt { get; set; }

    /// <summary>Portable preferences. Device-local fields are stripped at export time.</summary>
    public AppSettings? Settings { get; set; }
}

/// <summary>Result of applying an imported file over the current settings.</summary>
/// <param name="Settings">Merged settings to persist, with device-local state preserved.</param>
/// <param name="FormulasAdded">Artistic formulas actually added (after the equivalence guard).</param>
/// <param name="FormulasSkipped">Incoming formulas already present.</param>
/// <param name="LanguageChanged">The new language differs from the current one.</param>
public sealed record SettingsImportOutcome(
    AppSettings Settings,
    int FormulasAdded,
    int FormulasSkipped,
    bool LanguageChanged);
