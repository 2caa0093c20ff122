using System.Text.Json.Serialization;

namespace App.Serialization;

/// <summary>JSON for the Ollama HTTP API and the Graffetta embedding cache.</summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ChatRequest), TypeInfoPropertyName = "ChatRequestTypeInfo")]
[JsonSerializable(typeof(ChatResponse), TypeInfoPropertyName = "ChatResponseTypeInfo")]
[JsonSerializable(typeof(EmbedRequest), TypeInfoPropertyName = "EmbedRequestTypeInfo")]
[JsonSerializable(typeof(EmbedResponse), TypeInfoPropertyName = "EmbedResponseTypeInfo")]
[JsonSerializable(typeof(GraffettaEmbeddingCache), TypeInfoPropertyName = "EmbeddingCacheTypeInfo")]
[JsonSerializable(typeof(TagsResponse), TypeInfoPropertyName = "TagsResponseTypeInfo")]
[JsonSerializable(typeof(PullRequest), TypeInfoPropertyName = "PullRequestTypeInfo")]
[JsonSerializable(typeof(PullResponse), TypeInfoPropertyName = "PullResponseTypeInfo")]
internal partial class ModelJsonContext : JsonSerializerContext
{
}
