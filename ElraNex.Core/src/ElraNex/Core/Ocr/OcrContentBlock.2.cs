namespace ElraNex.Core.Ocr;

/// <summary>One parsed OCR segment suitable for session knowledge maps.</summary>
public sealed record OcrContentBlock(OcrBlockKind Kind, string Content);
