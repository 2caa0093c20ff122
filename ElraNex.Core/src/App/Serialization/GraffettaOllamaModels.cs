/*
 * Define the JSON shapes sent to and read from a model server's chat and embedding endpoints,
 * mapping C# properties to snake_case wire names through JsonPropertyName. A ChatRequest holds
 * ChatMessages and optional ModelOptions, and ChatResponse returns a message with a Done flag or
 * an Error. EmbedRequest sends a batch of strings, and EmbedResponse returns float vectors.
 */
using System.Text.Json.Serialization;

namespace App.Serialization;

internal sealed class ChatRequest
{
    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [JsonPropertyName("messages")]
    public List<ChatMessage> Messages { get; set; } = new();

    /// <summary>
    /// Defaults to true, so the reply is requested as a stream unless a caller clears it.
    /// </summary>
    [JsonPropertyName("stream")]
    public bool Stream { get; set; } = true;

    /// <summary>
    /// Tells the server how long to keep the model loaded after the call; embedding requests
    /// default to "10m" instead.
    /// </summary>
    [JsonPropertyName("keep_alive")]
    public string KeepAlive { get; set; } = "30m";

    [JsonPropertyName("options")]
    public ModelOptions? Options { get; set; }

    /// <summary>"json" asks the model for a JSON reply (formula OCR).</summary>
    [JsonPropertyName("format")]
    public string? Format { get; set; }
}

internal sealed class ChatMessage
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "user";

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    /// <summary>Base64 images for a vision model (formula OCR).</summary>
    [JsonPropertyName("images")]
    public List<string>? Images { get; set; }
}

internal sealed class ModelOptions
{
    /// <summary>
    /// Stays at 0 unless a caller sets it.
    /// </summary>
    [JsonPropertyName("temperature")]
    public double Temperature { get; set; }

    /// <summary>
    /// The context window in tokens.
    /// </summary>
    [JsonPropertyName("num_ctx")]
    public int ContextLength { get; set; } = 4096;

    /// <summary>Cap on generated tokens.</summary>
    [JsonPropertyName("num_predict")]
    public int PredictTokenLimit { get; set; } = 256;
}

internal sealed class ChatResponse
{
    [JsonPropertyName("message")]
    public ChatMessage? Message { get; set; }

    [JsonPropertyName("done")]
    public bool Done { get; set; }

    /// <summary>
    /// Holds the server's text when it reports a failure instead of a reply.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

internal sealed class EmbedRequest
{
    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// A list, so several texts can be embedded in one request.
    /// </summary>
    [JsonPropertyName("input")]
    public List<string> Input { get; set; } = new();

    [JsonPropertyName("keep_alive")]
    public string KeepAlive { get; set; } = "10m";
}

internal sealed class EmbedResponse
{
    /// <summary>
    /// Null when the reply has no embeddings field, so check it before indexing.
    /// </summary>
    [JsonPropertyName("embeddings")]
    public List<float[]>? Embeddings { get; set; }
}
