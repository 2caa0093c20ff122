namespace App.Serialization;

using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;

/// <summary>
/// Represents an immutable snapshot of a <see cref="FormulaEditor" />.
/// </summary>
internal sealed class FormulaSnapshot
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FormulaSnapshot" /> class.
    /// </summary>
    /// <param name="editDocumentSnapshot">The serialized edit-document snapshot.</param>
    /// <param name="activeLineIndex">The active line index.</param>
    /// <param name="textCaretIndex">The text caret index.</param>
    /// <param name="activeStructurePath">The active structure path.</param>
    /// <param name="activeStructureCaretIndex">The active structure caret index.</param>
    /// <param name="pendingTextStyle">The pending text-run style state.</param>
    public FormulaSnapshot(
        byte[] editDocumentSnapshot,
        int activeLineIndex,
        int textCaretIndex,
        int[] activeStructurePath,
        int activeStructureCaretIndex,
        TextRunStyle pendingTextStyle)
    {
        // The arrays are kept as passed, not copied, so callers must not change them after
        // construction.
        Bytes = editDocumentSnapshot;
        LineIndex = activeLineIndex;
        TextCaretIndex = textCaretIndex;
        CaretPath = activeStructurePath;
        CaretSlotIndex = activeStructureCaretIndex;
        Style = pendingTextStyle;
    }

    /// <summary>
    /// Gets the serialized edit-document snapshot.
    /// </summary>
    public byte[] Bytes { get; }

    /// <summary>
    /// Gets the active line index.
    /// </summary>
    public int LineIndex { get; }

    /// <summary>
    /// Gets the text caret index.
    /// </summary>
    public int TextCaretIndex { get; }

    /// <summary>
    /// Gets the active structure path.
    /// </summary>
    public int[] CaretPath { get; }

    /// <summary>
    /// Gets the active structure caret index.
    /// </summary>
    public int CaretSlotIndex { get; }

    /// <summary>
    /// Gets the pending text-run style state.
    /// </summary>
    public TextRunStyle Style { get; }

    /// <summary>
    /// Captures a snapshot from the supplied editor.
    /// </summary>
    /// <param name="editor">The editor instance to capture.</param>
    /// <returns>The immutable snapshot.</returns>
    public static FormulaSnapshot Capture(FormulaEditor editor)
    {
        var snapshot = ElraNexDocumentSerializer.ToBytes(editor.Document);
        DocumentLine activeLine = editor.Document.ActiveLine;
        // Defaults for a non-formula active line: an empty path and slot index 0, which
        // PathToCaret maps to the root row.
        var activeStructurePath = Array.Empty<int>();
        var activeStructureCaretIndex = 0;
        if (activeLine.IsFormula)
        {
            // The structure path only applies inside a formula line; for text lines,
            // TextCaretIndex alone describes the caret.
            activeStructurePath = CaretPaths.CaretToPath(activeLine.Content, editor.Caret);
            activeStructureCaretIndex = editor.Caret.Index;
        }

        TextRunStyle pendingTextStyle = editor.PendingTextStyle;
        // The pending style is rebuilt from its Bold, Italic and Underline flags, so the snapshot
        // holds its own instance with just those values.
        return new FormulaSnapshot(
            snapshot,
            editor.Document.ActiveLineIndex,
            editor.TextCaretIndex,
            activeStructurePath,
            activeStructureCaretIndex,
            new TextRunStyle
            {
                Bold = pendingTextStyle.Bold,
                Italic = pendingTextStyle.Italic,
                Underline = pendingTextStyle.Underline,
            });
    }
}
