/*
 * Exercises FormulaEditor only through its public commands, reading results back as LaTeX of the
 * active line and as caret slot and index. It covers typed shortcuts, template slot navigation,
 * vertical movement, undo and redo, backspace, line and column management, styled text lines,
 * clipboard transfer, equation systems, the nesting limit and pointer selection. Each test builds
 * its own editor, so no state carries between tests.
 */
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;
using Xunit;

namespace ElraNex.Tests.Core;

public class FormulaEditorTests
{
    /// <summary>
    /// Reads only the active line, so the result follows whichever line the editor has made active.
    /// </summary>
    private static string Latex(FormulaEditor editor) => LatexExporter.ToLatex(editor.Document.ActiveLine.Content);

    [Fact]
    public void Typed_shortcuts_put_the_number_or_letter_before_the_caret_into_the_structure()
    {
        var editor = new FormulaEditor();
        editor.InsertText("12");
        // "^" wraps the whole number 12 before the caret as the base and moves the caret into the
        // exponent, where "3" is typed.
        Assert.True(FormulaShortcuts.TryApply(editor, "^"));
        editor.InsertText("3");
        editor.MoveRight();
        editor.InsertText("+a");
        // "/" takes only the letter "a" as numerator, not "+a", and moves the caret to the
        // denominator; "x" is no shortcut, so TryApply reports false and leaves typing to the
        // caller.
        Assert.True(FormulaShortcuts.TryApply(editor, "/"));
        editor.InsertText("b");
        Assert.False(FormulaShortcuts.TryApply(editor, "x"));
        Assert.Equal(@"{12}^{3}+\frac{a}{b}", Latex(editor));
    }

    [Fact]
    public void Unknown_orbital_kinds_and_template_ids_insert_nothing()
    {
        // Unknown names return false and insert nothing.
        Assert.False(new FormulaEditor().InsertOrbital("sideways"));
        Assert.False(new FormulaEditor().InsertFormulaTemplate("no-such-template"));
    }

    [Fact]
    public void Tab_visits_the_slots_of_a_template_in_reading_order_and_shift_tab_goes_back()
    {
        var editor = new FormulaEditor();
        // This template has three slots, filled in reading order by typing and Tab to give
        // {2}x+{3}={7}.
        Assert.True(editor.InsertFormulaTemplate("eq-first"));
        var first = editor.Caret.Slot;
        editor.InsertText("2");
        editor.TabForward();
        editor.InsertText("3");
        editor.TabForward();
        editor.InsertText("7");
        Assert.Equal("{2}x+{3}={7}", Latex(editor));

        // Two backward tabs from the third slot reach the first slot, with the caret after the "2"
        // at index 1.
        editor.TabBackward();
        editor.TabBackward();
        Assert.Same(first, editor.Caret.Slot);
        Assert.Equal(1, editor.Caret.Index);

        // The caret path of a placeholder slot survives undo.
        editor.InsertText("0");
        // The slot is looked up in the current tree by position rather than compared with the
        // earlier reference, so the check holds whether or not undo swaps the node objects.
        editor.Undo();
        Assert.Equal("{2}x+{3}={7}", Latex(editor));
        Assert.Equal(1, editor.Caret.Index);
        Assert.Same(editor.Document.ActiveLine.Content.Children[0], editor.Caret.Slot);
    }

    [Fact]
    public void Up_and_down_move_between_numerator_and_denominator_then_between_lines()
    {
        var editor = new FormulaEditor();
        // A new fraction puts the caret in the numerator; MoveDown and MoveUp switch between its
        // two slots.
        editor.InsertFraction();
        var fraction = (FractionNode)editor.Document.ActiveLine.Content.Children[0];
        editor.MoveDown();
        Assert.Same(fraction.Denominator, editor.Caret.Slot);
        editor.MoveUp();
        Assert.Same(fraction.Numerator, editor.Caret.Slot);

        editor.NewLine();
        editor.MoveUp();
        Assert.Equal(0, editor.Document.ActiveLineIndex);
    }

    [Fact]
    public void Undo_and_redo_restore_the_tree_and_the_caret()
    {
        var editor = new FormulaEditor();
        var history = 0;
        // Counts history notifications; three edits, two undos and two redos must raise at least
        // seven.
        editor.HistoryChanged += (_, _) => history++;
        editor.InsertText("ab");
        editor.InsertFraction();
        editor.InsertText("c");

        // The first undo removes only "c" and keeps the caret in the numerator; the fraction is
        // child 2 because "a" and "b" are separate children.
        editor.Undo();
        Assert.Equal(@"ab\frac{}{}", Latex(editor));
        var numerator = ((FractionNode)editor.Document.ActiveLine.Content.Children[2]).Numerator;
        Assert.Same(numerator, editor.Caret.Slot);

        // The second undo removes the fraction and puts the caret after "ab" at index 2.
        editor.Undo();
        Assert.Equal("ab", Latex(editor));
        Assert.Equal(2, editor.Caret.Index);
        Assert.True(editor.CanRedo);

        // Two redos restore the fraction and the "c", leaving the caret after "c" at index 1 and
        // nothing more to redo.
        editor.Redo();
        editor.Redo();
        Assert.Equal(@"ab\frac{c}{}", Latex(editor));
        Assert.Equal(1, editor.Caret.Index);
        Assert.False(editor.CanRedo);
        Assert.True(history >= 7);
    }

    [Fact]
    public void Backspace_unwraps_an_empty_exponent_and_removes_an_empty_structure()
    {
        var editor = new FormulaEditor();
        editor.InsertText("x");
        editor.InsertPower();
        // Backspace in an empty exponent removes the power and leaves the caret after "x" at index
        // 1.
        editor.Backspace();
        Assert.Equal("x", Latex(editor));
        Assert.Equal(1, editor.Caret.Index);

        // An empty fence goes with a single backspace.
        editor.InsertFence('(', ')');
        editor.Backspace();
        Assert.Equal("x", Latex(editor));

        editor.InsertFraction();
        editor.InsertText("a");
        // ExitStructure leaves the caret just after the fraction.
        editor.ExitStructure();
        editor.Backspace(); // enters the fraction instead of deleting what it holds
        Assert.Equal(@"x\frac{a}{}", Latex(editor));
    }

    [Fact]
    public void Lines_and_columns_are_added_moved_duplicated_and_deleted()
    {
        var editor = new FormulaEditor();
        Assert.False(editor.DeleteActiveLine()); // the only, empty line stays
        editor.InsertText("a");
        // Each NewColumn adds a column to the current band; the third call is refused.
        Assert.True(editor.NewColumn());
        Assert.True(editor.NewColumn());
        Assert.False(editor.NewColumn()); // three columns at most
        // TabForward reports false, so from the last column there is nothing for it to move to.
        Assert.False(editor.TabForward());

        editor.NewLineAtEnd();
        editor.InsertText("b");
        Assert.True(editor.MoveActiveLineUp());
        Assert.Equal(0, editor.Document.ActiveLineIndex);
        Assert.False(editor.CanMoveActiveLineUp);
        Assert.Equal(2, editor.Document.Bands.Count);

        // The duplicate becomes the active line, so "c" lands in Lines[1] while Lines[0] stays
        // "b".
        Assert.True(editor.DuplicateLine());
        editor.InsertText("c");
        Assert.Equal("b", LatexExporter.ToLatex(editor.Document.Lines[0]));
        Assert.Equal("bc", LatexExporter.ToLatex(editor.Document.Lines[1]));

        // Five lines (one, three columns, the copy) drop to four; the empty line added after that
        // is taken out again by backspace.
        Assert.True(editor.DeleteActiveLine());
        Assert.Equal(4, editor.Document.Lines.Count);
        editor.NewLine();
        editor.Backspace(); // an empty line goes with backspace
        Assert.Equal(4, editor.Document.Lines.Count);
    }

    [Fact]
    public void A_text_line_takes_styled_runs_and_its_formatting_is_undone()
    {
        var editor = new FormulaEditor();
        // Switches the empty active line to text mode before typing.
        editor.EnsureActiveLineIsText();
        Assert.True(editor.IsEditingText);
        editor.InsertText("hello world");
        // Placing the caret at 0 and extending to 5 selects "hello", the only part made bold.
        editor.FocusTextCaret(0, 0);
        editor.FocusTextCaret(0, 5, extendSelection: true);
        editor.ToggleBold();
        // With the caret at the end and no selection, italic applies to what is typed next, so
        // only the "!" at index 11 is italic.
        editor.FocusTextCaret(0, 11);
        editor.ToggleItalic();
        editor.InsertText("!");

        var text = editor.Document.ActiveLine.Text!;
        Assert.Equal("hello world!", text.PlainText);
        // RangeAllMatch takes a start and a length, so (5, 6) covers " world".
        Assert.True(text.RangeAllMatch(0, 5, s => s.Bold));
        Assert.False(text.RangeAllMatch(5, 6, s => s.Bold));
        Assert.True(text.RangeAllMatch(11, 1, s => s.Italic));

        editor.SetTextAlignment(TextAlign.Center);
        // Two undos take back the alignment and then the typed "!".
        editor.Undo();
        editor.Undo();
        Assert.Equal(TextAlign.Left, editor.Document.ActiveLine.Text!.Alignment);
        Assert.Equal("hello world", editor.Document.ActiveLine.Text!.PlainText);
    }

    [Fact]
    public void Copy_cut_and_paste_move_formulas_as_latex()
    {
        var editor = new FormulaEditor();
        editor.InsertText("x");
        editor.InsertPower();
        editor.InsertText("2");
        // Selecting the whole formula makes the clipboard text its LaTeX.
        editor.SelectAllFormula();
        Assert.True(editor.HasFormulaSelection);
        Assert.Equal("x^{2}", editor.GetTextForClipboard());

        // The captured mark matches while the selection is unchanged and stops matching once
        // RemoveClipboardTarget deletes it, which empties the line.
        Assert.True(editor.TryCaptureClipboardCut(out var mark));
        Assert.True(editor.ClipboardCutStillMatches(mark));
        Assert.True(editor.RemoveClipboardTarget());
        Assert.False(editor.ClipboardCutStillMatches(mark));
        Assert.True(editor.Document.ActiveLine.Content.IsEmpty);

        // Pasting the mark's payload rebuilds the formula; whitespace only is reported as Empty.
        Assert.Equal(FormulaEditor.ClipboardPasteKind.Formula, editor.PasteClipboardContent(mark.Payload));
        Assert.Equal("x^{2}", Latex(editor));
        Assert.Equal(FormulaEditor.ClipboardPasteKind.Empty, editor.PasteClipboardContent("  "));
    }

    [Fact]
    public void Enter_in_a_system_adds_an_equation_below_the_caret()
    {
        var editor = new FormulaEditor();
        // A two-equation system with the caret in the first equation.
        editor.InsertSystem(2);
        Assert.True(editor.IsCaretInsideEquationSystem);
        editor.InsertText("a");
        // Moving down reaches the second equation, which is both empty and last.
        Assert.True(editor.TryMoveToEquationBelow());
        Assert.True(editor.IsCaretOnEmptyLastEquation());
        editor.InsertText("c");
        // Back in the first equation, the inserted equation goes directly below it, so the order
        // becomes a, b, c in three rows.
        editor.TabBackward();
        Assert.True(editor.TryInsertEquationInSystem());
        editor.InsertText("b");

        var system = Assert.IsType<MatrixNode>(Assert.Single(editor.Document.ActiveLine.Content.Children));
        Assert.Equal(3, system.Rows);
        Assert.Equal(@"\begin{cases}a \\ b \\ c\end{cases}", Latex(editor));
    }

    [Fact]
    public void Nesting_past_the_file_limit_is_refused_with_a_message()
    {
        var editor = new FormulaEditor();
        string? failure = null;
        editor.EditFailed += (_, message) => failure = message;
        // Stops at the first failure or after MaxNodeDepth attempts.
        for (var i = 0; i < ElraNexDocumentSerializer.MaxNodeDepth && failure is null; i++)
            editor.InsertFraction();

        Assert.NotNull(failure);
        // A message other than the raw key shows the text was looked up, and the document still
        // serializes because the edit that would pass the limit was refused.
        Assert.NotEqual("Editor.NestingLimit", failure);
        Assert.NotEmpty(ElraNexDocumentSerializer.ToBytes(editor.Document));
    }

    [Fact]
    public void A_pointer_drag_selects_in_a_slot_and_widens_to_the_structure()
    {
        var editor = new FormulaEditor();
        editor.InsertText("a+");
        editor.InsertFraction();
        editor.InsertText("xy");
        var numerator = editor.Caret.Slot;

        // Dragging from index 0 to 2 inside the numerator selects "xy".
        editor.BeginFormulaPointerSelection(numerator, 0, extendSelection: false);
        editor.UpdateFormulaPointerSelection(2);
        Assert.Equal((0, 2), (editor.FormulaSelectionStart, editor.FormulaSelectionEnd));

        // The parent is the outer row, where the fraction sits at index 2 after "a" and "+".
        Assert.True(editor.TryPointerDragParent(out var parent, out var slot, out var sticky));
        Assert.Equal(2, slot);
        Assert.False(sticky);
        // Promoting widens the selection to the whole fraction; moving the pointer to index 0 of
        // the row then extends it over "a+" as well.
        editor.PromotePointerDrag(parent, slot, sticky, pointerBeforeStructure: true);
        editor.UpdateFormulaPointerSelection(0);
        editor.EndFormulaPointerSelection();
        Assert.False(editor.IsFormulaPointerSelecting);
        Assert.Equal(@"a+\frac{xy}{}", editor.GetTextForClipboard());
    }
}
