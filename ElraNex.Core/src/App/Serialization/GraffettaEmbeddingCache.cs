namespace App.Serialization;

/// <summary>The manual's section vectors on disk, valid while model and text hash agree.</summary>
internal sealed class GraffettaEmbeddingCache
{
    public string Model { get; set; } = string.Empty;

    /// <summary>SHA-256 of the embedded texts.</summary>
    public string Hash { get; set; } = string.Empty;

    public List<float[]> Vectors { get; set; } = new();
}
