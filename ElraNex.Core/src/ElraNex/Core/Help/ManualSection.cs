namespace ElraNex.Core.Help;

/// <summary>
/// One logical unit of the manual: a top-level section or, after
/// <see cref="ManualSectionChunker"/> has run, a slice of one.
///
/// Fields:
/// <c>Id</c> — stable anchor id. Chunks after the first one of a section
/// share the base id and carry a <c>#N</c> suffix (e.g. <c>t-3-2#1</c>).
/// <c>Title</c> — heading as it appears in the manual body (may equal
/// <see cref="ParentTitle"/>).
/// <c>ParentTitle</c> — top-level section title this chunk belongs to.
/// <c>Text</c> — body text for embedding and snippet rendering.
/// <c>Images</c> — images anchored to this chunk.
/// </summary>
public sealed record ManualSection(
    string Id,
    string Title,
    string ParentTitle,
    string Text,
    IReadOnlyList<ManualImage> Images)
{
    /// <summary>
    /// Display form of the title, prefixed with the parent title.
    /// Returns the bare <see cref="Title"/> when it already matches
    /// <see cref="ParentTitle"/> or there is no parent title.
    /// </summary>
    public string FullTitle
    {
        get
        {
            // string.Equals here is ordinal and case-sensitive, so a Title of "Setup" under a
            // ParentTitle of "SETUP" still gets the prefix.
            if (!string.IsNullOrEmpty(ParentTitle) && !string.Equals(ParentTitle, Title))
            {
                // For example, ParentTitle "Export" with Title "PDF" displays as "Export › PDF".
                return $"{ParentTitle} › {Title}";
            }
            return Title;
        }
    }
}
