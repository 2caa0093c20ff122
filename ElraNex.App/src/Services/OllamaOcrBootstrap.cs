using ElraNex.Core.Ocr;

namespace ElraNex.App.Services;

/// <summary>
/// The browser's OCR start: the page can only reach an Ollama server running on the user's
/// computer, so OCR mode stays on only when that server and its model are ready.
/// </summary>
public static class OllamaOcrBootstrap
{
    public static async Task<bool> EnsureAsync(OcrDownloadConsentAsync? confirmDownload, CancellationToken cancellationToken)
    {
        var ensure = await FormulaOcr.EnsureEngineAsync(null, cancellationToken, confirmDownload).ConfigureAwait(false);
        return ensure.IsReady;
    }
}
