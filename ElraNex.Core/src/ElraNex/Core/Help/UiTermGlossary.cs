/*
 * Builds two read-only lookup tables per catalog language from string catalogs that share keys
 * across languages. The first maps local label token phrases and stemmed curated words to English
 * tokens. The second pairs English labels with their local labels. ExpandQuery turns a question
 * into a token-to-weight map and adds English tokens for local phrases it finds in the question.
 * LabelsFor picks the label pairs whose English text occurs in the given excerpts. Both return
 * nothing beyond the question's own tokens, or nothing at all, for "en" or for a language that was
 * never loaded.
 */
namespace ElraNex.Core.Help;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Literal UI-label → English token equivalences used to <b>expand</b> a user's question before the
/// lexical retrieval. The "translation gap" on English retrieval cannot be reached by matching stems
/// alone (<c>save</c> vs <c>salvare</c> share no characters), so we close it with an explicit
/// glossary — but an exact one, not a generic dictionary: each language's UI label is paired with the
/// English label stored under the same catalog key, plus a short curated list of task words.
/// </summary>
public sealed class UiTermGlossary
{
    /// <summary>
    /// Labels with more tokens than this are left out of query expansion but can still be returned
    /// by LabelsFor.
    /// </summary>
    private const int MaxLabelTokens = 4;
    /// <summary>
    /// Default cap on the number of pairs LabelsFor returns.
    /// </summary>
    private const int MaxLabels = 40;

    /// <summary>
    /// Per language, a list of (local phrase tokens, English tokens) pairs that ExpandQuery scans
    /// in order.
    /// </summary>
    private readonly Dictionary<string, List<(string[] Local, string[] English)>> expansions =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per language, label pairs deduplicated by English text, used only by LabelsFor.
    /// </summary>
    private readonly Dictionary<string, List<(string English, string Local)>> labels =
        new(StringComparer.OrdinalIgnoreCase);

    public UiTermGlossary(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> catalogs)
    {
        ArgumentNullException.ThrowIfNull(catalogs);

        // If there is no "en" catalog, an empty one is used. Then no catalog key matches, so a
        // language gets only its curated terms and an empty label list.
        catalogs.TryGetValue("en", out IReadOnlyDictionary<string, string> englishCatalog);
        englishCatalog ??= new Dictionary<string, string>();

        // The "en" catalog is processed like any other language, but its texts equal their English
        // counterparts, so it adds no expansion pairs, and both query methods skip "en".
        foreach ((string language, IReadOnlyDictionary<string, string> catalog) in catalogs)
        {
            List<(string[] Local, string[] English)> pairs = new();
            List<(string English, string Local)> languageLabels = new();

            foreach ((string key, string localText) in catalog)
            {
                // Only keys that also exist in the English catalog can be paired, so a key
                // translated in just one language is ignored.
                if (!englishCatalog.TryGetValue(key, out string englishText))
                    continue;

                string local = CleanLabel(localText);
                string english = CleanLabel(englishText);
                if (local == null || english == null)
                    continue;

                // Every cleaned pair is kept for LabelsFor, even when it is too long or too
                // similar to be used for expansion.
                languageLabels.Add((english, local));

                string[] localTokens = HelpTextTokenizer.Tokenize(local).ToArray();
                string[] englishTokens = HelpTextTokenizer.Tokenize(english).ToArray();
                // An expansion pair needs 1 to 4 local tokens and at least one English token.
                // Token sequences that are identical are dropped because they would add nothing to
                // the query.
                if (localTokens.Length > 0
                    && localTokens.Length <= MaxLabelTokens
                    && englishTokens.Length != 0
                    && !localTokens.SequenceEqual(englishTokens))
                {
                    pairs.Add((localTokens, englishTokens));
                }
            }

            // Curated pairs go through the tokenizer's Stem, so each one becomes a one-token
            // phrase. They are added only for languages present in the catalogs, after that
            // language's catalog pairs.
            foreach ((string termLanguage, string localWord, string englishWord) in CuratedTerms)
            {
                if (string.Equals(termLanguage, language, StringComparison.OrdinalIgnoreCase))
                {
                    pairs.Add((
                        new[] { HelpTextTokenizer.Stem(localWord) },
                        new[] { HelpTextTokenizer.Stem(englishWord) }));
                }
            }

            // The dictionaries ignore case, so a later catalog language that differs only in case
            // replaces the earlier one's tables.
            expansions[language] = pairs;
            // When several keys share an English text (compared ignoring case), the first local
            // label in catalog enumeration order wins.
            labels[language] = languageLabels
                .GroupBy(label => label.English, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }
    }

    /// <summary>
    /// Question tokens weighted 1, plus the English tokens of every glossary entry whose local tokens
    /// appear in the question (1 for an exact phrase, 0.6 when matched by shared prefix only).
    /// </summary>
    public Dictionary<string, double> ExpandQuery(string question, string language)
    {
        List<string> questionTokens = HelpTextTokenizer.Tokenize(question);
        Dictionary<string, double> weights = new(StringComparer.Ordinal);

        // Repeated question tokens collapse to a single entry, always with weight 1.
        foreach (string token in questionTokens)
            weights[token] = 1d;

        // English questions, and languages with no glossary, get only their own tokens back.
        if (string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
            || !expansions.TryGetValue(language, out List<(string[] Local, string[] English)> pairs))
            return weights;

        foreach ((string[] localTokens, string[] englishTokens) in pairs)
        {
            double weight = MatchWeight(questionTokens, localTokens);
            if (weight <= 0d)
                continue;

            // Math.Max keeps the highest weight. A token that is already in the question stays at
            // 1, and an exact match of 1 beats an earlier prefix-only match of 0.6.
            foreach (string token in englishTokens)
                weights[token] = Math.Max(weights.GetValueOrDefault(token), weight);
        }

        return weights;
    }

    /// <summary>English → local label pairs whose English label occurs as a whole word in the excerpts, longest first.</summary>
    public IReadOnlyList<(string English, string Local)> LabelsFor(string excerpts, string language, int max = MaxLabels)
    {
        if (string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
            || !labels.TryGetValue(language, out List<(string English, string Local)> languageLabels))
            return Array.Empty<(string English, string Local)>();

        // Labels shorter than 3 characters and labels identical to their local text (ignoring
        // case) are skipped. OrderByDescending is stable, so labels of equal length keep their
        // catalog order.
        return languageLabels
            .Where(label => label.English.Length >= 3
                            && !string.Equals(label.English, label.Local, StringComparison.OrdinalIgnoreCase)
                            && ContainsWholeWord(excerpts, label.English))
            .OrderByDescending(label => label.English.Length)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// The search is ordinal and case-sensitive. A word boundary is the edge of the string or any
    /// character that is not a letter or digit.
    /// </summary>
    private static bool ContainsWholeWord(string text, string word)
    {
        int index = 0;
        while ((index = text.IndexOf(word, index, StringComparison.Ordinal)) >= 0)
        {
            bool startsWord = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
            int end = index + word.Length;
            bool endsWord = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (startsWord & endsWord)
                return true;

            // After a failed occurrence, the search resumes at its end. For example, with "Save"
            // in "Saved Save", the hit at 0 fails because "d" follows it. The search then
            // continues from 4, finds 6, and succeeds because 10 is the end of the text.
            index = end;
        }

        return false;
    }

    /// <summary>
    /// Slides the phrase over the question one contiguous window at a time and returns the weight
    /// of the first window that matches, even if a later window would match exactly. A phrase
    /// longer than the question returns 0.
    /// </summary>
    private static double MatchWeight(List<string> questionTokens, string[] phrase)
    {
        for (int start = 0; start + phrase.Length <= questionTokens.Count; start++)
        {
            bool exact = true;
            bool matched = true;
            for (int i = 0; i < phrase.Length; i++)
            {
                string questionToken = questionTokens[start + i];
                string phraseToken = phrase[i];
                // Equal tokens keep the window exact. Any token matched only by prefix lowers the
                // whole window's weight to 0.6.
                if (questionToken == phraseToken)
                    continue;

                exact = false;
                if (!SharesLongPrefix(questionToken, phraseToken))
                {
                    matched = false;
                    break;
                }
            }

            if (matched)
                return exact ? 1d : 0.6;
        }

        return 0d;
    }

    /// <summary>
    /// The common prefix must be at least 4 characters and cover all but at most one character of
    /// the shorter token. "salva" and "salvo" pass (shorter 5, common 4). "stampa" and "stampare"
    /// pass (common 6 ≥ 5). "print" and "prime" fail (common 3).
    /// </summary>
    private static bool SharesLongPrefix(string first, string second)
    {
        int shorter = Math.Min(first.Length, second.Length);
        // Tokens shorter than 4 characters can only match exactly.
        if (shorter < 4)
            return false;

        int common = 0;
        while (common < shorter && first[common] == second[common])
            common++;

        return common >= Math.Max(4, shorter - 1);
    }

    /// <summary>
    /// A catalog text usable as a label, or <c>null</c> for placeholders, multi-line text and sentences.
    /// </summary>
    public static string CleanLabel(string value)
    {
        // Rejects blank text, text containing "{", and text spanning several lines.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('{') || value.Contains('\n'))
            return null;

        // Only the text before the first tab is kept.
        int tab = value.IndexOf('\t');
        if (tab >= 0)
            value = value.Substring(0, tab);

        // Removes underscores and ellipses, then trims outer spaces and trailing colons. For
        // example, "_Save As...:" becomes "Save As".
        value = value.Replace("_", string.Empty)
            .Replace("…", string.Empty)
            .Replace("...", string.Empty)
            .Trim()
            .TrimEnd(':')
            .Trim();

        // A label must be 2 to 40 characters long and contain fewer than 4 spaces, which rules out
        // sentences.
        if (value.Length < 2 || value.Length > 40 || value.Count(ch => ch == ' ') >= 4)
            return null;

        return value;
    }

    /// <summary>
    /// Static fields are initialized before any instance constructor runs, so the constructor can
    /// read this table even though it is declared below. Language codes are matched ignoring case,
    /// and several local words may map to the same English word.
    /// </summary>
    private static readonly (string Language, string Local, string English)[] CuratedTerms =
    {
        ("it", "salvare", "save"),
        ("it", "salvo", "save"),
        ("it", "aprire", "open"),
        ("it", "apro", "open"),
        ("it", "stampare", "print"),
        ("it", "stampa", "print"),
        ("it", "esportare", "export"),
        ("it", "esporto", "export"),
        ("it", "cancellare", "delete"),
        ("it", "eliminare", "delete"),
        ("it", "disegnare", "draw"),
        ("it", "disegno", "draw"),
        ("it", "grafico", "graph"),
        ("it", "foglio", "sheet"),
        ("it", "scorciatoia", "shortcut"),
        ("it", "scorciatoie", "shortcut"),
        ("it", "tasti", "key"),
        ("it", "tasto", "key"),
        ("it", "lingua", "language"),
        ("it", "frazione", "fraction"),
        ("it", "radice", "root"),
        ("it", "segno", "sign"),
        ("it", "segni", "sign"),
        ("it", "immagine", "image"),
        ("it", "foto", "photo"),
        ("it", "schermo", "screen"),
        ("it", "testo", "text"),
        ("it", "carattere", "font"),
        ("it", "caratteri", "font"),
        ("it", "pagina", "page"),
        ("it", "pagine", "page"),
        ("it", "riga", "line"),
        ("it", "righe", "line"),
        ("it", "piano", "plane"),
        ("it", "cartesiano", "cartesian"),
        ("it", "punto", "point"),
        ("it", "punti", "point"),
        ("it", "intersezione", "intersection"),
        ("it", "intersezioni", "intersection"),
        ("it", "parabola", "parabola"),
        ("it", "retta", "line"),
        ("it", "vettore", "vector"),
        ("it", "modello", "template"),
        ("it", "modelli", "template"),
        ("it", "formulario", "formulary"),
        ("it", "copiare", "copy"),
        ("it", "incollare", "paste"),
        ("it", "annullare", "undo"),
        ("it", "ingrandire", "zoom"),
        ("it", "rimpicciolire", "zoom"),
        ("it", "potenza", "power"),
        ("it", "esponente", "exponent"),
        ("it", "pedice", "subscript"),
        ("it", "matrice", "matrix"),
        ("it", "funziona", "work"),
        ("it", "errore", "wrong"),
        ("it", "problema", "wrong"),
        ("it", "nome", "name"),
        ("it", "titolo", "title"),
        ("it", "documento", "document"),
        ("it", "file", "file"),
        ("it", "word", "word"),
        ("it", "riconoscere", "recognition"),
        ("it", "riconoscimento", "recognition"),
        ("it", "greco", "greek"),
        ("it", "grassetto", "bold"),
        ("it", "corsivo", "italic"),
        ("it", "sottolineato", "underline"),
        ("it", "chimica", "chemistry"),
        ("it", "orbitale", "orbital"),
        ("it", "orbitali", "orbital"),
        ("it", "equilibrio", "equilibrium"),
        ("it", "precipitato", "precipitate"),
        ("it", "tratteggiata", "dashed"),
        ("it", "tratteggiato", "dashed"),
        ("it", "grossetta", "thick"),
        ("it", "premium", "premium"),
        ("it", "edizione", "edition"),
        ("es", "guardar", "save"),
        ("es", "abrir", "open"),
        ("es", "imprimir", "print"),
        ("es", "exportar", "export"),
        ("es", "borrar", "delete"),
        ("es", "dibujar", "draw"),
        ("es", "grafico", "graph"),
        ("es", "hoja", "sheet"),
        ("es", "atajo", "shortcut"),
        ("es", "atajos", "shortcut"),
        ("es", "idioma", "language"),
        ("es", "fraccion", "fraction"),
        ("es", "raiz", "root"),
        ("es", "signo", "sign"),
        ("es", "imagen", "image"),
        ("es", "foto", "photo"),
        ("es", "pantalla", "screen"),
        ("es", "texto", "text"),
        ("es", "plantilla", "template"),
        ("es", "plano", "plane"),
        ("es", "punto", "point"),
        ("fr", "enregistrer", "save"),
        ("fr", "ouvrir", "open"),
        ("fr", "imprimer", "print"),
        ("fr", "exporter", "export"),
        ("fr", "supprimer", "delete"),
        ("fr", "dessiner", "draw"),
        ("fr", "graphique", "graph"),
        ("fr", "feuille", "sheet"),
        ("fr", "raccourci", "shortcut"),
        ("fr", "raccourcis", "shortcut"),
        ("fr", "langue", "language"),
        ("fr", "fraction", "fraction"),
        ("fr", "racine", "root"),
        ("fr", "signe", "sign"),
        ("fr", "image", "image"),
        ("fr", "photo", "photo"),
        ("fr", "ecran", "screen"),
        ("fr", "texte", "text"),
        ("fr", "modele", "template"),
        ("fr", "plan", "plane"),
        ("fr", "point", "point"),
    };
}
