namespace ElraNex.Core.Ocr;

/// <summary>What an OCR'd image holds.</summary>
public enum OcrContentKind
{
    /// <summary>One or more formulas (LaTeX).</summary>
    Formula,
    /// <summary>Plain text.</summary>
    Text,
    /// <summary>Text with formulas inside it (formulas between <c>$…$</c>).</summary>
    Mixed,
    /// <summary>A picture, photo or drawing with no text or formula to read.</summary>
    Image,
}
