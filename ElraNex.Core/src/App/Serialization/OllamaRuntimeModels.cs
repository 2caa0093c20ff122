/*
 * Request and response shapes for listing installed models and pulling a model, bound to their
 * JSON keys by explicit property names and serialized through ModelJsonContext, which reaches
 * TagModel through TagsResponse.
 */
using System.Text.Json.Serialization;

namespace App.Serialization;

internal sealed class TagsResponse
{
    [JsonPropertyName("models")]
    public List<TagModel>? Models { get; set; }
}

internal sealed class TagModel
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("model")]
    public string? Model { get; set; }
}

internal sealed class PullRequest
{
    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [JsonPropertyName("stream")]
    public bool Stream { get; set; } = true;
}

internal sealed class PullResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Nullable, so a status without byte counts reads as null rather than zero.
    /// </summary>
    [JsonPropertyName("total")]
    public long? Total { get; set; }

    [JsonPropertyName("completed")]
    public long? Completed { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
