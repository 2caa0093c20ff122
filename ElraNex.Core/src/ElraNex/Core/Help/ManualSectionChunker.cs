using System.Text;

namespace ElraNex.Core.Help;

/// <summary>
/// Splits long manual sections into ~450-char chunks at paragraph
/// boundaries so embeddings can match specific passages instead of being
/// diluted across walls of text.
///
/// Sections already under the soft length limit pass through unchanged.
/// </summary>
public static class ManualSectionChunker
{
    /// <summary>
    /// Sections longer than this are chunked; shorter sections are
    /// emitted as-is.
    /// </summary>
    public const int SoftMaxChars = 550;

    /// <summary>
    /// Desired chunk size after re-packing paragraphs.
    /// </summary>
    public const int TargetChars = 450;

    /// <summary>
    /// Apply chunking to each section where needed.
    /// </summary>
    public static IReadOnlyList<ManualSection> Chunk(
        IReadOnlyList<ManualSection> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);

        List<ManualSection> result = new List<ManualSection>(sections.Count * 2);
        foreach (ManualSection section in sections)
        {
            result.AddRange(ChunkSection(section));
        }
        return result;
    }

    private static IEnumerable<ManualSection> ChunkSection(ManualSection section)
    {
        // This check runs before the length check, so even a short section with two or more images
        // is split into one chunk per image.
        if (section.Images.Count > 1)
        {
            // Re-packing paragraphs by character length would break the
            // (chunk_i, image_i) correspondence. Emit each chunk and its
            // matching image 1:1 so prose and picture stay together.
            return ChunkPaired(section);
        }
        if (section.Text.Length <= SoftMaxChars)
        {
            return [section];
        }

        return ChunkLong(section);
    }

    /// <summary>
    /// Pair chunk <c>i</c> with image <c>i</c>. Ignores TargetChars on
    /// purpose so the image pairing is kept.
    /// </summary>
    private static IEnumerable<ManualSection> ChunkPaired(ManualSection section)
    {
        List<string> paragraphs = SplitParagraphs(section.Text);
        int n = section.Images.Count;
        List<string>[] groups = new List<string>[n];
        for (int g = 0; g < n; g++)
        {
            groups[g] = [];
        }
        // Put each paragraph in the bucket whose image index is closest
        // by proportion (clamped).
        if (paragraphs.Count == 0)
        {
            // No-text fallback: one chunk per image with empty text.
            for (int g = 0; g < n; g++)
            {
                ManualImage image = section.Images[g];
                yield return BuildChunk(
                    section, g, string.Empty, new[] { image });
            }
            yield break;
        }

        for (int p = 0; p < paragraphs.Count; p++)
        {
            // Buckets are proportional. With 5 paragraphs and 2 images, p=0..2 go to image 0 and
            // p=3..4 go to image 1. With fewer paragraphs than images, the later buckets stay
            // empty.
            int bucket = Math.Min(n - 1, (p * n) / paragraphs.Count);
            groups[bucket].Add(paragraphs[p]);
        }

        for (int g = 0; g < n; g++)
        {
            // Empty groups still yield a chunk, so every image keeps its own id.
            string chunkText = string.Join("\n\n", groups[g]).Trim();
            yield return BuildChunk(section, g, chunkText, new[] { section.Images[g] });
        }
    }

    private static IEnumerable<ManualSection> ChunkLong(ManualSection section)
    {
        List<string> paragraphs = SplitParagraphs(section.Text);

        // A single paragraph can't be packed at paragraph level. Fall back
        // to word boundaries within the text rather than emitting one huge
        // chunk that will dilute its own embedding.
        if (paragraphs.Count <= 1)
        {
            foreach ((int index, string chunk) in ChunkByLength(section.Text).Select((chunk, index) => (index, chunk)))
            {
                // Only the first slice carries the section's images.
                yield return BuildChunk(
                    section, index, chunk,
                    index == 0 ? section.Images : Array.Empty<ManualImage>());
            }
            yield break;
        }

        List<(string Text, List<ManualImage> Images)> chunks = [];
        StringBuilder buffer = new StringBuilder();
        bool imagesAttached = false;

        foreach (string paragraph in paragraphs)
        {
            // The +2 counts the "\n\n" separator. A 400-char buffer plus a 60-char paragraph gives
            // 462 > 450, so the buffer flushes first. A lone paragraph over 450 chars still
            // becomes one oversized chunk.
            if (buffer.Length > 0 && buffer.Length + paragraph.Length + 2 > TargetChars)
            {
                FlushChunk(ref buffer, ref imagesAttached, section, chunks);
            }

            if (buffer.Length > 0)
            {
                buffer.Append("\n\n");
            }
            buffer.Append(paragraph);
        }

        FlushChunk(ref buffer, ref imagesAttached, section, chunks);

        for (int i = 0; i < chunks.Count; i++)
        {
            yield return BuildChunk(
                section, i, chunks[i].Text, chunks[i].Images);
        }
    }

    private static List<string> SplitParagraphs(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];

        IEnumerable<string> raw = text.Split(
            new[] { "\n\n", "\n" },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return raw.Where(p => p.Length > 0).ToList();
    }

    private static IEnumerable<string> ChunkByLength(string text)
    {
        if (text.Length <= SoftMaxChars)
        {
            yield return text;
            yield break;
        }

        int idx = 0;
        while (idx < text.Length)
        {
            // A remainder of up to 550 chars is emitted whole, so the last slice can exceed
            // TargetChars.
            if (text.Length - idx <= SoftMaxChars)
            {
                yield return text[idx..].Trim();
                break;
            }

            int target = idx + TargetChars;
            // This searches positions idx+1..target backward for ' ' only. target stays inside the
            // text because more than 550 chars remain.
            int split = text.LastIndexOf(' ', target, target - idx);
            // If no space is found in the back half, or none at all (-1), the text is cut hard at
            // target, even mid-word.
            if (split <= idx + TargetChars / 2)
            {
                split = target;
            }
            yield return text[idx..split].Trim();
            idx = split;
            while (idx < text.Length && char.IsWhiteSpace(text[idx])) idx++;
        }
    }

    private static ManualSection BuildChunk(
        ManualSection section,
        int chunkIndex,
        string chunkText,
        IReadOnlyList<ManualImage> images)
    {
        // Index 0 keeps the bare id, so a one-chunk section keeps its original id. Later chunks
        // get ids like t-3-2#1.
        string chunkId = chunkIndex == 0 ? section.Id : $"{section.Id}#{chunkIndex}";
        return new ManualSection(chunkId, section.Title, section.ParentTitle, chunkText, images);
    }

    private static void FlushChunk(
        ref StringBuilder buffer,
        ref bool imagesAttached,
        ManualSection section,
        List<(string Text, List<ManualImage> Images)> chunks)
    {
        string chunkText = buffer.ToString().Trim();
        if (chunkText.Length == 0)
        {
            if (!imagesAttached || section.Images.Count == 0)
            {
                buffer.Clear();
                imagesAttached = false;
                return;
            }
        }

        // Images go only to the first flushed chunk. imagesAttached then stays true, so later
        // chunks get empty lists.
        List<ManualImage> chunkImages =
            imagesAttached || section.Images.Count == 0
                ? []
                : [.. section.Images];
        chunks.Add((chunkText, chunkImages));
        buffer.Clear();
        imagesAttached = true;
    }
}
