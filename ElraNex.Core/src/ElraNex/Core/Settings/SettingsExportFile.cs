namespace ElraNex.Core.Settings;

/// <summary>
/// On-disk document for portable settings.
/// </summary>
public sealed class SettingsExportFile
{
    /// <summary>The settings-file id that <see cref="SettingsTransfer.TryParse"/> checks.</summary>
    public string Format { get; set; } = SettingsTransfer.FormatId;

    public int FormatVersion { get; set; } = SettingsTransfer.CurrentFormatVersion;

    public string? AppVersion { get; set; }

    public DateTimeOffset? ExportedAt { get; set; }

    /// <summary>
    /// null! only quiets nullable analysis; a file lacking settings deserializes with this still
    /// null.
    /// </summary>
    public AppSettings Settings { get; set; } = null!;
}
