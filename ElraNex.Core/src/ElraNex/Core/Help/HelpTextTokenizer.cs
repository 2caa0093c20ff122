using System.Globalization;
using System.Text;

namespace ElraNex.Core.Help;

/// <summary>
/// Tokens for Help retrieval: lower-cased, without diacritics, without the function words of the
/// four UI languages (en, it, es, fr), each reduced by a light suffix stemmer so that "save",
/// "saved" and "saving", or "salvare" and "salvo", meet on one stem.
/// </summary>
public static class HelpTextTokenizer
{
    /// <summary>Stems keep at least this many letters.</summary>
    private const int MinStem = 3;

    /// <summary>Inflection endings of en/it/es/fr, longest first so the longest match wins.</summary>
    private static readonly string[] Suffixes =
    {
        "amente", "mente", "zioni", "zione", "ations", "ation", "iendo", "ando", "endo", "ings", "ing",
        "ados", "adas", "ado", "ada", "ato", "ata", "ati", "ate", "ito", "ita", "iti", "ite",
        "are", "ere", "ire", "ed", "es", "er", "ar", "ir", "ez", "os", "as", "s", "a", "e", "i", "o",
    };

    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        // English
        "a", "an", "the", "and", "or", "of", "to", "in", "on", "at", "by", "for", "with", "from", "into", "as",
        "is", "are", "was", "be", "it", "its", "this", "that", "these", "those", "i", "me", "my", "you", "your",
        "we", "our", "he", "she", "they", "them", "do", "does", "did", "can", "could", "how", "what", "which",
        "where", "when", "who", "why", "there", "here", "not", "no", "yes", "if", "then", "so", "but", "about",
        "all", "any", "some", "one", "will", "would", "should", "may", "have", "has", "had", "get", "want",
        // Italian
        "il", "lo", "la", "le", "gli", "un", "uno", "una", "di", "da", "del", "della", "dei", "delle", "al", "alla",
        "nel", "nella", "con", "su", "per", "tra", "fra", "che", "chi", "come", "dove", "quando", "perche", "non",
        "si", "mi", "ti", "ci", "vi", "e", "ed", "o", "ma", "se", "sono", "posso", "puo", "voglio", "questo", "quello",
        // Spanish
        "el", "los", "las", "unos", "unas", "de", "en", "con", "por", "para", "que", "como", "donde",
        "cuando", "porque", "no", "se", "lo", "mi", "tu", "y", "es", "puedo", "quiero", "este", "esta",
        // French
        "les", "une", "des", "du", "au", "aux", "et", "ou", "dans", "sur", "avec", "pour", "par", "qui",
        "quoi", "comment", "quand", "pourquoi", "ne", "pas", "je", "tu", "il", "nous", "vous", "est", "mon",
        "ma", "mes", "ce", "cette", "peux", "veux",
    };

    /// <summary>Stemmed content tokens of <paramref name="text"/>, in order, repeats kept.</summary>
    public static List<string> Tokenize(string? text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(text))
            return tokens;

        string folded = RemoveDiacritics(text.ToLowerInvariant());
        var word = new StringBuilder();
        foreach (char ch in folded.Append(' '))
        {
            if (char.IsLetterOrDigit(ch))
            {
                word.Append(ch);
                continue;
            }

            if (word.Length > 0)
            {
                string token = word.ToString();
                word.Clear();
                if (token.Length > 1 && !StopWords.Contains(token))
                    tokens.Add(Stem(token));
            }
        }

        return tokens;
    }

    /// <summary>Strips one inflection ending (en/it/es/fr) while at least three letters stay; digits are kept as they are.</summary>
    public static string Stem(string word)
    {
        string token = word.ToLowerInvariant();
        if (token.Length <= MinStem || token.Any(char.IsDigit))
            return token;

        // "copies"/"copied" → "copy", so they meet "copy".
        if ((token.EndsWith("ies", StringComparison.Ordinal) || token.EndsWith("ied", StringComparison.Ordinal))
            && token.Length - 3 >= MinStem - 1)
            return token[..^3] + "y";

        foreach (string suffix in Suffixes)
        {
            if (token.EndsWith(suffix, StringComparison.Ordinal) && token.Length - suffix.Length >= MinStem)
                return token[..^suffix.Length];
        }

        return token;
    }

    /// <summary>"più" → "piu", "fracción" → "fraccion": the text without combining marks.</summary>
    public static string RemoveDiacritics(string text)
    {
        string decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (char ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                builder.Append(ch);
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
