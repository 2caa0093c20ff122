namespace ElraNex.Core.Help;

/// <summary>Asking a manual through an <see cref="IGraffettaLlm"/>.</summary>
public static class GraffettaLlmExtensions
{
    /// <summary>
    /// Answers <paramref name="question"/> from <paramref name="manual"/> in
    /// <paramref name="language"/>. <paramref name="body"/> looks up the assistant's fixed replies
    /// (Graffetta.NoMath, .OutOfScope, .OutOfScopeGeoGebra, .OutOfScopeSolve) in that language, and
    /// <paramref name="title"/> the names of the answer's sections (Manual.&lt;section id&gt;); a
    /// lookup that gives back its key keeps the default (the not-found text, the manual's heading).
    /// </summary>
    public static async Task<GraffettaAnswer> AskAsync(
        this IGraffettaLlm llm,
        GraffettaManualIndex manual,
        string language,
        Func<string, string> title,
        Func<string, string> body,
        string question,
        string notFoundText,
        CancellationToken cancellationToken)
    {
        var assistant = new GraffettaAssistant(manual.Retriever, llm) { Embedder = manual.Embedder };
        GraffettaAnswer answer = await assistant.AskAsync(
            question, language, notFoundText, null, cancellationToken,
            noMathText: Lookup(body, "Graffetta.NoMath"),
            outOfScopeText: Lookup(body, "Graffetta.OutOfScope"),
            outOfScopeGeoGebraText: Lookup(body, "Graffetta.OutOfScopeGeoGebra"),
            outOfScopeSolveText: Lookup(body, "Graffetta.OutOfScopeSolve")).ConfigureAwait(false);

        var sections = answer.Sections
            .Select(section => Lookup(title, "Manual." + section.Id.Split('#')[0]) is { } name ? section with { Title = name } : section)
            .ToList();
        return answer with { Sections = sections };
    }

    private static string? Lookup(Func<string, string> lookup, string key)
        => lookup(key) is { } text && !string.IsNullOrWhiteSpace(text) && text != key ? text : null;
}
