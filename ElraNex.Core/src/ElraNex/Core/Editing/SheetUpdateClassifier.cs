using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

/// <summary>
/// Compares the lines the sheet shows with the editor's document after a change, so the view can
/// update only what changed.
/// </summary>
public static class SheetUpdateClassifier
{
    /// <param name="documentReplaced">The editor now holds another document instance.</param>
    /// <param name="shownLines">The lines the sheet showed before the change.</param>
    /// <param name="documentLines">The document's lines now.</param>
    public static SheetUpdateKind Classify(
        bool documentReplaced,
        int previousActiveIndex,
        int previousLineCount,
        int activeIndex,
        int lineCount,
        IReadOnlyList<DocumentLine> shownLines,
        IReadOnlyList<DocumentLine> documentLines)
    {
        if (documentReplaced || shownLines.Count != previousLineCount || documentLines.Count != lineCount)
            return SheetUpdateKind.FullRefresh;

        if (lineCount == previousLineCount)
        {
            var mismatches = 0;
            var mismatchIndex = -1;
            for (var i = 0; i < lineCount; i++)
            {
                if (!ReferenceEquals(shownLines[i], documentLines[i]))
                {
                    mismatches++;
                    mismatchIndex = i;
                }
            }

            if (mismatches == 0)
                return activeIndex == previousActiveIndex ? SheetUpdateKind.SameLineIdentity : SheetUpdateKind.CaretOnly;

            // One replaced line instance is an in-place update only when it is the active line.
            return mismatches == 1 && mismatchIndex == activeIndex && activeIndex == previousActiveIndex
                ? SheetUpdateKind.SameLineIdentity
                : SheetUpdateKind.FullRefresh;
        }

        return Math.Abs(lineCount - previousLineCount) == 1 ? SheetUpdateKind.StructureChanged : SheetUpdateKind.FullRefresh;
    }

    /// <summary>True when both lists hold the same line instances in the same order.</summary>
    public static bool SameLineIdentitySequence(IReadOnlyList<DocumentLine> shownLines, IReadOnlyList<DocumentLine> documentLines)
    {
        if (shownLines.Count != documentLines.Count)
            return false;
        for (var i = 0; i < shownLines.Count; i++)
        {
            if (!ReferenceEquals(shownLines[i], documentLines[i]))
                return false;
        }

        return true;
    }
}
