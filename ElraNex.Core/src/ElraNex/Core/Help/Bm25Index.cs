/*
 * Ranks manual sections against weighted query terms with BM25. The constructor tokenizes each
 * section once into per-section term counts, lengths and per-term section counts. Score reads only
 * these tables and returns scores in Sections order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraNex.Core.Help;

/// <summary>
/// BM25 index over <see cref="ManualSection"/> content. Scoring covers the section text and
/// image captions. Title tokens get a small boost: they are counted three times.
/// </summary>
public sealed class Bm25Index
{
    private const double K1 = 1.4;
    private const double B = 0.75;
    private const int TitleBoost = 3;

    private readonly IReadOnlyList<ManualSection> sections;
    private readonly List<Dictionary<string, int>> termFreq = new();   // per section
    private readonly List<int> docLength = new();                       // per section
    private readonly Dictionary<string, int> docFreq = new();           // across sections

    public Bm25Index(IReadOnlyList<ManualSection> sections, Func<string, string>? extraStem = null)
    {
        this.sections = sections;

        foreach (var section in sections)
        {
            var tokens = new List<string>();
            // Parent title words get the same boost as the title.
            var titleTokens = HelpTextTokenizer.Tokenize(section.Title + " " + section.ParentTitle);
            for (var b = 0; b < TitleBoost; b++) tokens.AddRange(titleTokens);
            tokens.AddRange(HelpTextTokenizer.Tokenize(section.Text));
            foreach (var image in section.Images) tokens.AddRange(HelpTextTokenizer.Tokenize(image.Caption));
            // Every token is stemmed, so query terms must be stemmed the same way to match.
            if (extraStem != null) tokens = tokens.Select(extraStem).ToList();

            var freq = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var token in tokens) freq[token] = freq.GetValueOrDefault(token) + 1;
            // Each distinct term counts once per section, however often it repeats.
            foreach (var token in freq.Keys) docFreq[token] = docFreq.GetValueOrDefault(token) + 1;
            termFreq.Add(freq);
            docLength.Add(tokens.Count);
        }

        // The floor of 1 keeps the length ratio in Score finite when there are no sections or all
        // are empty.
        AverageLength = docLength.Count == 0 ? 1 : Math.Max(1, docLength.Average());
    }

    public IReadOnlyList<ManualSection> Sections => sections;

    private double AverageLength { get; }

    /// <summary>BM25 score for each section given weighted query terms (term → weight).</summary>
    public double[] Score(IReadOnlyDictionary<string, double> weightedTerms)
    {
        var scores = new double[Sections.Count];
        var n = Sections.Count;

        foreach (var (term, weight) in weightedTerms)
        {
            if (!docFreq.TryGetValue(term, out var df)) continue;
            // The added 1 keeps idf positive even for a term in every section; n = 10 and df = 2
            // give ln(1 + 8.5/2.5) ≈ 1.48.
            var idf = Math.Log(1 + (n - df + 0.5) / (df + 0.5));

            for (var i = 0; i < n; i++)
            {
                if (!termFreq[i].TryGetValue(term, out var f)) continue;
                // For a section of average length with f = 1, norm = 2.4/2.4 = 1; as f grows, norm
                // saturates toward 2.4.
                var norm = f * (K1 + 1) / (f + K1 * (1 - B + B * docLength[i] / AverageLength));
                scores[i] += weight * idf * norm;
            }
        }

        return scores;
    }

    /// <summary>
    /// Looks up the same keys Score uses, which are stemmed if extraStem was given.
    /// </summary>
    public bool ContainsTerm(string term) => docFreq.ContainsKey(term);
}
