using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElraNex.Core.Help;

/// <summary>
/// Produces embedding vectors for Help/Graffetta text.
/// </summary>
/// <remarks>
/// <para>
/// Implementations document what device they run on. Throughout the
/// offline/online split no image is ever sent anywhere: screen captures stay
/// on the client and only semantic text — excerpts and queries — may leave
/// the device.
/// </para>
/// <para>
/// A provider also owns which task each of its inputs is encoded for.
/// E5-family models expect a <c>"query: "</c> or <c>"passage: "</c> prefix
/// on every input; that belongs in the provider, not in callers, so two
/// providers wrapping the same model cannot silently disagree about it.
/// </para>
/// </remarks>
public interface IHelpEmbeddingProvider
{
    /// <summary>
    /// Identifies the embedding model a cached vector was produced by. An
    /// index entry only matches a query vector when these agree.
    /// </summary>
    string ModelName { get; }

    /// <summary>
    /// Embeds <paramref name="texts"/> as asymmetric-retrieval queries
    /// (the <c>query:</c> side). One vector per input, in order.
    /// </summary>
    Task<float[][]?> EmbedAsync(
        IReadOnlyList<string> texts,
        CancellationToken cancellationToken);
}
