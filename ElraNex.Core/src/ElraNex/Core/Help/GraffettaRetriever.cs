namespace ElraNex.Core.Help;

/// <summary>
/// Finds the manual sections that answer a question: BM25 over the sections, with the question
/// expanded from the UI language into the manual's English through the glossary. When section
/// vectors and a matching embedder are there, the lexical pool is re-ranked by meaning as well.
/// Sections without any lexical match are never returned.
/// </summary>
public sealed class GraffettaRetriever
{
    /// <summary>How many lexical hits per requested section the embeddings may re-rank.</summary>
    private const int PoolFactor = 4;

    private readonly Bm25Index index;
    private float[][]? sectionVectors;
    private string? vectorsModel;

    public GraffettaRetriever(IReadOnlyList<ManualSection> sections, UiTermGlossary glossary)
    {
        index = new Bm25Index(sections);
        Glossary = glossary;
    }

    public IReadOnlyList<ManualSection> Sections => index.Sections;

    /// <summary>Questions are always expanded with the glossary's English terms (and answers get its labels).</summary>
    public bool ExpandQueryAcrossLanguages => true;

    public UiTermGlossary Glossary { get; }

    /// <summary>The text a section is embedded as: its full title, its text and its image captions.</summary>
    public static string EmbeddingText(ManualSection section)
        => string.Join("\n", new[] { section.FullTitle, section.Text }.Concat(section.Images.Select(i => i.Caption))
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>Section vectors in <see cref="Sections"/> order, made by <paramref name="model"/>.</summary>
    public void UseVectors(string model, float[][] vectors)
    {
        if (vectors.Length != Sections.Count)
            throw new ArgumentException("One vector per section is needed.", nameof(vectors));
        vectorsModel = model;
        sectionVectors = vectors;
    }

    /// <summary>The best <paramref name="topK"/> sections with a lexical match, best first.</summary>
    public async Task<IReadOnlyList<RetrievedSection>> RetrieveAsync(
        string question, string language, IHelpEmbeddingProvider? embedder, int topK, CancellationToken cancellationToken)
    {
        double[] scores = index.Score(Glossary.ExpandQuery(question, language));
        List<int> pool = Enumerable.Range(0, scores.Length)
            .Where(i => scores[i] > 0)
            .OrderByDescending(i => scores[i])
            .Take(Math.Max(1, topK) * PoolFactor)
            .ToList();
        if (pool.Count == 0)
            return Array.Empty<RetrievedSection>();

        double best = scores[pool[0]];
        var ranked = pool.Select(i => (Index: i, Score: scores[i] / best)).ToList();
        if (embedder is not null && sectionVectors is not null && vectorsModel == embedder.ModelName
            && await EmbedQuestionAsync(embedder, question, cancellationToken).ConfigureAwait(false) is { } query)
        {
            // Half lexical (relative to the best hit), half cosine similarity.
            ranked = ranked.Select(r => (r.Index, 0.5 * r.Score + 0.5 * Math.Max(0, Cosine(query, sectionVectors[r.Index])))).ToList();
        }

        return ranked
            .OrderByDescending(r => r.Score)
            .Take(topK)
            .Select(r => new RetrievedSection(Sections[r.Index], r.Score))
            .ToList();
    }

    private static async Task<float[]?> EmbedQuestionAsync(IHelpEmbeddingProvider embedder, string question, CancellationToken cancellationToken)
    {
        try
        {
            float[][]? vectors = await embedder.EmbedAsync(new[] { question }, cancellationToken).ConfigureAwait(false);
            return vectors is { Length: 1 } ? vectors[0] : null;
        }
        catch (HttpRequestException)
        {
            // No embeddings: the lexical order stands.
            return null;
        }
    }

    private static double Cosine(float[] a, float[] b)
    {
        if (a.Length != b.Length)
            return 0;
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }
        return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
    }
}
