namespace ElraNex.Core.Ocr;

/// <summary>Outcome of making the Ollama runtime ready for a set of models.</summary>
public sealed class OllamaRuntimeEnsureResult
{
    public required bool IsReady { get; init; }

    /// <summary>Set when <see cref="IsReady"/> is false.</summary>
    public OllamaRuntimeFailure? Failure { get; init; }

    /// <summary>User-facing, single-line outcome.</summary>
    public required string Message { get; init; }

    public static OllamaRuntimeEnsureResult Ready(string message)
        => new() { IsReady = true, Message = message };

    public static OllamaRuntimeEnsureResult Fail(OllamaRuntimeFailure failure, string message)
        => new() { IsReady = false, Failure = failure, Message = message };
}
