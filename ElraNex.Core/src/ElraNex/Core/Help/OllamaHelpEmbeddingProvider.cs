/*
 * Turns manual sections into embedding vectors by posting their texts to Ollama's embed endpoint,
 * and keeps the result in a JSON file on disk. EmbedAsync sends one request and returns null on an
 * HTTP error status or when the reply's vector count differs from the number of texts sent.
 * LoadOrComputeSectionVectorsAsync first tries the cache, keyed by model name plus a SHA-256 of
 * the embedding texts. On a miss it embeds in batches of eight, returns null if any batch fails,
 * and then writes the cache best effort.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Serialization;
using ElraNex.Core.Ocr;

namespace ElraNex.Core.Help;

/// <summary>
/// Embeddings through Ollama's <c>/api/embed</c> with BAAI/bge-m3,
/// with no fallback: if Ollama/bge-m3 is unavailable, no vectors are returned.
/// </summary>
public sealed class OllamaHelpEmbeddingProvider : IHelpEmbeddingProvider
{
    public const string DefaultModel = "bge-m3";

    /// <summary>
    /// One static client is shared by every instance, and the five-minute timeout applies to each
    /// embed request.
    /// </summary>
    private static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    public string ModelName { get; init; }

    public OllamaHelpEmbeddingProvider()
    {
        string? configured = Environment.GetEnvironmentVariable("MATSTONE_GRAFFETTA_EMBED_MODEL")?.Trim();
        // A variable that is unset, empty or only whitespace falls back to DefaultModel, because
        // the trimmed value must have at least one character.
        ModelName = configured is { Length: > 0 } setting ? setting : DefaultModel;
    }

    public async Task<float[][]?> EmbedAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken)
    {
        var request = new EmbedRequest { Model = ModelName, Input = texts.ToList() };
        using HttpResponseMessage response = await http.PostAsJsonAsync(
            new Uri(OllamaFormulaOcr.BaseAddress, "api/embed"),
            request,
            ModelJsonContext.Default.EmbedRequestTypeInfo,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        EmbedResponse? reply = await response.Content.ReadFromJsonAsync(
            ModelJsonContext.Default.EmbedResponseTypeInfo, cancellationToken).ConfigureAwait(false);
        List<float[]>? vectors = reply?.Embeddings;
        // A reply with a different number of vectors than texts counts as failure, so callers can
        // pair vectors with inputs by index.
        return vectors is not null && vectors.Count == texts.Count ? vectors.ToArray() : null;
    }

    /// <remarks>
    /// The cache key is model + manual text, so changing one invalidates it.
    /// </remarks>
    public static async Task<float[][]?> LoadOrComputeSectionVectorsAsync(
        IHelpEmbeddingProvider provider, IReadOnlyList<ManualSection> sections, string cachePath, CancellationToken cancellationToken)
    {
        var inputs = sections.Select(GraffettaRetriever.EmbeddingText).ToList();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u0001", inputs))));

        try
        {
            if (File.Exists(cachePath))
            {
                GraffettaEmbeddingCache? cached = JsonSerializer.Deserialize(
                    await File.ReadAllTextAsync(cachePath, cancellationToken).ConfigureAwait(false),
                    ModelJsonContext.Default.EmbeddingCacheTypeInfo);
                // The count check rejects a cache whose vectors cannot be paired one to one with
                // the current sections.
                if (cached is not null
                    && cached.Model == provider.ModelName
                    && cached.Hash == hash
                    && cached.Vectors.Count == inputs.Count)
                {
                    return cached.Vectors.ToArray();
                }
            }
        }
        catch (Exception cacheError) when (cacheError is IOException or JsonException or UnauthorizedAccessException)
        {
            // A damaged cache file: recompute it.
        }

        const int Batch = 8;
        var vectors = new List<float[]>();
        // With 20 sections the loop sends batches of 8, 8 and 4; one null batch aborts the whole
        // run, so no partial list is returned or cached.
        for (int start = 0; start < inputs.Count; start += Batch)
        {
            float[][]? part = await provider.EmbedAsync(inputs.Skip(start).Take(Batch).ToList(), cancellationToken)
                .ConfigureAwait(false);
            if (part is null)
            {
                return null;
            }
            vectors.AddRange(part);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            string json = JsonSerializer.Serialize(
                new GraffettaEmbeddingCache { Model = provider.ModelName, Hash = hash, Vectors = vectors },
                ModelJsonContext.Default.EmbeddingCacheTypeInfo);
            await File.WriteAllTextAsync(cachePath, json, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception writeError) when (writeError is IOException or UnauthorizedAccessException)
        {
            // Best effort cache: if it cannot be written, stay running without persistence.
        }
        // The vectors are returned even when the cache write failed.
        return vectors.ToArray();
    }
}
