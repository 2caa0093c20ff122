namespace ElraNex.Core.Ocr;

/// <summary>Why the Ollama runtime could not be made ready.</summary>
public enum OllamaRuntimeFailure
{
    /// <summary>No server answers, or a download (runtime or model) failed on the network.</summary>
    Connectivity,
    /// <summary>The user said no to a download that was needed.</summary>
    DownloadDeclined,
    /// <summary>The local runtime is installed but its server did not start.</summary>
    RuntimeStart,
    /// <summary>The server answered 401 or 403.</summary>
    Unauthorized,
}
