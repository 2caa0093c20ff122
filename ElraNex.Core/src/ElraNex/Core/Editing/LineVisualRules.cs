using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

/// <summary>What the sheet draws for a line.</summary>
public static class LineVisualRules
{
    /// <summary>
    /// A formula renderer is shown for formula lines, except a line that only carries a graph
    /// (the graph is drawn instead); never for text and separators.
    /// </summary>
    public static bool ShouldShowFormulaRenderer(DocumentLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (line.IsText || line.IsSeparator)
            return false;
        return line.Graph is null || !line.Content.IsEmpty;
    }
}
