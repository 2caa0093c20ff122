using System.Threading.Tasks;

namespace ElraNex.App.Services;

public interface IBrowserDocumentPersistence
{
    void SetUnloadWarning(bool enabled);
    Task<bool> SaveDraftAsync(string documentJson);
    /// <summary>
    /// The result is nullable, so callers must check for null before using the returned JSON.
    /// </summary>
    Task<string?> TryLoadDraftAsync();
    Task ClearDraftAsync();
    bool Confirm(string message);
    bool OpenUrl(string url);
    bool OpenHtmlDocument(string html);
    bool DownloadFile(string fileName, string mimeType, byte[] content);
    string? TryLoadSettingsJson();
    bool SaveSettingsJson(string json);
    bool ForceAppUpdate();
}
