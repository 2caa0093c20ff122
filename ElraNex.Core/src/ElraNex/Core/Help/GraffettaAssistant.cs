using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ElraNex.Core.Help;

/// <summary>
/// Routes a free-text Help question through the retriever and the LLM, using the user-facing
/// language for retrieval and for the answer.
/// </summary>
public sealed class GraffettaAssistant
{
    private readonly GraffettaRetriever retriever;
    private readonly IGraffettaLlm llm;
    private IHelpEmbeddingProvider? embedder;

    /// <summary>The dedicated GeoGebra-integration manual section.</summary>
    public const string GeoGebraSectionId = "7-graphs-geogebra";

    /// <summary>Creates an assistant around a retriever and an LLM client.</summary>
    public GraffettaAssistant(GraffettaRetriever retriever, IGraffettaLlm llm)
    {
        this.retriever = retriever;
        this.llm = llm;
    }

    /// <summary>Optional vector embedder refining retrieval within the lexical pool.</summary>
    public IHelpEmbeddingProvider? Embedder { get => embedder; set => embedder = value; }

    /// <summary>The retriever over the installed manual.</summary>
    public GraffettaRetriever Retriever => retriever;

    /// <summary>
    /// Answers a question. Calculation requests are refused, and external-application questions point
    /// to the StoneMate-side section. Other questions retrieve sections, ask the LLM in <paramref name="language"/>,
    /// and return the canonical <paramref name="notFoundText"/> when the manual does not cover them.
    /// </summary>
    public async Task<GraffettaAnswer> AskAsync(string question, string language, string notFoundText,
        Action<string>? onToken = null, CancellationToken cancellationToken = default,
        string? noMathText = null, string? outOfScopeText = null,
        string? outOfScopeGeoGebraText = null, string? outOfScopeSolveText = null)
    {
        if (string.IsNullOrWhiteSpace(question))
        {
            return new GraffettaAnswer(notFoundText, Array.Empty<ManualSection>(), true);
        }

        if (IsMathSolveRequest(question))
        {
            var refusal = outOfScopeSolveText ?? noMathText ?? notFoundText;
            onToken?.Invoke(refusal);
            return new GraffettaAnswer(refusal, Array.Empty<ManualSection>(), true);
        }

        if (IsExternalAppRequest(question))
        {
            var external = retriever.Sections
                .FirstOrDefault(s => s.Id == GeoGebraSectionId || s.Id.StartsWith(GeoGebraSectionId + "#", StringComparison.Ordinal))
                ?? retriever.Sections.FirstOrDefault(s => string.IsNullOrEmpty(s.ParentTitle) && s.Id.Contains("geogebra", StringComparison.Ordinal))
                ?? retriever.Sections.FirstOrDefault(s => s.Id.Contains("geogebra", StringComparison.Ordinal));
            var text = external is null || outOfScopeGeoGebraText is null
                ? outOfScopeText ?? notFoundText
                : string.Format(CultureInfo.InvariantCulture, outOfScopeGeoGebraText, external.FullTitle);
            onToken?.Invoke(text);
            return new GraffettaAnswer(text, external is null ? Array.Empty<ManualSection>() : new[] { external }, true);
        }

        var sections = await retriever
            .RetrieveAsync(question, language, embedder, 2, cancellationToken)
            .ConfigureAwait(false);
        if (sections.Count == 0)
        {
            var text = outOfScopeText ?? notFoundText;
            onToken?.Invoke(text);
            return new GraffettaAnswer(text, Array.Empty<ManualSection>(), true);
        }

        var manualSections = sections.Select(r => r.Section).ToList();
        var haystack = string.Join("\n", manualSections.Select(s => s.FullTitle + "\n" + s.Text));
        var cross = retriever.ExpandQueryAcrossLanguages
            ? retriever.Glossary.LabelsFor(haystack, language, 40)
            : Array.Empty<(string Label, string Text)>();
        var prompt = GraffettaPromptBuilder.Build(question, manualSections, language, cross, notFoundText, "StoneMate");

        var builder = new StringBuilder();
        await foreach (var token in llm.StreamAsync(prompt, cancellationToken).ConfigureAwait(false))
        {
            builder.Append(token);
            onToken?.Invoke(token);
        }

        var answer = builder.ToString().Trim();
        if (answer.Length == 0 || IsNotFound(answer, notFoundText))
        {
            return new GraffettaAnswer(notFoundText, Array.Empty<ManualSection>(), true);
        }

        return new GraffettaAnswer(answer, manualSections, false);
    }

    /// <summary>True when the answer is the literal "not in the manual" sentence.</summary>
    public static bool IsNotFound(string answer, string notFoundText)
    {
        var normalized = Normalize(answer);
        var target = Normalize(notFoundText);
        return target.Length > 0
            && normalized.Length <= target.Length + 12
            && normalized.Contains(target, StringComparison.Ordinal);
    }

    /// <summary>True when the question asks how to use another application.</summary>
    public static bool IsExternalAppRequest(string question)
    {
        var foldedTokens = Tokens(question);
        if (!foldedTokens.Any(token => ExternalAppTokens.Contains(token, StringComparer.Ordinal)))
        {
            return false;
        }

        var foldedText = HelpTextTokenizer.RemoveDiacritics(question.ToLowerInvariant());
        var inMeans = Regex.IsMatch(foldedText, @"\b(in|su|on|en|dans|con il comando|nel)\s+(geogebra|desmos|wolfram|matlab|mathematica|photomath|symbolab)\b");
        var asksHow = foldedTokens.Any(token => UsageTokens.Contains(token, StringComparer.Ordinal));
        var stoneMateOrLiteralLanguage = foldedTokens.Any(token => StoneMateTokens.Contains(token, StringComparer.Ordinal));
        return asksHow && (inMeans || !stoneMateOrLiteralLanguage);
    }

    private static string[] Tokens(string text)
        => HelpTextTokenizer.RemoveDiacritics(text.ToLowerInvariant())
            .Split(new[] { ' ', '\t', ',', '.', '?', '!', ':', ';', '\'', '"', '(', ')', '/' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>True when the question asks for a calculation or proof.</summary>
    public static bool IsMathSolveRequest(string question)
    {
        var lower = HelpTextTokenizer.RemoveDiacritics(question.ToLowerInvariant()).Replace('’', '\'');
        var foldedTokens = Tokens(question);
        if (foldedTokens.Any(token => ActionTokens.Contains(token, StringComparer.Ordinal)))
        {
            return false;
        }

        var exercisePhrase = foldedTokens.Any(token => SolvePhraseTokens.Contains(token, StringComparer.Ordinal));
        var containsCalculusTopic = foldedTokens.Any(token => CalculusTopicTokens.Contains(token, StringComparer.Ordinal));
        var evaluationQuestion = SolveIntroductions.Any(lower.Contains);
        var equation = question.Contains('=', StringComparison.Ordinal)
            && Regex.IsMatch(lower, @"[0-9a-z)]\s*[\^*/+\-=]\s*[0-9a-z(]");
        var arithmetic = Regex.IsMatch(lower, @"\d\s*[\^*/+\-]\s*\d|[a-z]\^\d");
        return (exercisePhrase || containsCalculusTopic || evaluationQuestion || equation || (arithmetic && foldedTokens.Length <= 8));
    }

    private static readonly string[] ExternalAppTokens =
    {
        "geogebra", "desmos", "wolfram", "wolframalpha", "photomath", "matlab", "mathematica", "symbolab"
    };

    private static readonly string[] UsageTokens =
    {
        "how", "use", "using", "draw", "command", "commands", "tool", "tools", "type", "plot", "work", "works", "come",
        "usare", "uso", "usa", "utilizzare", "disegnare", "disegno", "disegna", "comando", "comandi", "strumento", "strumenti", "funziona", "fare", "faccio",
        "como", "usar", "utilizar", "dibujar", "dibujo", "comando", "herramienta", "funciona", "hacer", "hago",
        "comment", "utiliser", "dessiner", "dessine", "commande", "commandes", "outil", "fonctionne", "faire"
    };

    private static readonly string[] StoneMateTokens =
    {
        "stonemate", "import", "importa", "importare", "importo", "importar", "importer", "importe",
        "inserire", "inserisco", "insert", "insertar", "inserer", "png", "ggb",
        "foglio", "sheet", "hoja", "feuille", "grafico", "graph", "grafica", "graphique", "apro", "aprire", "open", "abrir", "ouvrir"
    };

    private static readonly string[] SolvePhraseTokens =
    {
        "solve", "solving", "calculate", "compute", "simplify", "derive", "integrate", "factor", "factorise", "factorize",
        "evaluate", "prove", "risolvi", "risolvere", "risolvo", "risolve", "calcola", "calcolare", "calcolo",
        "semplifica", "semplificare", "deriva", "scomponi", "dimostra", "dimostrare",
        "resuelve", "resolver", "resuelvo", "calcula", "calcular", "calculo", "simplifica", "simplificar", "demuestra", "demostrar",
        "resous", "resoudre", "resoud", "calcule", "calculer", "simplifie", "simplifier", "demontre", "demontrer"
    };

    private static readonly string[] CalculusTopicTokens =
    {
        "derivata", "derivate", "integrale", "integrali", "limite", "limiti", "teorema",
        "derivative", "integral", "limit", "theorem",
        "derivada", "teorema", "derivee", "integrale", "theoreme"
    };

    private static readonly string[] SolveIntroductions =
    {
        "quanto fa", "quanto vale", "quant'e", "how much is", "what is the value",
        "cuanto es", "cuanto vale", "combien fait", "combien vaut",
        "spiegami", "spiega il", "spiega la", "explain the", "explain how to solve",
        "explicame", "explica el", "explique-moi", "explique le", "soluzione di", "solution of", "solution to",
        "solucion de", "solution de", "esercizio", "exercise", "homework", "compiti", "ejercicio", "exercice", "devoir"
    };

    private static readonly string[] ActionTokens =
    {
        "write", "writing", "type", "typing", "insert", "inserting", "draw", "drawing", "plot", "enter", "import", "format", "add",
        "scrivo", "scrivere", "scrive", "scrivi", "scritto", "inserisco", "inserire", "inserisci", "digito", "digitare", "digita",
        "disegno", "disegnare", "disegna", "traccio", "tracciare", "traccia", "importo", "importare", "aggiungo", "aggiungere", "metto", "mettere",
        "escribo", "escribir", "escribe", "inserto", "insertar", "inserta", "dibujo", "dibujar", "dibuja", "trazo", "trazar", "importar", "anado", "anadir",
        "ecris", "ecrire", "ecrit", "insere", "inserer", "tape", "taper", "dessine", "dessiner", "trace", "tracer", "importer", "ajoute", "ajouter"
    };

    internal static string Normalize(string text)
        => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
