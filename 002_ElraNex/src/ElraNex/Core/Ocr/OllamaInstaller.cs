namespace ElraNex.Core.Ocr;

public sealed class OllamaPullResult
{
    public required int ExitCode { get; init; }
    public string? StdOut { get; init; }
    public string? StdErr { get; init; }
    /// <summary>
    /// ExitCode is required even when this is set, so the exit code alone does not show whether the
    /// pull finished.
    /// </summary>
    public bool TimedOut { get; init; }
}

public sealed class OllamaInstallResult
{
    public required bool Succeeded { get; init; }

    // Human-readable, single-line outcome (e.g. what was downloaded, or why it failed).
    public required string Message { get; init; }

    // Absolute path to the `ollama` executable, set when the install left one usable.
    public string? BinaryPath { get; init; }

    public static OllamaInstallResult Ok(string message, string binaryPath)
        => new() { Succeeded = true, Message = message, BinaryPath = binaryPath };

    /// <summary>
    /// BinaryPath stays null here, so only results built by Ok carry a path.
    /// </summary>
    public static OllamaInstallResult Fail(string message)
        => new() { Succeeded = false, Message = message };
}
