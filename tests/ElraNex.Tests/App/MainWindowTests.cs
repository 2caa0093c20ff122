/*
 * Starts the whole program headlessly through ProgramWindow and checks what a user sees: the first
 * empty row, the window title, a typed formula drawn and previewed as LaTeX, long formulas
 * wrapping, and the save prompt on close. The close test starts two separate program windows, one
 * left untouched and one edited. It shows that only the edited one asks before closing.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using Xunit;

namespace ElraNex.Tests.App;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public async Task The_program_starts_on_an_empty_sheet_and_a_typed_formula_is_drawn_and_previewed()
    {
        using var program = await ProgramWindow.StartAsync();
        var row = Assert.Single(program.Rows);
        // An empty row draws as a single placeholder box.
        Assert.Equal("□", ProgramWindow.Drawn(row));
        Assert.Equal("StoneMate — Notes", program.Window.Title);

        await program.TypeAsync("x+1");

        Assert.Equal("x+1", ProgramWindow.Drawn(Assert.Single(program.Rows)));
        Assert.Equal("x+1", program.Vm.LatexPreview);

        // A formula longer than the sheet is wide wraps before the term that would cross the edge.
        await program.TypeAsync(string.Concat(Enumerable.Repeat("+x", 80)));
        var line = program.Rows.Single().GetVisualDescendants().OfType<MathRowPanel>().First();
        // Every term's right edge stays within the row's width, allowing half a pixel for
        // rounding. The row is then taller than two terms stacked, so it has wrapped.
        Assert.All(line.Children, term => Assert.True(term.Bounds.Right <= line.Bounds.Width + 0.5, $"{term.Bounds.Right} > {line.Bounds.Width}"));
        Assert.True(line.Bounds.Height > 2 * line.Children[0].Bounds.Height);
    }

    [AvaloniaFact]
    public async Task Closing_asks_to_save_only_when_the_sheet_changed()
    {
        using var unchanged = await ProgramWindow.StartAsync();
        unchanged.Window.Close();
        await ProgramWindow.PumpAsync();
        // An unchanged sheet closes without opening any owned dialog window.
        Assert.Empty(unchanged.Window.OwnedWindows);
        Assert.False(unchanged.Window.IsVisible);

        using var changed = await ProgramWindow.StartAsync();
        await changed.TypeAsync("y");
        changed.Window.Close();
        var prompt = await changed.DialogAsync();
        Assert.True(changed.Window.IsVisible);
        Assert.Contains("Notes", string.Concat(prompt.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)));

        // Cancel keeps the window open. The second close is answered with Don't save, which closes
        // the window.
        await changed.AnswerAsync("Cancel");
        Assert.True(changed.Window.IsVisible);

        changed.Window.Close();
        await changed.AnswerAsync("Don't save");
        Assert.False(changed.Window.IsVisible);
    }
}
