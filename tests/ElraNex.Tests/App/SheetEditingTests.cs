/*
 * Drives a freshly started program window through real input (pointer clicks at control centres,
 * typed characters and key presses with modifiers) and checks the outcome in the view model's
 * LaTeX preview and lines, in the rows the sheet draws and, for copy and paste, on the window's
 * clipboard. Each test starts its own ProgramWindow in a using block. Every input helper pumps the
 * dispatcher, so an assertion sees what the last key or click did. Commands that run in the
 * background are awaited with FinishedAsync before their effects are checked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using Xunit;

namespace ElraNex.Tests.App;

public sealed class SheetEditingTests
{
    /// <summary>
    /// Each toolbar structure is inserted on an empty line, filled with "1" at the caret and
    /// compared with its LaTeX; two Ctrl+Z steps then empty the line, so the next structure starts
    /// from "".
    /// </summary>
    [AvaloniaFact]
    public async Task Toolbar_structures_fill_from_the_keyboard_with_slot_moves_undo_and_redo_in_the_preview()
    {
        using var program = await ProgramWindow.StartAsync();
        (string Tab, string Button, string Latex)[] structures =
        [
            ("GuideTabBase", "GuideFraction", @"\frac{1}{}"),
            ("GuideTabBase", "GuidePower", "1^{}"),
            ("GuideTabBase", "GuideSubscript", "1_{}"),
            ("GuideTabBase", "GuideParens", @"\left(1\right)"),
            ("GuideTabBase", "GuideBrackets", @"\left[1\right]"),
            ("GuideTabBase", "GuideAbs", @"\left|1\right|"),
            ("GuideTabBase", "GuideRoot", @"\sqrt{1}"),
            ("GuideTabBase", "GuideRootIndex", @"\sqrt[1]{}"),
            ("GuideTabAnalysis", "GuideSum", @"\Sigma_{1}^{}"),
            ("GuideTabAnalysis", "GuideProduct", @"\Pi_{1}^{}"),
            ("GuideTabAnalysis", "GuideIntegral", @"\int_{1}^{}"),
            ("GuideTabAnalysis", "GuideLimit", @"\lim_{x\to{1}}{}"),
            ("GuideTabAnalysis", "GuideDerivative", @"\frac{d}{\mathrm{dx}}{1}"),
            ("GuideTabLog", "GuideLog", @"\log_{1}\left({}\right)"),
            ("GuideTabTrig", "GuideSin", @"\sin\left(1\right)"),
            ("GuideTabSymbols", "GuidePi", @"\pi 1"),
            ("GuideTabMatrix", "GuideMat2x2", @"\begin{pmatrix}1 &  \\  & \end{pmatrix}"),
            ("GuideTabMatrix", "GuideSys3", @"\begin{cases}1 \\  \\ \end{cases}"),
        ];
        // The expected strings show which slot takes the caret first: the numerator of a fraction,
        // the index of a root with index, the lower bound of sum, product and integral, and after
        // the symbol for pi.
        foreach (var (tab, button, latex) in structures)
        {
            await program.ClickAsync(tab);
            await program.ClickAsync(button);
            await program.TypeAsync("1");
            Assert.Equal(latex, program.Vm.LatexPreview);
            await program.PressAsync(Key.Z, RawInputModifiers.Control);
            await program.PressAsync(Key.Z, RawInputModifiers.Control);
            Assert.Equal("", program.Vm.LatexPreview);
        }

        // Tab from the base of log with base enters the placeholder of its argument.
        await program.ClickAsync("GuideTabLog");
        await program.ClickAsync("GuideLog");
        await program.TypeAsync("2");
        await program.PressAsync(Key.Tab);
        await program.TypeAsync("8");
        Assert.Equal(@"\log_{2}\left({8}\right)", program.Vm.LatexPreview);
        for (var step = 0; step < 3; step++)
            await program.PressAsync(Key.Z, RawInputModifiers.Control);
        Assert.Equal("", program.Vm.LatexPreview);

        await program.ClickAsync("GuideTabBase");
        await program.ClickAsync("GuideFraction");
        await program.TypeAsync("1");
        await program.PressAsync(Key.Tab);
        await program.TypeAsync("2");
        await program.PressAsync(Key.Tab);
        await program.TypeAsync("+");
        // Shift+Tab goes back from after the + into the fraction's denominator after the 2, so the
        // 3 turns it into 23.
        await program.PressAsync(Key.Tab, RawInputModifiers.Shift);
        await program.TypeAsync("3");
        Assert.Equal(@"\frac{1}{23}+", program.Vm.LatexPreview);
        // Drawn joins the renderer's TextBlock texts, so the numerator 1 and the denominator 23
        // followed by + read as 123+.
        Assert.Equal("123+", ProgramWindow.Drawn(Assert.Single(program.Rows)));

        // Ctrl+Z removes only the last typed 3, and Ctrl+Y puts it back.
        await program.PressAsync(Key.Z, RawInputModifiers.Control);
        Assert.Equal(@"\frac{1}{2}+", program.Vm.LatexPreview);
        await program.PressAsync(Key.Y, RawInputModifiers.Control);
        Assert.Equal(@"\frac{1}{23}+", program.Vm.LatexPreview);
        // The Edit menu's undo and redo must act like the keys: one step back and one forward
        // leaves the row drawn as 123+.
        await program.MenuAsync(program.Vm.UndoEditCommand);
        await program.MenuAsync(program.Vm.RedoEditCommand);
        Assert.Equal("123+", ProgramWindow.Drawn(Assert.Single(program.Rows)));
    }

    /// <summary>
    /// Before the moves the lines read a,b,c,-,t,t; Alt+Up and the menu command each move the
    /// active line, the duplicate at the end, up by one place.
    /// </summary>
    [AvaloniaFact]
    public async Task Edit_menu_adds_moves_duplicates_and_deletes_lines_after_asking()
    {
        using var program = await ProgramWindow.StartAsync();
        await program.TypeAsync("a");
        await program.MenuAsync(program.Vm.NewLineCommand);
        await program.TypeAsync("b");
        await program.MenuAsync(program.Vm.NewColumnCommand);
        await program.TypeAsync("c");
        await program.MenuAsync(program.Vm.InsertSeparatorLineCommand);
        await program.MenuAsync(program.Vm.InsertTextLineCommand);
        await program.TypeAsync("t");
        await program.MenuAsync(program.Vm.DuplicateExpressionCommand);
        await program.PressAsync(Key.Up, RawInputModifiers.Alt);
        await program.MenuAsync(program.Vm.MoveActiveLineUpCommand);

        string Kinds() => string.Join(",", program.Vm.Lines.Select(l =>
            l.IsSeparator ? "-" : l.IsText ? l.Text!.PlainText : LatexOf(l)));
        Assert.Equal("a,b,c,t,-,t", Kinds());
        // Rows splits the b|c column band into its two cells, so six lines give six rows and row 1
        // is b.
        Assert.Equal(6, program.Rows.Count);
        Assert.Equal("b", ProgramWindow.Drawn(program.Rows[1]));

        // Ctrl+Shift+Delete removes the active line, the t just moved, only after a confirmation;
        // answering No keeps all six.
        await program.PressAsync(Key.Delete, RawInputModifiers.Control | RawInputModifiers.Shift);
        await program.AnswerAsync("No");
        Assert.Equal("a,b,c,t,-,t", Kinds());

        await program.PressAsync(Key.Delete, RawInputModifiers.Control | RawInputModifiers.Shift);
        await program.AnswerAsync("Yes");
        Assert.Equal("a,b,c,-,t", Kinds());
        Assert.Equal(5, program.Rows.Count);

        // A formula line that would cross a page break starts on the next page instead.
        for (var i = 0; i < 40; i++)
        {
            await program.MenuAsync(program.Vm.NewLineCommand);
            await program.TypeAsync("x");
        }

        var sheetBorder = program.View.FindControl<Border>("SheetBorder")!;
        // Only rows holding a FormulaRenderer are checked: the floored page index of each row's
        // top and of its last pixel row must agree, so with a page height of 1000, a row from 990
        // to 1010 would fail.
        Assert.All(program.Rows.Where(r => r.GetVisualDescendants().OfType<FormulaRenderer>().Any()), row =>
        {
            var top = row.TranslatePoint(default, sheetBorder)!.Value.Y;
            // The -1 keeps a row ending exactly at a break on the page above: top 900 with height
            // 100 gives 999, still page 0.
            Assert.Equal(Math.Floor(top / ExportPageMetrics.PageHeightPx), Math.Floor((top + row.Bounds.Height - 1) / ExportPageMetrics.PageHeightPx));
        });
    }

    [AvaloniaFact]
    public async Task Deleting_one_cell_of_a_column_band_keeps_the_other_cell_on_the_sheet()
    {
        using var program = await ProgramWindow.StartAsync();
        // c goes into a new column beside b, so both share one band; clicking row 0, the b cell,
        // makes it active before the delete.
        await program.TypeAsync("b");
        await program.MenuAsync(program.Vm.NewColumnCommand);
        await program.TypeAsync("c");
        await program.ClickAsync(program.Rows[0]);
        await program.PressAsync(Key.Delete, RawInputModifiers.Control | RawInputModifiers.Shift);
        await program.AnswerAsync("Yes");

        Assert.Equal("c", LatexOf(Assert.Single(program.Vm.Lines)));
        Assert.Equal("c", ProgramWindow.Drawn(Assert.Single(program.Rows)));
    }

    [AvaloniaFact]
    public async Task Clicking_another_line_ends_the_active_drawing_of_the_formula_line_left()
    {
        using var program = await ProgramWindow.StartAsync();
        await program.TypeAsync("z");
        await program.MenuAsync(program.Vm.InsertTextLineCommand);
        await program.ClickAsync(program.Rows[0]);
        await program.ClickAsync(program.Rows[1]);

        var left = program.Rows[0].GetVisualDescendants().OfType<ElraNex.App.Controls.FormulaRenderer>().Single();
        Assert.True(program.Vm.Lines[1].IsText && program.Vm.Editor.Document.ActiveLineIndex == 1);
        Assert.False(left.IsActiveLine);
    }

    [AvaloniaFact]
    public async Task Text_toolbar_formats_the_selected_text_and_the_title_size_is_drawn_larger()
    {
        using var program = await ProgramWindow.StartAsync();
        await program.MenuAsync(program.Vm.InsertTextLineCommand);
        await program.TypeAsync("Hello");
        // Ctrl+A selects all of Hello, so the buttons format one run that covers the whole text.
        await program.PressAsync(Key.A, RawInputModifiers.Control);
        await program.ClickAsync("GuideBold");
        await program.ClickAsync("GuideItalic");
        await program.ClickAsync("GuideUnderline");
        await program.ClickAsync("GuideAlignCenter");
        // The normal size is measured before switching to the title size; title text must draw at
        // 1.5 times it, compared to 3 decimal places.
        var normal = DrawnFontSize(program.Rows[1]);
        await program.ClickAsync("GuideTitleSize");

        var text = program.Vm.Lines[1].Text!;
        var run = Assert.Single(text.Runs);
        Assert.True(run.Style.Bold && run.Style.Italic && run.Style.Underline);
        Assert.Equal((TextFontSizeKind.Title, TextAlign.Center), (text.FontSize, text.Alignment));
        Assert.Equal(normal * 1.5, DrawnFontSize(program.Rows[1]), 3);

        await program.ClickAsync("GuideNormalSize");
        Assert.Equal(normal, DrawnFontSize(program.Rows[1]), 3);
    }

    [AvaloniaFact]
    public async Task Lines_copy_and_cut_as_latex_and_paste_back_as_formula_and_image()
    {
        using var program = await ProgramWindow.StartAsync();
        var clipboard = program.Window.Clipboard!;
        await program.ClickAsync("GuideFraction");
        await program.TypeAsync("1");
        await program.PressAsync(Key.Tab);
        await program.TypeAsync("2");

        await program.PressAsync(Key.C, RawInputModifiers.Control);
        await ProgramWindow.FinishedAsync(program.Vm.CopyToClipboardCommand);
        Assert.Equal(@"\frac{1}{2}", await clipboard.TryGetTextAsync());

        // The clipboard holds other text first, so the check after the cut shows that the cut
        // wrote the fraction itself.
        await clipboard.SetTextAsync(@"\sqrt{x}");
        await program.PressAsync(Key.X, RawInputModifiers.Control);
        await ProgramWindow.FinishedAsync(program.Vm.CutToClipboardCommand);
        Assert.Equal(@"\frac{1}{2}", await clipboard.TryGetTextAsync());
        Assert.Equal("", program.Vm.LatexPreview);

        // Paste reads the LaTeX cut above and rebuilds the fraction, drawn as 12.
        await program.PressAsync(Key.V, RawInputModifiers.Control);
        await ProgramWindow.FinishedAsync(program.Vm.PasteFromClipboardCommand);
        Assert.Equal(@"\frac{1}{2}", program.Vm.LatexPreview);
        Assert.Equal("12", ProgramWindow.Drawn(Assert.Single(program.Rows)));

        await program.MenuAsync(program.Vm.NewLineCommand);
        // An 8 by 4 bitmap at 96 DPI is pasted on a new line, and the pasted line's PNG is decoded
        // to check that its size is kept.
        await clipboard.SetBitmapAsync(new WriteableBitmap(new PixelSize(8, 4), new Vector(96, 96)));
        await program.PressAsync(Key.V, RawInputModifiers.Control);
        await ProgramWindow.FinishedAsync(program.Vm.PasteFromClipboardCommand);

        using var pasted = new Bitmap(new MemoryStream(program.Vm.Lines[^1].Graph!.ImagePng!));
        Assert.Equal(new PixelSize(8, 4), pasted.PixelSize);
        Assert.NotEmpty(program.Rows[^1].GetVisualDescendants().OfType<Image>());
    }

    /// <summary>
    /// Turns one document line into LaTeX with the exporter, used to name formula lines in the
    /// Kinds check.
    /// </summary>
    private static string LatexOf(DocumentLine line) => ElraNex.Core.Export.LatexExporter.ToLatex(line);

    /// <summary>
    /// Takes the first TextBlock whose Text is Hello or that holds inlines, since formatted text
    /// may be drawn as inline runs.
    /// </summary>
    private static double DrawnFontSize(Control row) =>
        row.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Hello" || t.Inlines?.Count > 0).FontSize;
}
