using ElraNex.Core.Ocr;

namespace ElraNex.App.Services;

/// <summary>Makes the local OCR engine (the Ollama server and its vision model) ready for OCR mode.</summary>
public static class OcrEnsureService
{
    /// <summary>The message for the status bar: the engine is ready, or why not.</summary>
    public sealed record Outcome(string StatusMessage);

    /// <summary>Downloads happen only with <paramref name="onDownloadRequested"/>'s consent.</summary>
    public static async Task<Outcome> EnsureOllamaAsync(
        IProgress<string>? progress,
        OcrDownloadConsentAsync? onDownloadRequested,
        CancellationToken cancellationToken)
    {
        var ensure = await FormulaOcr.EnsureEngineAsync(progress, cancellationToken, onDownloadRequested).ConfigureAwait(false);
        return new Outcome(ensure.Message);
    }
}
