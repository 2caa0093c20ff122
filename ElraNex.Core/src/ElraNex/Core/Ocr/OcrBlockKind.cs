namespace ElraNex.Core.Ocr;

/// <summary>Kind of an <see cref="OcrContentBlock"/>.</summary>
public enum OcrBlockKind
{
    Text,
    Formula,
}
