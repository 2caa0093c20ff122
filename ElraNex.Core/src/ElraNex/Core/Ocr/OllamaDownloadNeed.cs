namespace ElraNex.Core.Ocr;

/// <summary>What a download consent is asked for.</summary>
public enum OllamaDownloadNeed
{
    /// <summary>The server answers; only the model is missing.</summary>
    ModelOnly,
    /// <summary>No runtime is installed: Ollama itself and then the model.</summary>
    RuntimeAndModel,
}
