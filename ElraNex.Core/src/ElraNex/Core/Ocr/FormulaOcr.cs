using ElraNex.Core.Localization;
using SkiaSharp;

namespace ElraNex.Core.Ocr;

/// <summary>
/// Formula and text OCR on the local Ollama vision model (<see cref="OllamaFormulaOcr"/>): makes the
/// engine ready, reads an image, and tells a picture from something to transcribe.
/// </summary>
public static class FormulaOcr
{
    internal const string RecognizePrompt =
        "Read this image. Reply with one JSON object: {\"kind\": \"formula\" | \"text\" | \"mixed\" | \"image\", " +
        "\"content\": string, \"caption\": string}. kind is formula when the image shows only math, text when it " +
        "shows only text, mixed when it shows text with math, image when it is a picture with nothing to read. " +
        "content is what the image says: formulas in LaTeX, text as plain text, for mixed the text with each " +
        "formula between $ signs, empty for image. caption names in a few words what the image shows. " +
        "Never solve or change the math. Write nothing else.";

    internal const string ClassifyPrompt =
        "What does this image show? Reply with one JSON object: {\"kind\": \"formula\" | \"text\" | \"mixed\" | " +
        "\"image\"}. formula: only math; text: only text; mixed: text with math; image: a photo, drawing or " +
        "diagram with nothing to transcribe. Write nothing else.";

    public static string ModelName => OllamaFormulaOcr.ModelName;

    /// <summary>The runtime holding the OCR model.</summary>
    public static OllamaRuntime Runtime { get; } = new(OllamaFormulaOcr.ModelName);

    /// <summary>Makes the server and the OCR model ready; downloads only with <paramref name="confirmDownload"/>'s consent.</summary>
    public static Task<OllamaRuntimeEnsureResult> EnsureEngineAsync(
        IProgress<string>? progress, CancellationToken cancellationToken, OcrDownloadConsentAsync? confirmDownload = null)
        => Runtime.EnsureReadyAllowingInstallAsync(confirmDownload, progress, cancellationToken);

    /// <summary>
    /// Reads formulas and text from an image file's bytes. An engine that can't be made ready gives
    /// <see cref="FormulaOcrStatus.Unavailable"/> with its <see cref="OllamaRuntimeFailure"/>; a
    /// reply with nothing in it gives <see cref="FormulaOcrStatus.Empty"/>.
    /// </summary>
    public static async Task<FormulaOcrResult> RecognizeBytesAsync(
        byte[] imageBytes,
        string extension,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        OcrDownloadConsentAsync? confirmDownload = null)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        if (imageBytes.Length == 0)
            return FormulaOcrResult.Fail(CoreLocalizer.T("Ocr.EmptyImage"));
        if (ToModelImage(imageBytes, extension) is not { } image)
            return FormulaOcrResult.Fail(CoreLocalizer.T("Ocr.ImageUnreadable"), ModelName);

        OllamaRuntimeEnsureResult ensure = await EnsureEngineAsync(progress, cancellationToken, confirmDownload).ConfigureAwait(false);
        if (!ensure.IsReady)
            return FormulaOcrResult.Unavailable(ensure.Message, ensure.Failure);

        progress?.Report(CoreLocalizer.Tf("Ocr.Recognizing", ModelName));
        string reply;
        try
        {
            reply = await OllamaFormulaOcr.AskAsync(image, RecognizePrompt, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            return FormulaOcrResult.Fail(CoreLocalizer.Tf("Ocr.RequestFailed", ex.Message), ModelName);
        }

        (OcrContentKind? kind, string content, string? caption) = OcrContentParser.ParseResponse(reply);
        if (content.Length == 0)
        {
            return new FormulaOcrResult
            {
                Status = FormulaOcrStatus.Empty,
                ToolName = ModelName,
                Message = CoreLocalizer.T("Ocr.NoLatexReturned"),
                ContentKind = kind,
                Caption = caption,
            };
        }

        return FormulaOcrResult.Ok(content, ModelName, kind, caption);
    }

    /// <summary>
    /// What a dropped or pasted image holds. When the engine can't tell (not ready, no answer) the
    /// image counts as <see cref="OcrContentKind.Image"/>, so the user is asked what to do with it.
    /// </summary>
    public static async Task<OcrContentKind> ClassifyDroppedImageAsync(
        byte[] imageBytes,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        OcrDownloadConsentAsync? confirmDownload = null)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        if (imageBytes.Length == 0 || ToModelImage(imageBytes, string.Empty) is not { } image)
            return OcrContentKind.Image;

        OllamaRuntimeEnsureResult ensure = await EnsureEngineAsync(progress, cancellationToken, confirmDownload).ConfigureAwait(false);
        if (!ensure.IsReady)
            return OcrContentKind.Image;

        try
        {
            string reply = await OllamaFormulaOcr.AskAsync(image, ClassifyPrompt, cancellationToken).ConfigureAwait(false);
            (OcrContentKind? kind, string content, _) = OcrContentParser.ParseResponse(reply);
            return kind ?? (content.Length == 0 ? OcrContentKind.Image : OcrContentParser.Classify(content));
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            return OcrContentKind.Image;
        }
    }

    /// <summary>PNG and JPEG go to the model as they are; other formats are re-encoded as PNG. Null when undecodable.</summary>
    private static byte[]? ToModelImage(byte[] bytes, string extension)
    {
        // SKCodec.Create gives null for bytes no codec reads; SKBitmap.Decode would throw.
        using SKData data = SKData.CreateCopy(bytes);
        using SKCodec? codec = SKCodec.Create(data);
        if (codec is null)
            return null;
        string ext = extension.Trim().TrimStart('.').ToLowerInvariant();
        if (ext is "png" or "jpg" or "jpeg" && codec.EncodedFormat is SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg)
            return bytes;
        using SKBitmap? bitmap = SKBitmap.Decode(codec);
        if (bitmap is null)
            return null;
        using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
