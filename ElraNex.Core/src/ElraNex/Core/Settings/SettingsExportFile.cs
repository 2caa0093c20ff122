namespace ElraNex.Core.Settings;

/// <summary>
/// On-disk document for portable settings.
/// </summary>
public sealed class SettingsExportFile
{
    /// <summary>Serialization format of the file body.</summary>
    public string Format { get; set; } = "json";

    public int FormatVersion { get; set; } = 2;

    public string? AppVersion { get; set; }

    public DateTimeOffset? ExportedAt { get; set; }

    /// <summary>
    /// null! only quiets nullable analysis; a file lacking settings deserializes with this still
    /// null.
    /// </summary>
    public AppSettings Settings { get; set; } = null!;
}
