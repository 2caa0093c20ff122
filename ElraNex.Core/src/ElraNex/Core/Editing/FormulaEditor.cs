using App.Serialization;
using ElraNex.Core.Localization;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;

namespace ElraNex.Core.Editing;

/// <summary>
/// The editing engine of a sheet: the caret and selections in formula and text lines, every
/// insert, delete and line operation, and undo/redo through <see cref="FormulaSnapshot"/>.
/// </summary>
/// <remarks>
/// <see cref="Changed"/> is raised after every change of the document or of the active line;
/// <see cref="CaretChanged"/> when only the caret or a selection inside the active line moved;
/// <see cref="HistoryChanged"/> when <see cref="CanUndo"/> or <see cref="CanRedo"/> may have changed;
/// <see cref="EditFailed"/> with a message when an edit is refused.
/// </remarks>
public sealed partial class FormulaEditor
{
    /// <summary>Undo steps kept; the oldest are dropped beyond this.</summary>
    public const int MaxUndoSteps = 200;

    private readonly List<FormulaSnapshot> _undo = [];
    private readonly List<FormulaSnapshot> _redo = [];
    private MathDocument _document;
    private CaretPosition _caret;
    private int? _formulaAnchor;
    private int _textCaret;
    private int? _textAnchor;

    public FormulaEditor()
        : this(new MathDocument())
    {
    }

    public FormulaEditor(MathDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
        PlaceCaretInActiveLine(atEnd: true);
    }

    public event EventHandler? Changed;

    public event EventHandler? CaretChanged;

    public event EventHandler? HistoryChanged;

    public event EventHandler<string>? EditFailed;

    /// <summary>What <see cref="PasteClipboardContent"/> inserted.</summary>
    public enum ClipboardPasteKind
    {
        Empty,
        Formula,
        Text,
    }

    /// <summary>
    /// What a cut captured before the clipboard write: the text put on the clipboard and the target
    /// (line, slot and range; -1 for a whole line) that <see cref="RemoveClipboardTarget"/> removes.
    /// </summary>
    public sealed record ClipboardCutMark(MathDocument Document, DocumentLine Line, RowNode? Slot, int Start, int End, string Payload);

    public MathDocument Document => _document;

    /// <summary>The caret of the active formula line (the line's root at 0 for other lines).</summary>
    public CaretPosition Caret => _caret;

    /// <summary>The style the next typed text of a text line gets.</summary>
    public TextRunStyle PendingTextStyle { get; private set; } = new();

    /// <summary>Caret offset in the active text line.</summary>
    public int TextCaretIndex => _textCaret;

    public bool IsEditingText => _document.ActiveLine.IsText;

    public bool UsesTextCaret => _document.ActiveLine.IsText;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// True for a line that holds nothing yet and can take inserted content in place: an empty
    /// formula line without a graph, or an empty text line.
    /// </summary>
    public static bool IsEmptyForOcrInsert(DocumentLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        return line.Kind switch
        {
            DocumentLineKind.Formula => line.Content.IsEmpty && line.Graph is null,
            DocumentLineKind.Text => line.Text is null || line.Text.IsEmpty,
            _ => false,
        };
    }

    public void NewDocument() => LoadDocument(new MathDocument());

    /// <summary>Edits another document from its active line; the history starts empty.</summary>
    public void LoadDocument(MathDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
        _undo.Clear();
        _redo.Clear();
        PendingTextStyle = new TextRunStyle();
        CancelPointerState();
        PlaceCaretInActiveLine(atEnd: true);
        Changed?.Invoke(this, EventArgs.Empty);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Undo() => Step(_undo, _redo);

    public void Redo() => Step(_redo, _undo);

    /// <summary>Restores the last snapshot of one history and keeps the current state in the other.</summary>
    private void Step(List<FormulaSnapshot> from, List<FormulaSnapshot> to)
    {
        if (from.Count == 0)
            return;
        var target = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(FormulaSnapshot.Capture(this));
        Restore(target);
    }

    private void Restore(FormulaSnapshot snapshot)
    {
        using (var stream = new MemoryStream(snapshot.Bytes))
            _document = ElraNexDocumentSerializer.Load(stream);
        _document.ActiveLineIndex = snapshot.LineIndex;
        CancelPointerState();
        _formulaAnchor = null;
        _textAnchor = null;
        var line = _document.ActiveLine;
        if (line.IsFormula)
        {
            var caret = CaretPaths.PathToCaret(line.Content, snapshot.CaretPath, snapshot.CaretSlotIndex);
            _caret = caret with { Index = Math.Clamp(caret.Index, 0, caret.Slot.Children.Count) };
        }
        else
        {
            _caret = new CaretPosition(line.Content, 0);
        }

        _textCaret = Math.Clamp(snapshot.TextCaretIndex, 0, line.Text?.Length ?? 0);
        PendingTextStyle = snapshot.Style;
        Changed?.Invoke(this, EventArgs.Empty);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The state before an edit, to push once the edit is done.</summary>
    private FormulaSnapshot BeginEdit() => FormulaSnapshot.Capture(this);

    private void CommitEdit(FormulaSnapshot before)
    {
        _undo.Add(before);
        if (_undo.Count > MaxUndoSteps)
            _undo.RemoveAt(0);
        _redo.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseCaretChanged() => CaretChanged?.Invoke(this, EventArgs.Empty);

    private void RaiseActiveLineChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private void Fail(string key) => EditFailed?.Invoke(this, CoreLocalizer.T(key));

    /// <summary>Puts the caret at the start or end of the active line and drops every selection.</summary>
    private void PlaceCaretInActiveLine(bool atEnd)
    {
        var line = _document.ActiveLine;
        _caret = new CaretPosition(line.Content, atEnd && line.IsFormula ? line.Content.Children.Count : 0);
        _formulaAnchor = null;
        _textCaret = atEnd ? line.Text?.Length ?? 0 : 0;
        _textAnchor = null;
        if (line.IsText && line.Text is { IsEmpty: false } text)
            PendingTextStyle = text.StyleAt(_textCaret);
    }

    /// <summary>Makes a line active with the caret at its start or end.</summary>
    private void SetActiveLine(int flatIndex, bool atEnd)
    {
        _document.ActiveLineIndex = flatIndex;
        PlaceCaretInActiveLine(atEnd);
    }

    private (int Band, int Cell) ActivePosition => _document.FromFlatIndex(_document.ActiveLineIndex);
}
