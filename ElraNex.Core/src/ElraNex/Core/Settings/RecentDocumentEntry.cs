namespace ElraNex.Core.Settings;

/// <summary>An entry of the device-local recent-documents list.</summary>
public sealed class RecentDocumentEntry
{
    public string Path { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so entries without a known creation date stay valid.
    /// </summary>
    public DateOnly? CreatedDate { get; set; }
}
