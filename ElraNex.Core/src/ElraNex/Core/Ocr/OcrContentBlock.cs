namespace ElraNex.Core.Ocr;

/// <summary>
/// A single content segment extracted from an OCR response.
/// </summary>
public sealed record OcrContentBlock(OcrBlockKind Kind, string Content);
