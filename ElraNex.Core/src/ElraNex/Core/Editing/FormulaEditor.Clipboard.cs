using System.Diagnostics.CodeAnalysis;
using ElraNex.Core.Export;
using ElraNex.Core.Import;
using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

public sealed partial class FormulaEditor
{
    /// <summary>
    /// What copy puts on the clipboard: the selected text, or the whole text line; the selected
    /// nodes, or the whole formula, as LaTeX. Null when there is nothing to copy.
    /// </summary>
    public string? GetTextForClipboard()
    {
        var line = _document.ActiveLine;
        if (line.IsText)
        {
            var plain = line.Text?.PlainText ?? string.Empty;
            if (HasTextSelection)
                plain = plain[TextSelectionStart..TextSelectionEnd];
            return plain.Length == 0 ? null : plain;
        }

        if (!line.IsFormula)
            return null;
        RowNode source = line.Content;
        if (HasFormulaSelection)
        {
            source = new RowNode();
            for (var i = FormulaSelectionStart; i < FormulaSelectionEnd; i++)
                source.Add(CloneNode(_caret.Slot.Children[i]));
        }

        if (source.IsEmpty)
            return null;
        var latex = LatexExporter.ToLatex(source);
        return string.IsNullOrWhiteSpace(latex) ? null : latex;
    }

    /// <summary>
    /// Pastes text: into a text line as it is; into a formula line as a formula when it reads as
    /// LaTeX, otherwise as a text line (the empty active line, or a new one below).
    /// </summary>
    public ClipboardPasteKind PasteClipboardContent(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return ClipboardPasteKind.Empty;
        if (UsesTextCaret)
        {
            InsertIntoTextLine(text);
            return ClipboardPasteKind.Text;
        }

        var trimmed = text.Trim();
        if (!trimmed.Contains('\n'))
        {
            var parsed = LatexImporter.TryParse(trimmed);
            if (parsed.Success && parsed.Content is { IsEmpty: false } row && InsertFormulaRowAtCaret(row))
                return ClipboardPasteKind.Formula;
        }

        EnsureActiveLineIsText();
        InsertIntoTextLine(trimmed);
        return ClipboardPasteKind.Text;
    }

    /// <summary>Captures what a cut would put on the clipboard and remove; false when there is nothing.</summary>
    public bool TryCaptureClipboardCut([NotNullWhen(true)] out ClipboardCutMark? mark)
    {
        mark = null;
        var payload = GetTextForClipboard();
        if (payload is null)
            return false;
        mark = CurrentCutTarget(payload);
        return true;
    }

    /// <summary>True while the line, the selection and the text are still those the cut captured.</summary>
    public bool ClipboardCutStillMatches(ClipboardCutMark mark)
    {
        ArgumentNullException.ThrowIfNull(mark);
        var payload = GetTextForClipboard();
        return payload is not null && mark == CurrentCutTarget(payload);
    }

    /// <summary>
    /// Removes what a cut copied: the selection, or else the whole active line (the only line of a
    /// sheet is emptied). False when there is nothing to remove.
    /// </summary>
    public bool RemoveClipboardTarget()
    {
        if (HasTextSelection && _document.ActiveLine.Text is { } text)
        {
            var edit = BeginEdit();
            DeleteTextSelection(text);
            CommitEdit(edit);
            return true;
        }

        if (HasFormulaSelection)
        {
            var edit = BeginEdit();
            DeleteFormulaSelection();
            CommitEdit(edit);
            return true;
        }

        if (GetTextForClipboard() is null)
            return false;
        return DeleteActiveLine();
    }

    private ClipboardCutMark CurrentCutTarget(string payload)
    {
        var line = _document.ActiveLine;
        if (HasTextSelection)
            return new ClipboardCutMark(_document, line, null, TextSelectionStart, TextSelectionEnd, payload);
        if (HasFormulaSelection)
            return new ClipboardCutMark(_document, line, _caret.Slot, FormulaSelectionStart, FormulaSelectionEnd, payload);
        return new ClipboardCutMark(_document, line, null, -1, -1, payload);
    }
}
