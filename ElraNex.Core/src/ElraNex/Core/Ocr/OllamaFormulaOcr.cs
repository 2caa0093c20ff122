using System.Net.Http.Json;
using System.Text.Json;
using App.Serialization;

namespace ElraNex.Core.Ocr;

/// <summary>
/// Client of the Ollama vision model that reads formulas and text from an image. Every Ollama call
/// of the app (OCR, the Graffetta chat and embeddings, the runtime check) goes to
/// <see cref="BaseAddress"/>.
/// </summary>
public static class OllamaFormulaOcr
{
    /// <summary>Environment variable that points the app at an Ollama server, e.g. <c>http://127.0.0.1:11434</c>.</summary>
    public const string BaseAddressVariable = "ELRANEX_OLLAMA_URL";

    /// <summary>Ollama's own address on this machine.</summary>
    public const string DefaultBaseAddress = "http://127.0.0.1:11434/";

    /// <summary>Vision model that reads the images.</summary>
    public const string ModelName = "qwen2.5vl:3b";

    /// <summary>Room for a page of text or several formulas.</summary>
    private const int PredictTokenLimit = 1024;

    /// <summary>A vision model on a CPU may take minutes: only the caller's token stops a request.</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The server from <see cref="BaseAddressVariable"/>, read on every call, or
    /// <see cref="DefaultBaseAddress"/> when it is unset or not a URL. It always ends in "/" so that
    /// relative paths such as "api/chat" combine under it.
    /// </summary>
    public static Uri BaseAddress
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable(BaseAddressVariable)?.Trim();
            if (string.IsNullOrEmpty(configured))
                return new Uri(DefaultBaseAddress);
            // Ollama's own OLLAMA_HOST style ("127.0.0.1:11434") is accepted too.
            if (!configured.Contains("://", StringComparison.Ordinal))
                configured = "http://" + configured;
            if (!configured.EndsWith('/'))
                configured += "/";
            return Uri.TryCreate(configured, UriKind.Absolute, out Uri? uri) ? uri : new Uri(DefaultBaseAddress);
        }
    }

    /// <summary>
    /// True while no address is configured: only the default server is the app's own, which it may
    /// start or install. A configured server is used as it is.
    /// </summary>
    internal static bool IsDefaultAddress
        => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(BaseAddressVariable));

    /// <summary>
    /// Sends one image with <paramref name="prompt"/> to the vision model and returns its reply,
    /// asked for as JSON. Throws <see cref="InvalidOperationException"/> with the server's error.
    /// </summary>
    internal static async Task<string> AskAsync(byte[] image, string prompt, CancellationToken cancellationToken)
    {
        var request = new ChatRequest
        {
            Model = ModelName,
            Stream = false,
            KeepAlive = "10m",
            Format = "json",
            Options = new ModelOptions { Temperature = 0d, PredictTokenLimit = PredictTokenLimit },
            Messages = new List<ChatMessage>
            {
                new() { Role = "user", Content = prompt, Images = new List<string> { Convert.ToBase64String(image) } },
            },
        };
        using HttpResponseMessage response = await Http.PostAsJsonAsync(
            new Uri(BaseAddress, "api/chat"),
            request,
            ModelJsonContext.Default.ChatRequestTypeInfo,
            cancellationToken).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        ChatResponse? reply = null;
        try
        {
            reply = JsonSerializer.Deserialize(body, ModelJsonContext.Default.ChatResponseTypeInfo);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
            // A non-JSON error page: the status below says what went wrong.
        }

        if (reply?.Error is { Length: > 0 } error)
            throw new InvalidOperationException(error);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        return reply?.Message?.Content ?? string.Empty;
    }
}
