using System.Text;

namespace ElraNex.Core.Help;

/// <summary>The chat prompt: system rules and the user part (manual chunks + labels + question).</summary>
public sealed record GraffettaPrompt(string System, string User)
{
}

/// <summary>
/// Builds one system/user prompt pair. notFoundText is placed both in the rules and in the closing
/// instruction, so the fallback reply is asked for twice.
/// </summary>
public static class GraffettaPromptBuilder
{
    /// <summary>
    /// Longer excerpts are cut: a 2500-character section becomes its first 1800 characters plus
    /// "…".
    /// </summary>
    public const int MaxExcerptChars = 1800;

    /// <summary>Language name used in the prompt for a language code.</summary>
    public static string LanguageName(string language) => language switch
    {
        "it" => "Italian",
        "es" => "Spanish",
        "fr" => "French",
        _ => "English",
    };

    public static GraffettaPrompt Build(
        string question,
        IReadOnlyList<ManualSection> sections,
        string language,
        IReadOnlyList<(string English, string Translation)> labels,
        string notFoundText,
        string productName = "StoneMate")
    {
        string systemLanguage = LanguageName(language);
        var rules = new StringBuilder()
            .Append("You are Mate, the help assistant of the ")
            .Append(productName)
            .Append(" math editor. ")
            .Append(productName)
            .Append(" lets students write math; it never solves math.\n")
            .Append("Rules:\n")
            .Append("- Answer ONLY using the manual excerpts given by the user. Never use outside knowledge. Never invent features, menus or keys.\n")
            .Append("- You only know the ")
            .Append(productName)
            .Append(" manual. Never give instructions for GeoGebra or any other software; ")
            .Append("you may only describe what the excerpts say about ")
            .Append(productName)
            .Append(".\n")
            .Append("- Write in ").Append(systemLanguage).Append(", 2 to 4 short sentences.\n")
            .Append("- When you name a menu, button or setting, use the exact ").Append(systemLanguage).Append(" label from the label list.\n")
            .Append("- Never solve, compute, simplify or explain math (exercises, equations, derivatives, theorems), even if asked; ")
            .Append("only explain how to use ").Append(productName).Append("'s features (writing formulas, drawing, importing graphs).\n")
            .Append("- You cannot act on the user's document: only explain how to do things.\n")
            .Append("- If the excerpts do not contain the answer, do not guess: reply exactly with this sentence and nothing else: ")
            .Append(notFoundText).ToString();

        // For a non-English question the candidates are ordered from the longest: a long
        // sentence-level translation ("drag to compare two areas" → trascina per confrontare due aree) is replaced
        // before its words, so that it is not broken into pieces.
        List<(string English, string Translation)> ordered = language == "en"
            ? new()
            : labels
                .Where(label => label.English.Length >= 3 && !string.Equals(label.English, label.Translation, StringComparison.Ordinal))
                .OrderByDescending(label => label.English.Length)
                .ToList();

        var excerpts = new StringBuilder();
        excerpts.Append("Manual excerpts:\n");
        for (int index = 0; index < sections.Count; index++)
        {
            ManualSection section = sections[index];
            string text = section.Text.Length > MaxExcerptChars
                ? section.Text[..MaxExcerptChars] + "…"
                : section.Text;
            if (language != "en")
            {
                // The manual is English: when the reply is requested in another language, the keys that
                // the manual writes in English (the app's own labels) are rendered as the app writes them in that language,
                // so that the answer mixes nothing.
                text = ApplySubstitutions(text, ordered);
            }
            // Excerpts are numbered from 1 in the order the sections were passed in, each header
            // being "[n] " followed by the section's full title.
            excerpts.Append('[').Append(index + 1).Append("] ").Append(section.FullTitle).Append('\n')
                   .Append(text).Append("\n\n");
        }

        // With no labels the whole block is left out. Otherwise every label is listed, including
        // those too short or unchanged to be substituted.
        if (labels.Count > 0)
        {
            excerpts.Append("Labels (English in manual = ").Append(systemLanguage).Append(" in the app):\n");
            foreach ((string english, string translated) in labels)
            {
                excerpts.Append(english).Append(" = ").Append(translated).Append('\n');
            }
            excerpts.Append('\n');
        }

        // A constant footer that repeats the language lock and the subject lock, so that the answer keeps
        // to the requested language and gives no GeoGebra instructions.
        excerpts.Append("Question: ").Append(question.Trim()).Append('\n')
               .Append("Answer in ").Append(systemLanguage)
               .Append(", 2-4 sentences, only with facts from the excerpts above (never instructions for other software), ")
               .Append("using the ").Append(systemLanguage).Append(" labels. If the excerpts do not explain it, reply: ")
               .Append(notFoundText).Append('\n')
               .Append("Answer:");

        return new GraffettaPrompt(rules, excerpts.ToString());
    }

    /// <summary>
    /// Replaces every English term of the app present in the text with its translation in the requested language.
    /// </summary>
    /// <remarks>
    /// Boundary-delimited replacement (the English word must not be preceded or followed by a letter or a digit,
    /// case-sensitive): "zoom" is translated without touching "Zoom in" or the tool title of "Zoom tool", which have their own entries.
    /// </remarks>
    internal static string ApplySubstitutions(string text, IReadOnlyList<(string English, string Translated)> substitutions)
    {
        // Replacements run in list order over the already-replaced text, so a translation inserted
        // earlier can still be matched by a later, shorter English key. Build passes the keys
        // longest first.
        foreach ((string english, string translated) in substitutions)
        {
            text = System.Text.RegularExpressions.Regex.Replace(
                text,
                "(?<![\\p{L}\\p{N}])" + System.Text.RegularExpressions.Regex.Escape(english) + "(?![\\p{L}\\p{N}])",
                translated.Replace("$", "$$", StringComparison.Ordinal),
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
        return text;
    }
}
