namespace ElraNex.App.Services;

/// <summary>
/// The browser host's storage, downloads and page hooks. The browser start sets it; desktop and
/// Android leave it null, and every caller then takes its non-browser path.
/// </summary>
public static class BrowserDocumentPersistence
{
    public static IBrowserDocumentPersistence? Current { get; set; }
}
