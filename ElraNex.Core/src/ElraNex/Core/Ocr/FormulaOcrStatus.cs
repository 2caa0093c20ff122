namespace ElraNex.Core.Ocr;

/// <summary>
/// Outcome of a formula OCR call. <see cref="Error"/>, <see cref="NoResult"/> and
/// <see cref="NeedsOllama"/> are other names for <see cref="Failed"/>, <see cref="Empty"/> and
/// <see cref="Unavailable"/>: the app's callers use both sets.
/// </summary>
public enum FormulaOcrStatus
{
    Success,
    Failed,
    Unavailable,
    Empty,
    /// <summary>
    /// A model download the user stopped. <see cref="FormulaOcr"/> reports a declined download as
    /// <see cref="Unavailable"/> with <see cref="OllamaRuntimeFailure.DownloadDeclined"/>.
    /// </summary>
    DownloadCancelled,
    Error = Failed,
    NoResult = Empty,
    NeedsOllama = Unavailable,
}
