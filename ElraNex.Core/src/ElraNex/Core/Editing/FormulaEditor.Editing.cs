using System.Globalization;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;

namespace ElraNex.Core.Editing;

public sealed partial class FormulaEditor
{
    /// <summary>
    /// Types text: into a text line at the text caret with the pending style; into a formula one
    /// node per character (spaces are skipped), replacing a selection.
    /// </summary>
    public void InsertText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        if (UsesTextCaret)
        {
            InsertIntoTextLine(text);
            return;
        }

        var nodes = new List<MathNode>();
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            if (!string.IsNullOrWhiteSpace(element))
                nodes.Add(new TextNode(element));
        }

        if (nodes.Count == 0)
            return;
        var before = BeginEdit();
        EnsureFormulaLine();
        DeleteFormulaSelection();
        foreach (var node in nodes)
        {
            _caret.Slot.Children.Insert(_caret.Index, node);
            _caret = _caret with { Index = _caret.Index + 1 };
        }

        CommitEdit(before);
    }

    /// <summary>A symbol or operator as one node (into a text line as text).</summary>
    public void InsertSymbol(string symbol)
    {
        if (string.IsNullOrEmpty(symbol))
            return;
        if (UsesTextCaret)
        {
            InsertIntoTextLine(symbol);
            return;
        }

        var before = BeginEdit();
        EnsureFormulaLine();
        DeleteFormulaSelection();
        _caret.Slot.Children.Insert(_caret.Index, new TextNode(symbol));
        _caret = _caret with { Index = _caret.Index + 1 };
        CommitEdit(before);
    }

    /// <summary>A named function with its argument in parentheses: sin(□); a selection becomes the argument.</summary>
    public void InsertFunction(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;
        var fence = new FenceNode('(', ')');
        var row = new RowNode();
        row.Add(new TextNode(name.Trim()));
        row.Add(fence);
        InsertStructure(row, fence.Content, wrapInto: fence.Content);
    }

    /// <summary>A fraction; a selection becomes the numerator and the caret goes to the denominator.</summary>
    public void InsertFraction()
    {
        var fraction = new FractionNode();
        InsertStructure(fraction, HasFormulaSelection ? fraction.Denominator : fraction.Numerator, wrapInto: fraction.Numerator);
    }

    /// <summary>A fraction over the selection or the term before the caret; an empty one with the caret in the numerator when there is neither.</summary>
    internal void InsertFractionOverTerm()
    {
        var fraction = new FractionNode();
        InsertStructure(fraction, fraction.Denominator, wrapInto: fraction.Numerator, takeTerm: true, emptyFocus: fraction.Numerator);
    }

    /// <summary>A power on the selection or the term before the caret, with the caret in the exponent.</summary>
    public void InsertPower()
    {
        var power = new PowerNode();
        InsertStructure(power, power.Exponent, wrapInto: power.Base, takeTerm: true, emptyFocus: power.Base);
    }

    /// <summary>A subscript on the selection or the term before the caret, with the caret in the index.</summary>
    public void InsertSubscript()
    {
        var subscript = new SubscriptNode();
        InsertStructure(subscript, subscript.Index, wrapInto: subscript.Base, takeTerm: true, emptyFocus: subscript.Base);
    }

    /// <summary>A square root, or an n-th root with the caret in its index.</summary>
    public void InsertRoot(bool withIndex)
    {
        var root = new RootNode(withIndex);
        InsertStructure(root, root.Index ?? root.Radicand, wrapInto: root.Radicand);
    }

    public void InsertFence(char open, char close)
    {
        var fence = new FenceNode(open, close);
        InsertStructure(fence, fence.Content, wrapInto: fence.Content);
    }

    public void InsertAbs() => InsertFence('|', '|');

    /// <summary>A struck-through box around the selection, else around the term before the caret, else empty.</summary>
    public void InsertCancel()
    {
        var cancel = new CancelNode();
        if (!HasFormulaSelection && !UsesTextCaret && _document.ActiveLine.IsFormula && TermStart(_caret) < _caret.Index)
        {
            InsertStructure(cancel, null, wrapInto: cancel.Content, takeTerm: true);
            return;
        }

        InsertStructure(cancel, cancel.Content, wrapInto: cancel.Content);
    }

    /// <summary>An equation system: <paramref name="equations"/> rows behind a left brace.</summary>
    public void InsertSystem(int equations)
    {
        var system = new MatrixNode(Math.Max(1, equations), 1, '{', '.');
        InsertStructure(system, system.Cell(0, 0), wrapInto: system.Cell(0, 0));
    }

    public void InsertMatrix(int rows, int cols, char open, char close)
    {
        var matrix = new MatrixNode(Math.Max(1, rows), Math.Max(1, cols), open, close);
        InsertStructure(matrix, matrix.Cell(0, 0), wrapInto: matrix.Cell(0, 0));
    }

    /// <summary>An orbital box: "up" (one electron), "pair", "empty", or "label" (a box with a label slot). False for any other kind.</summary>
    public bool InsertOrbital(string kind)
    {
        switch (kind?.Trim().ToLowerInvariant())
        {
            case "up":
                return InsertStructure(new BoxNode(OrbitalKind.Up), null);
            case "pair":
                return InsertStructure(new BoxNode(OrbitalKind.Pair), null);
            case "empty":
                return InsertStructure(new BoxNode(OrbitalKind.Empty), null);
            case "label":
                var labelled = new SubscriptNode();
                labelled.Base.Add(new BoxNode(OrbitalKind.Up));
                return InsertStructure(labelled, labelled.Index);
            default:
                return false;
        }
    }

    /// <summary>log with an empty base and argument; the caret starts in the base.</summary>
    public void InsertLogBase() => InsertFormulaTemplate("log-base");

    /// <summary>f with an index and an empty argument, as f₁(□).</summary>
    public void InsertFSubscript(string index)
    {
        var subscript = new SubscriptNode();
        subscript.Base.Add(new TextNode("f"));
        subscript.Index.Add(new TextNode(index));
        var fence = new FenceNode('(', ')');
        var row = new RowNode();
        row.Add(subscript);
        row.Add(fence);
        InsertStructure(row, fence.Content, wrapInto: fence.Content);
    }

    /// <summary>e with an empty exponent.</summary>
    public void InsertExp() => InsertFormulaTemplate("log-exp");

    public void InsertSum() => InsertFormulaTemplate("an-sum");

    /// <summary>Π with a lower bound in a subscript and an upper bound in the exponent, as the sum template.</summary>
    public void InsertProduct()
    {
        var (power, lower) = FormulaTemplateBuilder.LargeOp("Π");
        InsertStructure(power, lower);
    }

    public void InsertIntegral() => InsertFormulaTemplate("an-int");

    public void InsertLimit() => InsertFormulaTemplate("an-lim");

    public void InsertDerivative() => InsertFormulaTemplate("an-deriv");

    /// <summary>Inserts a built-in template at the caret; false for an unknown id.</summary>
    public bool InsertFormulaTemplate(string templateId)
    {
        if (string.IsNullOrEmpty(templateId) || !FormulaTemplateBuilder.TryBuild(templateId, out var root, out var focus) || root is null)
            return false;
        return InsertStructure(root, focus);
    }

    /// <summary>
    /// Inserts a copy of a formula (a user template, pasted LaTeX) at the caret, with the caret in
    /// its first empty slot or after it. False for an empty row.
    /// </summary>
    public bool InsertFormulaRowAtCaret(RowNode row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.IsEmpty)
            return false;
        var copy = CloneRow(row);
        return InsertStructure(copy, FirstEmptySlot(copy));
    }

    /// <summary>Adds an equation below the caret's one in the system around it; false outside a system.</summary>
    public bool TryInsertEquationInSystem()
    {
        if (!_document.ActiveLine.IsFormula || !FindSystemCell(out var system, out var row) || system.Parent is not RowNode host)
            return false;
        var before = BeginEdit();
        var grown = new MatrixNode(system.Rows + 1, system.Cols, system.Open, system.Close);
        for (var r = 0; r < system.Rows; r++)
        {
            var target = r <= row ? r : r + 1;
            for (var c = 0; c < system.Cols; c++)
                MoveChildren(system.Cell(r, c), grown.Cell(target, c));
        }

        host.Children[SlotNavigator.IndexInParent(host, system)] = grown;
        _caret = new CaretPosition(grown.Cell(row + 1, 0), 0);
        _formulaAnchor = null;
        CommitEdit(before);
        return true;
    }

    /// <summary>Deletes the selection or what stands before the caret.</summary>
    public void Backspace() => DeleteAtCaret(forward: false);

    /// <summary>Deletes the selection or what stands after the caret.</summary>
    public void DeleteForward() => DeleteAtCaret(forward: true);

    private void DeleteAtCaret(bool forward)
    {
        if (UsesTextCaret)
        {
            if (forward)
                TextDeleteForward();
            else
                TextBackspace();
            return;
        }

        if (!_document.ActiveLine.IsFormula)
            return;
        if (HasFormulaSelection)
        {
            var edit = BeginEdit();
            DeleteFormulaSelection();
            CommitEdit(edit);
            return;
        }

        var (slot, index) = _caret;
        var at = forward ? index : index - 1;
        if (at >= 0 && at < slot.Children.Count)
        {
            var slots = SlotNavigator.StructureSlots(slot.Children[at]);
            if (slots.Count > 0 && slots.Any(s => !s.IsEmpty))
            {
                // A structure with content is entered first, so it is emptied before it goes.
                SetCaret((forward ? StepRight(_caret) : StepLeft(_caret))!.Value);
                return;
            }

            var edit = BeginEdit();
            slot.Children.RemoveAt(at);
            _caret = new CaretPosition(slot, at);
            CommitEdit(edit);
            return;
        }

        if (SlotNavigator.OwningStructure(slot) is not null)
            RemoveOrLeaveStructure(forward);
        else if (!forward)
            DeleteEmptyLineBackwards();
    }

    /// <summary>
    /// At the edge of a slot: an all-empty structure is removed; an empty slot unwraps its structure
    /// into the content of the other slots (x^□ → x); otherwise the caret steps out.
    /// </summary>
    private void RemoveOrLeaveStructure(bool forward)
    {
        var slot = _caret.Slot;
        var owner = SlotNavigator.OwningStructure(slot)!;
        var slots = SlotNavigator.StructureSlots(owner);
        if (owner.Parent is not RowNode host)
            return;
        var at = SlotNavigator.IndexInParent(host, owner);
        if (slots.All(s => s.IsEmpty))
        {
            var edit = BeginEdit();
            host.Children.RemoveAt(at);
            _caret = new CaretPosition(host, at);
            _formulaAnchor = null;
            CommitEdit(edit);
            return;
        }

        if (slot.IsEmpty && owner is not MatrixNode)
        {
            var edit = BeginEdit();
            host.Children.RemoveAt(at);
            var position = at;
            var caretIndex = at;
            foreach (var s in slots)
            {
                if (ReferenceEquals(s, slot))
                    caretIndex = position;
                foreach (var child in s.Children.ToList())
                    host.Children.Insert(position++, child);
                s.Children.Clear();
            }

            _caret = new CaretPosition(host, caretIndex);
            _formulaAnchor = null;
            CommitEdit(edit);
            return;
        }

        var step = forward ? StepRight(_caret) : StepLeft(_caret);
        if (step is { } caret)
            SetCaret(caret);
    }

    /// <summary>Backspace at the start of an empty line removes it and goes to the end of the line before.</summary>
    private void DeleteEmptyLineBackwards()
    {
        var index = _document.ActiveLineIndex;
        if (index == 0 || !IsEmptyForOcrInsert(_document.ActiveLine))
            return;
        var edit = BeginEdit();
        _document.RemoveLine(index);
        SetActiveLine(index - 1, atEnd: true);
        CommitEdit(edit);
    }

    /// <summary>
    /// Puts a structure (or the children of a template row) at the caret of a formula line. A
    /// selection, or with <paramref name="takeTerm"/> the term before the caret, moves into
    /// <paramref name="wrapInto"/>; the caret goes to the end of <paramref name="focus"/>, to
    /// <paramref name="emptyFocus"/> when nothing was moved in, or after the insert when both are null.
    /// Refused past the nesting limit.
    /// </summary>
    private bool InsertStructure(MathNode structure, RowNode? focus, RowNode? wrapInto = null, bool takeTerm = false, RowNode? emptyFocus = null)
    {
        var before = BeginEdit();
        var lineBefore = _document.ActiveLine;
        EnsureFormulaLine();
        var slot = _caret.Slot;
        int from = _caret.Index, to = _caret.Index;
        if (wrapInto is not null && HasFormulaSelection)
        {
            from = FormulaSelectionStart;
            to = FormulaSelectionEnd;
        }
        else if (wrapInto is not null && takeTerm)
        {
            from = TermStart(_caret);
        }

        var moved = slot.Children.Skip(from).Take(to - from).ToList();
        var levels = structure is RowNode ? SubtreeDepth(structure) - 1 : SubtreeDepth(structure);
        if (wrapInto is not null && moved.Count > 0)
            levels = Math.Max(levels, Depth(wrapInto) - Depth(structure) + (structure is RowNode ? 0 : 1) + moved.Max(SubtreeDepth));
        if (Depth(slot) + levels > ElraNexDocumentSerializer.MaxNodeDepth)
        {
            // Nothing was changed yet, unless a formula line had to be made for the insert.
            if (!ReferenceEquals(lineBefore, _document.ActiveLine))
                Restore(before);
            Fail("Editor.NestingLimit");
            return false;
        }

        for (var i = from; i < to; i++)
            slot.Children.RemoveAt(from);
        if (wrapInto is not null)
        {
            foreach (var node in moved)
                wrapInto.Add(node);
        }

        var inserted = structure is RowNode template ? template.Children.ToList() : [structure];
        if (structure is RowNode source)
            source.Children.Clear();
        var at = from;
        foreach (var node in inserted)
            slot.Children.Insert(at++, node);

        var target = moved.Count == 0 && emptyFocus is not null ? emptyFocus : focus;
        _caret = target is not null && !ReferenceEquals(target, structure)
            ? new CaretPosition(target, target.Children.Count)
            : new CaretPosition(slot, at);
        _formulaAnchor = null;
        CommitEdit(before);
        return true;
    }

    /// <summary>
    /// Start of the term before the caret: a run of digits (with decimal separators), else one
    /// letter, symbol-free token or structure; the caret index when an operator stands there.
    /// </summary>
    private static int TermStart(CaretPosition caret)
    {
        var (slot, index) = caret;
        if (index == 0)
            return index;
        var previous = slot.Children[index - 1];
        if (previous is not TextNode text)
            return index - 1;
        if (IsNumberPart(text.Text))
        {
            var start = index - 1;
            while (start > 0 && slot.Children[start - 1] is TextNode t && IsNumberPart(t.Text))
                start--;
            return start;
        }

        return text.Text.Length > 0 && text.Text.All(char.IsLetterOrDigit) ? index - 1 : index;
    }

    private static bool IsNumberPart(string text) => text.Length > 0 && text.All(c => char.IsDigit(c) || c is '.' or ',');

    /// <summary>Removes the selected nodes of the caret's row (inside an edit already begun).</summary>
    private void DeleteFormulaSelection()
    {
        if (!HasFormulaSelection)
        {
            _formulaAnchor = null;
            return;
        }

        var start = FormulaSelectionStart;
        for (var i = FormulaSelectionEnd - 1; i >= start; i--)
            _caret.Slot.Children.RemoveAt(i);
        _caret = _caret with { Index = start };
        _formulaAnchor = null;
    }

    /// <summary>Makes the active line a formula line (inside an edit already begun).</summary>
    private void EnsureFormulaLine()
    {
        var line = _document.ActiveLine;
        if (line.IsFormula && line.Graph is null)
            return;
        if (line.IsText && IsEmptyForOcrInsert(line))
            ReplaceActiveLine(new DocumentLine());
        else
            InsertBandAfterActive(new DocumentLine());
    }

    private static RowNode? FirstEmptySlot(RowNode row)
    {
        foreach (var child in row.Children)
        {
            foreach (var slot in SlotNavigator.StructureSlots(child))
            {
                if (slot.IsEmpty)
                    return slot;
                if (FirstEmptySlot(slot) is { } nested)
                    return nested;
            }
        }

        return null;
    }

    private static void MoveChildren(RowNode from, RowNode to)
    {
        foreach (var child in from.Children.ToList())
            to.Add(child);
        from.Children.Clear();
    }
}
