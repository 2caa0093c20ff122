using System.Text;
using System.Text.RegularExpressions;

namespace ElraNex.Core.Help;

/// <summary>
/// The user manual of one language, ready for Graffetta: its Markdown read into sections
/// (<c>## n. Title</c> opens a section, <c>### Title</c> a subsection of it), chunked, and indexed
/// by a <see cref="GraffettaRetriever"/>.
/// </summary>
public sealed partial class GraffettaManualIndex
{
    public GraffettaManualIndex(string language, string directory, IReadOnlyList<ManualSection> sections, UiTermGlossary glossary)
    {
        Language = language;
        Directory = directory;
        Retriever = new GraffettaRetriever(sections, glossary);
    }

    /// <summary>Language the manual is written in.</summary>
    public string Language { get; }

    /// <summary>Folder of the manual file; image file names are relative to it.</summary>
    public string Directory { get; }

    public GraffettaRetriever Retriever { get; }

    public IReadOnlyList<ManualSection> Sections => Retriever.Sections;

    /// <summary>Set once the section vectors are computed; until then retrieval is lexical only.</summary>
    public IHelpEmbeddingProvider? Embedder { get; internal set; }

    public string ImagePath(ManualImage image) => Path.GetFullPath(Path.Combine(Directory, image.FileName));

    /// <summary>Reads, chunks and indexes the Markdown manual at <paramref name="markdownPath"/>.</summary>
    public static GraffettaManualIndex Load(string markdownPath, string language, UiTermGlossary glossary)
    {
        string fullPath = Path.GetFullPath(markdownPath);
        IReadOnlyList<ManualSection> sections = ManualSectionChunker.Chunk(ParseSections(File.ReadAllText(fullPath)));
        return new GraffettaManualIndex(language, Path.GetDirectoryName(fullPath)!, sections, glossary);
    }

    /// <summary>
    /// One section per <c>##</c> heading (id <c>n-slug</c> from "n. Title") and per <c>###</c>
    /// heading (id <c>parent-slug</c>, parent title kept); text before the first <c>##</c> is the
    /// manual's preface and is left out. Images become <see cref="ManualImage"/>s of their section.
    /// </summary>
    public static IReadOnlyList<ManualSection> ParseSections(string markdown)
    {
        var sections = new List<ManualSection>();
        string? id = null, title = null, parentId = null, parentTitle = null;
        var text = new StringBuilder();
        var images = new List<ManualImage>();
        int topCount = 0;

        foreach (string rawLine in markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string line = rawLine.TrimEnd();
            Match heading = HeadingRegex().Match(line);
            if (heading.Success)
            {
                Flush();
                int level = heading.Groups["hashes"].Length;
                string headingText = EmphasisRegex().Replace(heading.Groups["text"].Value, string.Empty).Trim();
                if (level == 1)
                {
                    id = parentId = title = parentTitle = null;
                }
                else if (level == 2)
                {
                    topCount++;
                    Match numbered = NumberedRegex().Match(headingText);
                    string number = numbered.Success ? numbered.Groups["n"].Value : topCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    title = parentTitle = numbered.Success ? numbered.Groups["title"].Value : headingText;
                    id = parentId = number + "-" + Slug(title);
                }
                else if (parentId is not null)
                {
                    title = headingText;
                    id = parentId + "-" + Slug(headingText);
                }
                continue;
            }

            if (id is null || line.TrimStart().StartsWith("<!--", StringComparison.Ordinal))
                continue;

            foreach (Match image in ImageRegex().Matches(line))
            {
                images.Add(new ManualImage(image.Groups["file"].Value, image.Groups["caption"].Value, image.Groups["alt"].Value));
            }
            line = EmphasisRegex().Replace(ImageRegex().Replace(line, string.Empty), string.Empty);
            // Blank lines separate paragraphs; the chunker splits on them.
            if (line.Trim().Length == 0)
            {
                if (text.Length > 0 && text[^1] != '\n')
                    text.Append("\n\n");
                continue;
            }
            // Wrapped lines of a paragraph are joined; a list item starts a line of its own.
            if (text.Length > 0 && text[^1] != '\n' && !ListItemRegex().IsMatch(line))
                text.Append(' ');
            else if (text.Length > 0 && text[^1] != '\n')
                text.Append('\n');
            text.Append(line.Trim());
        }

        Flush();
        return sections;

        void Flush()
        {
            string body = text.ToString().Trim();
            if (id is not null && title is not null && (body.Length > 0 || images.Count > 0))
                sections.Add(new ManualSection(id, title, parentTitle ?? title, body, images.ToList()));
            text.Clear();
            images.Clear();
        }
    }

    private static string Slug(string text)
        => SlugRegex().Replace(HelpTextTokenizer.RemoveDiacritics(text.ToLowerInvariant()), "-").Trim('-');

    [GeneratedRegex(@"^(?<hashes>#{1,3})\s+(?<text>.+?)\s*#*$")]
    private static partial Regex HeadingRegex();

    [GeneratedRegex(@"^(?<n>\d+)[.)]?\s+(?<title>.+)$")]
    private static partial Regex NumberedRegex();

    [GeneratedRegex(@"!\[(?<alt>[^\]]*)\]\((?<file>[^)\s]+)(?:\s+""(?<caption>[^""]*)"")?\)")]
    private static partial Regex ImageRegex();

    [GeneratedRegex(@"^\s*([-*+]|\d+[.)])\s")]
    private static partial Regex ListItemRegex();

    [GeneratedRegex(@"\*\*|__|`")]
    private static partial Regex EmphasisRegex();

    [GeneratedRegex(@"[^a-z0-9]+")]
    private static partial Regex SlugRegex();
}
