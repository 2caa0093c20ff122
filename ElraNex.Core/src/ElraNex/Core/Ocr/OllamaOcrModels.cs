namespace ElraNex.Core.Ocr;

using System.Net.Http;

/// <summary>
/// Outcome of a formula OCR call.
/// </summary>
public sealed class FormulaOcrResult
{
    /// <summary>Status returned by the OCR routine.</summary>
    public required FormulaOcrStatus Status { get; init; }

    /// <summary>
    /// LaTeX content extracted from the formula.
    /// </summary>
    public string? Latex { get; init; }

    /// <summary>Identifier of the OCR model/tool that produced the result.</summary>
    public string? ToolName { get; init; }

    /// <summary>Human-readable summary of the outcome.</summary>
    public string? Message { get; init; }

    /// <summary>
    /// Classifies what was extracted, when known.
    /// </summary>
    public OcrContentKind? ContentKind { get; init; }

    /// <summary>Short caption proposed for the extracted content.</summary>
    public string? Caption { get; init; }

    /// <summary>Runtime failure that made OCR unavailable, when known.</summary>
    public OllamaRuntimeFailure? EngineFailure { get; init; }

    /// <summary>
    /// Constructs an unavailable result with a user-facing reason.
    /// When <paramref name="engineFailure"/> is set, callers may surface
    /// <see cref="FormulaOcrResult.EngineFailure"/> instead of the message.
    /// </summary>
    public static FormulaOcrResult Unavailable(string message, OllamaRuntimeFailure? engineFailure = null) =>
        new()
        {
            Status = FormulaOcrStatus.Unavailable,
            Message = message,
            EngineFailure = engineFailure,
        };

    /// <summary>Constructs a failure result with a user-facing reason.</summary>
    public static FormulaOcrResult Fail(string message, string? toolName = null) =>
        new()
        {
            Status = FormulaOcrStatus.Failed,
            ToolName = toolName,
            Message = message,
        };

    /// <summary>Constructs a successful result carrying the extracted LaTeX.</summary>
    public static FormulaOcrResult Ok(
        string latex,
        string toolName,
        OcrContentKind? contentKind = null,
        string? caption = null) =>
        new()
        {
            Status = FormulaOcrStatus.Success,
            Latex = latex,
            ToolName = toolName,
            Message = Localization.CoreLocalizer.T("Ocr.Completed"),
            ContentKind = contentKind,
            Caption = caption,
        };
}

/// <summary>Raw outcome of invoking the real <c>ollama pull</c> command.</summary>
public sealed class OllamaPullResult
{
    /// <summary>Exit code reported by <c>ollama pull</c>.</summary>
    public required int ExitCode { get; init; }

    /// <summary>Captured standard output of <c>ollama pull</c>.</summary>
    public string? StdOut { get; init; }

    /// <summary>Captured standard error of <c>ollama pull</c>.</summary>
    public string? StdErr { get; init; }

    /// <summary>True when the pull did not finish in time.</summary>
    public bool TimedOut { get; init; }
}

/// <summary>
/// Outcome of an attempt to install the Ollama CLI.
/// </summary>
public sealed class OllamaInstallResult
{
    /// <summary>True when the install succeeded.</summary>
    public required bool Succeeded { get; init; }

    /// <summary>Human-readable status.</summary>
    public required string Message { get; init; }

    /// <summary>Absolute path to the freshly installed binary, when <see cref="Succeeded"/>.</summary>
    public string? BinaryPath { get; init; }

    /// <summary>Constructs a successful install result.</summary>
    public static OllamaInstallResult Ok(string message, string binaryPath) =>
        new() { Succeeded = true, Message = message, BinaryPath = binaryPath };

    /// <summary>Constructs a failed install result.</summary>
    public static OllamaInstallResult Fail(string message) =>
        new() { Succeeded = false, Message = message };
}
