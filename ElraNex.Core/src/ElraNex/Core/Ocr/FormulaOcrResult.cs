using ElraNex.Core.Localization;

namespace ElraNex.Core.Ocr;

// Result of a formula OCR call. Failures are reported as a status.
public sealed class FormulaOcrResult
{
    /// <summary>
    /// The factories set Latex only for Success and EngineFailure only for Unavailable, so Status
    /// tells which of these to read.
    /// </summary>
    public required FormulaOcrStatus Status { get; init; }

    // LaTeX produced by the model; may be empty when no visible formula is found.
    public string? Latex { get; init; }

    // Which local engine produced the result.
    public string? ToolName { get; init; }

    /// <summary>
    /// Every factory sets this; on success it is the localized "Ocr.Completed" text, not engine
    /// output.
    /// </summary>
    public string? Message { get; init; }

    // What the model reported the selected image to contain (categorical). Lets the caller
    // give advice matching the actual content when the engine declines.
    public OcrContentKind? ContentKind { get; init; }

    // A short "what's in the image" description produced by the same OCR call (null when the
    // model produced none).
    public string? Caption { get; init; }

    // Why the engine couldn't run, when that is why this result is Unavailable.
    public OllamaRuntimeFailure? EngineFailure { get; init; }

    public static FormulaOcrResult Unavailable(string message, OllamaRuntimeFailure? engineFailure = null)
        => new() { Status = FormulaOcrStatus.Unavailable, Message = message, EngineFailure = engineFailure };

    public static FormulaOcrResult Fail(string message, string? toolName = null)
        => new() { Status = FormulaOcrStatus.Failed, ToolName = toolName, Message = message };

    /// <summary>
    /// An empty latex still yields Success, so callers must also check for an empty string.
    /// </summary>
    public static FormulaOcrResult Ok(string latex, string toolName,
                                      OcrContentKind? contentKind = null, string? caption = null)
        => new()
        {
            Status = FormulaOcrStatus.Success,
            Latex = latex,
            ToolName = toolName,
            Message = CoreLocalizer.T("Ocr.Completed"),
            ContentKind = contentKind,
            Caption = caption,
        };
}
