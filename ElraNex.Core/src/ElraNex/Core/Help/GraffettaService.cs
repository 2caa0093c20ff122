using System.Collections.Concurrent;
using ElraNex.Core.Localization;
using ElraNex.Core.Ocr;

namespace ElraNex.Core.Help;

/// <summary>
/// Graffetta as the app uses it: the manual indexes per language, the local LLM, its Ollama
/// runtime, and the section embeddings computed in the background.
/// </summary>
public sealed class GraffettaService
{
    private static readonly Lazy<GraffettaService?> instance = new(Create);

    private readonly ConcurrentDictionary<string, GraffettaManualIndex?> manuals = new(StringComparer.Ordinal);
    private readonly Func<string, string?> findManual;
    private readonly UiTermGlossary glossary;
    private int embeddingsStarted;

    internal GraffettaService(IGraffettaLlm llm, Func<string, string?> findManual, UiTermGlossary glossary)
    {
        Llm = llm;
        this.findManual = findManual;
        this.glossary = glossary;
    }

    /// <summary>The service over the installed manual, or null when no manual can be found.</summary>
    public static GraffettaService? Instance => instance.Value;

    /// <summary>The Ollama runtime holding the chat model.</summary>
    public static OllamaRuntime Runtime { get; } = new(OllamaGraffettaLlm.ModelName);

    public IGraffettaLlm Llm { get; }

    /// <summary>
    /// The manual to answer from and the language to answer in: the question's own language when it
    /// is clearly one of the UI languages, else the UI language. A language without its own manual
    /// uses the English one.
    /// </summary>
    public (GraffettaManualIndex Manual, string Language) Select(string uiLanguage, string question)
    {
        string language = DetectLanguage(question)
            ?? (AppLanguages.Supported.Contains(uiLanguage) ? uiLanguage : AppLanguages.Fallback);
        GraffettaManualIndex manual = Manual(UserManualCatalog.HtmlLanguage(language))
            ?? Manual(AppLanguages.Fallback)
            ?? throw new InvalidOperationException("The English manual is missing.");
        return (manual, language);
    }

    /// <summary>The manual index of <paramref name="language"/>, loaded once; null when that manual is not installed.</summary>
    public GraffettaManualIndex? Manual(string language)
        => manuals.GetOrAdd(language, lang => findManual(lang) is { } path ? GraffettaManualIndex.Load(path, lang, glossary) : null);

    /// <summary>
    /// Computes (or reads from the cache) the section vectors of the loaded manuals once; retrieval
    /// uses them from then on. A failed run may be started again.
    /// </summary>
    public void StartEmbeddingsInBackground()
    {
        if (Interlocked.Exchange(ref embeddingsStarted, 1) == 1)
            return;

        _ = Task.Run(async () =>
        {
            var provider = new OllamaHelpEmbeddingProvider();
            bool complete = true;
            foreach (GraffettaManualIndex manual in manuals.Values.OfType<GraffettaManualIndex>())
            {
                try
                {
                    float[][]? vectors = await OllamaHelpEmbeddingProvider.LoadOrComputeSectionVectorsAsync(
                        provider, manual.Sections, EmbeddingCachePath(manual.Language), CancellationToken.None).ConfigureAwait(false);
                    if (vectors is null)
                    {
                        complete = false;
                        continue;
                    }
                    manual.Retriever.UseVectors(provider.ModelName, vectors);
                    manual.Embedder = provider;
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
                {
                    complete = false;
                }
            }

            if (!complete)
                Interlocked.Exchange(ref embeddingsStarted, 0);
        });
    }

    private static string EmbeddingCachePath(string language)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ElraNex", $"graffetta-embeddings.{language}.json");

    private static GraffettaService? Create()
    {
        // The glossary gets every UI language so each has its curated task words.
        var catalogs = AppLanguages.Supported.ToDictionary(
            language => language, _ => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>());
        var service = new GraffettaService(new OllamaGraffettaLlm(), UserManualCatalog.FindMarkdown, new UiTermGlossary(catalogs));
        return service.Manual(AppLanguages.Fallback) is null ? null : service;
    }

    /// <summary>A UI language whose function words clearly dominate the question, else null.</summary>
    private static string? DetectLanguage(string question)
    {
        var words = HelpTextTokenizer.RemoveDiacritics(question.ToLowerInvariant())
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Trim('?', '!', '.', ',', ';', ':', '"', '\''))
            .ToHashSet(StringComparer.Ordinal);
        var hits = LanguageWords
            .Select(entry => (entry.Language, Count: entry.Words.Count(words.Contains)))
            .OrderByDescending(entry => entry.Count)
            .ToList();
        return hits[0].Count >= 2 && hits[0].Count > hits[1].Count ? hits[0].Language : null;
    }

    private static readonly (string Language, string[] Words)[] LanguageWords =
    {
        ("en", new[] { "how", "the", "do", "can", "what", "where", "is", "my", "to", "does", "which" }),
        ("it", new[] { "come", "il", "per", "dove", "posso", "cosa", "del", "nel", "si", "una", "faccio" }),
        ("es", new[] { "como", "el", "para", "donde", "puedo", "que", "del", "una", "los", "hago" }),
        ("fr", new[] { "comment", "le", "pour", "ou", "je", "peux", "est", "une", "dans", "les", "du" }),
    };
}
