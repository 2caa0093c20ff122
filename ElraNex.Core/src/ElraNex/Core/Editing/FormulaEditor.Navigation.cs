using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

public sealed partial class FormulaEditor
{
    public bool HasFormulaSelection =>
        !UsesTextCaret && _formulaAnchor is { } anchor && anchor != _caret.Index;

    /// <summary>First selected child of the caret's row (the selection is half-open).</summary>
    public int FormulaSelectionStart => Math.Min(_formulaAnchor ?? _caret.Index, _caret.Index);

    public int FormulaSelectionEnd => Math.Max(_formulaAnchor ?? _caret.Index, _caret.Index);

    /// <summary>True when the caret stands in a cell of an equation system (a '{' … '.' matrix).</summary>
    public bool IsCaretInsideEquationSystem =>
        _document.ActiveLine.IsFormula && FindSystemCell(out _, out _);

    public void MoveLeft(bool extendSelection = false)
    {
        if (UsesTextCaret)
        {
            MoveTextCaret(-1, extendSelection);
            return;
        }

        if (extendSelection)
        {
            ExtendFormulaSelection(_caret.Index - 1);
            return;
        }

        if (HasFormulaSelection)
            _caret = _caret with { Index = FormulaSelectionStart };
        else if (StepLeft(_caret) is { } left)
            _caret = left;
        _formulaAnchor = null;
        RaiseCaretChanged();
    }

    public void MoveRight(bool extendSelection = false)
    {
        if (UsesTextCaret)
        {
            MoveTextCaret(1, extendSelection);
            return;
        }

        if (extendSelection)
        {
            ExtendFormulaSelection(_caret.Index + 1);
            return;
        }

        if (HasFormulaSelection)
            _caret = _caret with { Index = FormulaSelectionEnd };
        else if (StepRight(_caret) is { } right)
            _caret = right;
        _formulaAnchor = null;
        RaiseCaretChanged();
    }

    /// <summary>Up inside a fraction, matrix or script when there is room, otherwise to the band above.</summary>
    public void MoveUp(bool extendSelection = false) => MoveVertically(-1, extendSelection);

    public void MoveDown(bool extendSelection = false) => MoveVertically(1, extendSelection);

    /// <summary>Leaves the structure around the caret, to just after it.</summary>
    public void ExitStructure()
    {
        if (UsesTextCaret || !TryExit(_caret.Slot, after: true, out var outside))
            return;
        _caret = outside;
        _formulaAnchor = null;
        RaiseCaretChanged();
    }

    /// <summary>
    /// Tab: the next slot in reading order; after the last one the end of the formula; from there the
    /// next column of the band, a new column when there is room. False when none of these exists.
    /// </summary>
    public bool TabForward()
    {
        if (!UsesTextCaret && _document.ActiveLine.IsFormula)
        {
            if (NextSlotCaret(_caret) is { } next)
            {
                SetCaret(next);
                return true;
            }

            var root = _document.ActiveLine.Content;
            if (!ReferenceEquals(_caret.Slot, root) || _caret.Index != root.Children.Count)
            {
                SetCaret(new CaretPosition(root, root.Children.Count));
                return true;
            }
        }

        var (band, cell) = ActivePosition;
        if (cell + 1 < _document.Bands[band].Count)
        {
            FocusLine(_document.ToFlatIndex(band, cell + 1), -1);
            return true;
        }

        return NewColumn();
    }

    /// <summary>Shift+Tab: the previous slot, else the previous column, else the start of the formula.</summary>
    public bool TabBackward()
    {
        if (!UsesTextCaret && _document.ActiveLine.IsFormula && PreviousSlotCaret(_caret) is { } previous)
        {
            SetCaret(previous);
            return true;
        }

        var (band, cell) = ActivePosition;
        if (cell > 0)
        {
            FocusLine(_document.ToFlatIndex(band, cell - 1), -1);
            return true;
        }

        if (UsesTextCaret || !_document.ActiveLine.IsFormula)
            return false;
        var root = _document.ActiveLine.Content;
        if (ReferenceEquals(_caret.Slot, root) && _caret.Index == 0)
            return false;
        SetCaret(new CaretPosition(root, 0));
        return true;
    }

    /// <summary>Moves to the equation below in a system; false on the last one or outside a system.</summary>
    public bool TryMoveToEquationBelow()
    {
        if (!_document.ActiveLine.IsFormula || !FindSystemCell(out var system, out var row) || row + 1 >= system.Rows)
            return false;
        var cell = system.Cell(row + 1, 0);
        SetCaret(new CaretPosition(cell, cell.Children.Count));
        return true;
    }

    public bool IsCaretOnEmptyLastEquation() =>
        _document.ActiveLine.IsFormula
        && FindSystemCell(out var system, out var row)
        && row == system.Rows - 1
        && system.Cell(row, 0).IsEmpty;

    private void SetCaret(CaretPosition caret)
    {
        _caret = caret;
        _formulaAnchor = null;
        RaiseCaretChanged();
    }

    private void ExtendFormulaSelection(int index)
    {
        _formulaAnchor ??= _caret.Index;
        _caret = _caret with { Index = Math.Clamp(index, 0, _caret.Slot.Children.Count) };
        RaiseCaretChanged();
    }

    private void MoveVertically(int direction, bool extendSelection)
    {
        if (UsesTextCaret && extendSelection)
        {
            _textAnchor ??= _textCaret;
            _textCaret = direction < 0 ? 0 : _document.ActiveLine.Text?.Length ?? 0;
            RaiseCaretChanged();
            return;
        }

        if (!UsesTextCaret && _document.ActiveLine.IsFormula && VerticalTarget(_caret.Slot, direction) is { } target)
        {
            SetCaret(new CaretPosition(target, Math.Min(_caret.Index, target.Children.Count)));
            return;
        }

        var (band, cell) = ActivePosition;
        var targetBand = band + direction;
        if (targetBand < 0 || targetBand >= _document.Bands.Count)
            return;
        var targetCell = Math.Min(cell, _document.Bands[targetBand].Count - 1);
        FocusLine(_document.ToFlatIndex(targetBand, targetCell), -1);
    }

    /// <summary>The slot above or below, found from the innermost structure outwards.</summary>
    private static RowNode? VerticalTarget(RowNode slot, int direction)
    {
        RowNode? current = slot;
        while (current?.Parent is { } owner && owner is not RowNode)
        {
            RowNode? target = owner switch
            {
                FractionNode f when direction > 0 && ReferenceEquals(current, f.Numerator) => f.Denominator,
                FractionNode f when direction < 0 && ReferenceEquals(current, f.Denominator) => f.Numerator,
                PowerNode p when direction > 0 && ReferenceEquals(current, p.Exponent) => p.Base,
                PowerNode p when direction < 0 && ReferenceEquals(current, p.Base) => p.Exponent,
                SubscriptNode s when direction > 0 && ReferenceEquals(current, s.Base) => s.Index,
                SubscriptNode s when direction < 0 && ReferenceEquals(current, s.Index) => s.Base,
                MatrixNode m => MatrixNeighbour(m, current, direction),
                _ => null,
            };
            if (target is not null)
                return target;
            current = owner.Parent as RowNode;
        }

        // A slot nested directly in a row is left through that row.
        if (current?.Parent is RowNode outer)
            return VerticalTarget(outer, direction);
        return null;
    }

    private static RowNode? MatrixNeighbour(MatrixNode matrix, RowNode cell, int direction)
    {
        // The slots of a matrix are its cells row by row.
        var index = SlotNavigator.SlotIndex(matrix, cell);
        if (index < 0)
            return null;
        var target = index / matrix.Cols + direction;
        return target >= 0 && target < matrix.Rows ? matrix.Cell(target, index % matrix.Cols) : null;
    }

    /// <summary>The caret just before or after the owner of a slot, in the row holding that owner.</summary>
    private static bool TryExit(RowNode slot, bool after, out CaretPosition outside)
    {
        outside = default;
        if (SlotNavigator.OwningStructure(slot) is not { Parent: RowNode row } owner)
            return false;
        var index = SlotNavigator.IndexInParent(row, owner);
        if (index < 0)
            return false;
        outside = new CaretPosition(row, after ? index + 1 : index);
        return true;
    }

    /// <summary>One caret step right: into a structure's first slot, over a leaf, to the next slot, or out.</summary>
    private static CaretPosition? StepRight(CaretPosition caret)
    {
        var (slot, index) = caret;
        if (index < slot.Children.Count)
        {
            var slots = SlotNavigator.StructureSlots(slot.Children[index]);
            return slots.Count > 0 ? Entering(slots[0], atEnd: false) : new CaretPosition(slot, index + 1);
        }

        if (SlotNavigator.OwningStructure(slot) is not { } owner)
            return null;
        var siblings = SlotNavigator.StructureSlots(owner);
        var k = SlotNavigator.SlotIndex(owner, slot);
        if (k >= 0 && k + 1 < siblings.Count)
            return Entering(siblings[k + 1], atEnd: false);
        return TryExit(slot, after: true, out var outside) ? outside : null;
    }

    private static CaretPosition? StepLeft(CaretPosition caret)
    {
        var (slot, index) = caret;
        if (index > 0)
        {
            var slots = SlotNavigator.StructureSlots(slot.Children[index - 1]);
            return slots.Count > 0
                ? Entering(slots[^1], atEnd: true)
                : new CaretPosition(slot, index - 1);
        }

        if (SlotNavigator.OwningStructure(slot) is not { } owner)
            return null;
        var siblings = SlotNavigator.StructureSlots(owner);
        var k = SlotNavigator.SlotIndex(owner, slot);
        if (k > 0)
            return Entering(siblings[k - 1], atEnd: true);
        return TryExit(slot, after: false, out var outside) ? outside : null;
    }

    /// <summary>
    /// The caret entering a slot at its start or end; a slot that holds only a template placeholder (the
    /// argument of log with base inside its parentheses) is entered into that placeholder.
    /// </summary>
    private static CaretPosition Entering(RowNode slot, bool atEnd)
    {
        if (slot.Children is [RowNode placeholder])
            slot = placeholder;
        return new CaretPosition(slot, atEnd ? slot.Children.Count : 0);
    }

    private static CaretPosition? NextSlotCaret(CaretPosition caret) => SlotCaret(caret, StepRight);

    private static CaretPosition? PreviousSlotCaret(CaretPosition caret) => SlotCaret(caret, StepLeft);

    /// <summary>The end of the next slot the caret enters stepping one way, or null when it only leaves slots.</summary>
    private static CaretPosition? SlotCaret(CaretPosition caret, Func<CaretPosition, CaretPosition?> step)
    {
        var current = caret;
        while (step(current) is { } next)
        {
            if (!ReferenceEquals(next.Slot, current.Slot) && Depth(next.Slot) >= Depth(current.Slot))
                return new CaretPosition(next.Slot, next.Slot.Children.Count);
            current = next;
        }

        return null;
    }

    /// <summary>The innermost equation-system cell around the caret, with its row.</summary>
    private bool FindSystemCell(out MatrixNode system, out int row)
    {
        RowNode? slot = _caret.Slot;
        while (slot is not null)
        {
            if (slot.Parent is MatrixNode matrix && IsSystem(matrix) && SlotNavigator.SlotIndex(matrix, slot) is var index and >= 0)
            {
                system = matrix;
                row = index / matrix.Cols;
                return true;
            }

            slot = slot.Parent is RowNode outer ? outer : slot.Parent?.Parent as RowNode;
        }

        system = null!;
        row = -1;
        return false;
    }

    private static bool IsSystem(MatrixNode matrix) => matrix.Open == '{' && matrix.Close == '.';

    /// <summary>Node levels from the root row (level 1) down to <paramref name="node"/>.</summary>
    private static int Depth(MathNode node)
    {
        var depth = 1;
        for (var n = node.Parent; n is not null; n = n.Parent)
            depth++;
        return depth;
    }

    /// <summary>Node levels of a subtree, <paramref name="node"/> itself counting as one.</summary>
    private static int SubtreeDepth(MathNode node)
    {
        var deepest = 0;
        foreach (var child in node.GetChildren())
            deepest = Math.Max(deepest, SubtreeDepth(child));
        return deepest + 1;
    }
}
