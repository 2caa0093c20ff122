using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

public sealed partial class FormulaEditor
{
    private bool _pointerSelecting;
    private RowNode? _pointerSlot;
    private bool _pointerSticky;

    /// <summary>True while a pointer drag selects in a formula; caret events may be ignored until it ends.</summary>
    public bool IsFormulaPointerSelecting => _pointerSelecting;

    /// <summary>The row a pointer selection currently selects in.</summary>
    public RowNode? FormulaPointerSlot => _pointerSelecting ? _pointerSlot : null;

    /// <summary>
    /// Puts the caret in a slot of any formula line (that line becomes active); with
    /// <paramref name="extendSelection"/> a selection in the same row grows from its anchor.
    /// </summary>
    public void FocusSlot(RowNode slot, int index, bool extendSelection)
    {
        ArgumentNullException.ThrowIfNull(slot);
        var lineIndex = LineIndexOf(slot);
        if (lineIndex < 0)
            return;
        var lineChanged = lineIndex != _document.ActiveLineIndex;
        if (lineChanged)
            SetActiveLine(lineIndex, atEnd: false);
        var sameRow = ReferenceEquals(_caret.Slot, slot);
        _formulaAnchor = extendSelection && sameRow && !lineChanged ? _formulaAnchor ?? _caret.Index : null;
        _caret = new CaretPosition(slot, Math.Clamp(index, 0, slot.Children.Count));
        if (lineChanged)
            RaiseActiveLineChanged();
        else
            RaiseCaretChanged();
    }

    /// <summary>Starts a pointer selection in a row at a caret index (keeping the anchor when extending).</summary>
    public void BeginFormulaPointerSelection(RowNode slot, int index, bool extendSelection)
    {
        ArgumentNullException.ThrowIfNull(slot);
        if (!extendSelection || !ReferenceEquals(_caret.Slot, slot))
            FocusSlot(slot, index, false);
        if (!ReferenceEquals(_caret.Slot, slot))
            return;
        _formulaAnchor ??= _caret.Index;
        _pointerSelecting = true;
        _pointerSlot = slot;
        _pointerSticky = false;
    }

    /// <summary>Moves the caret end of the pointer selection to an index of <see cref="FormulaPointerSlot"/>.</summary>
    public void UpdateFormulaPointerSelection(int index)
    {
        if (!_pointerSelecting || _pointerSlot is null)
            return;
        _formulaAnchor ??= _caret.Index;
        _caret = new CaretPosition(_pointerSlot, Math.Clamp(index, 0, _pointerSlot.Children.Count));
        RaiseCaretChanged();
    }

    public void EndFormulaPointerSelection()
    {
        if (!_pointerSelecting)
            return;
        CancelPointerState();
        if (_formulaAnchor == _caret.Index)
            _formulaAnchor = null;
        RaiseCaretChanged();
    }

    /// <summary>Ends a pointer selection and drops the selection it made.</summary>
    public void CancelFormulaPointerSelection()
    {
        CancelPointerState();
        _formulaAnchor = null;
        RaiseCaretChanged();
    }

    /// <summary>
    /// The row a drag can widen to: the row holding the structure of the current pointer slot, with
    /// that structure's index and whether the drag was already widened (and stays widened).
    /// </summary>
    public bool TryPointerDragParent(out RowNode parent, out int slot, out bool sticky)
    {
        parent = null!;
        slot = -1;
        sticky = _pointerSticky;
        if (!_pointerSelecting || _pointerSlot is null || SlotNavigator.OwningStructure(_pointerSlot) is not { Parent: RowNode row } owner)
            return false;
        var index = SlotNavigator.IndexInParent(row, owner);
        if (index < 0)
            return false;
        parent = row;
        slot = index;
        return true;
    }

    /// <summary>
    /// Widens the pointer selection to <paramref name="parent"/> so it holds the whole structure at
    /// <paramref name="slot"/>: anchored after it when the pointer is before it, else before it.
    /// Once widened the drag stays widened (<paramref name="sticky"/> is what
    /// <see cref="TryPointerDragParent"/> reported before).
    /// </summary>
    public void PromotePointerDrag(RowNode parent, int slot, bool sticky, bool pointerBeforeStructure)
    {
        ArgumentNullException.ThrowIfNull(parent);
        if (!_pointerSelecting || slot < 0 || slot >= parent.Children.Count)
            return;
        _pointerSlot = parent;
        _pointerSticky = true;
        _formulaAnchor = pointerBeforeStructure ? slot + 1 : slot;
        _caret = new CaretPosition(parent, pointerBeforeStructure ? slot : slot + 1);
    }

    /// <summary>Selects the whole active formula from a drag that left it sideways.</summary>
    public void BeginLineDragSelection(bool forward)
    {
        var line = _document.ActiveLine;
        if (!line.IsFormula)
            return;
        var root = line.Content;
        _formulaAnchor = forward ? 0 : root.Children.Count;
        _caret = new CaretPosition(root, forward ? root.Children.Count : 0);
        _pointerSelecting = true;
        _pointerSlot = root;
        _pointerSticky = true;
        RaiseCaretChanged();
    }

    public void SelectAllFormula()
    {
        var line = _document.ActiveLine;
        if (!line.IsFormula)
            return;
        _formulaAnchor = 0;
        _caret = new CaretPosition(line.Content, line.Content.Children.Count);
        RaiseCaretChanged();
    }

    private void CancelPointerState()
    {
        _pointerSelecting = false;
        _pointerSlot = null;
        _pointerSticky = false;
    }

    /// <summary>The line whose formula holds <paramref name="row"/>; -1 when none does.</summary>
    private int LineIndexOf(RowNode row)
    {
        MathNode top = row;
        while (top.Parent is not null)
            top = top.Parent;
        var lines = _document.Lines;
        for (var i = 0; i < lines.Count; i++)
        {
            if (ReferenceEquals(lines[i].Content, top))
                return i;
        }

        return -1;
    }
}
