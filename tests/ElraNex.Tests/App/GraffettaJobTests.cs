/*
 * Tests the mascot assistant end to end in a headless window. The mascot button turns the
 * assistant on, a question typed into the bubble's text box is answered from the manual, and the
 * visual guide highlights the control a question names. OpenAssistantAsync and AskAsync wait on
 * view-model flags instead of fixed delays. The class belongs to OllamaCollection together with
 * the OCR tests. Each test ends by turning the assistant off or closing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using ElraNex.App.Localization;
using ElraNex.App.Views;
using ElraNex.Core.Ocr;
using ElraNex.Tests.Documents;
using ElraNex.Tests.Help;
using Xunit;

namespace ElraNex.Tests.App;

[Collection(OllamaCollection.Name)]
public sealed class GraffettaJobTests
{
    [AvaloniaFact]
    public async Task The_mascot_turns_the_assistant_on_and_a_question_is_answered_from_the_manual()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Assistant");

        await OpenAssistantAsync(sheet);
        await AskAsync(sheet, "How do I read a formula from the screen with OCR?");

        // Both passages come from one section of the manual, which is named once.
        Assert.Equal("Reading formulas with OCR", sheet.Vm.GraffettaSectionTitle);
        Assert.Contains("OCR from screen lets you drag a rectangle around a region of the screen", sheet.Vm.GraffettaAnswer);
        // Turned off again so the enabled state is not left on after the test.
        sheet.Vm.SetGraffettaEnabled(false);
    }

    [AvaloniaFact]
    public async Task The_visual_guide_points_at_the_control_the_question_names()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Assistant");
        await OpenAssistantAsync(sheet);

        // The guide in full motion: the mascot walks out to the control (the tests' setting keeps
        // only the outline).
        string? reduced = Environment.GetEnvironmentVariable("MATE_REDUCED_MOTION");
        Environment.SetEnvironmentVariable("MATE_REDUCED_MOTION", "0");
        try
        {
            await AskAsync(sheet, "How do I save the document?");
        }
        finally
        {
            // Restored in finally to its earlier value, the reduced setting HeadlessApp gives
            // every test.
            Environment.SetEnvironmentVariable("MATE_REDUCED_MOTION", reduced);
        }

        Assert.True(sheet.Vm.HasGraffettaGuide);
        // The answer from the manual stays beside the guide.
        Assert.Contains("Save (Ctrl+S) writes the document", sheet.Vm.GraffettaAnswer);
        var save = sheet.Menu("MenuFileSave");
        var home = Mascot(sheet);
        // The home mascot fades to zero opacity while the guide's own mascot is out beside the
        // control.
        await SheetWindow.WaitUntilAsync(() => home.Opacity == 0);

        // The File menu is open on a gold Save item, framed by the guide's outline, with the
        // guide's own mascot out beside it.
        Assert.True(sheet.Menu("GuideFileMenu").IsSubMenuOpen);
        Assert.Equal(Brushes.Gold, save.Background);
        var shown = sheet.Window.GetVisualDescendants().Where(v => v.IsEffectivelyVisible).ToList();
        // The outline is the one visible border drawn in dark orange. Its size and window position
        // must match the Save item exactly.
        var frame = shown.OfType<Border>().Single(b => b.BorderBrush == Brushes.DarkOrange);
        Assert.Equal(save.Bounds.Size, new Size(frame.Width, frame.Height));
        Assert.Equal(save.TranslatePoint(default, sheet.Window), frame.TranslatePoint(default, sheet.Window));
        Assert.Contains(shown.OfType<MatePebble>(), m => m != home);

        sheet.Vm.CloseGraffettaCommand.Execute(null);
        // Closing brings the home mascot back to full opacity and shuts the File menu the guide
        // opened.
        await SheetWindow.WaitUntilAsync(() => home.Opacity == 1);
        Assert.False(sheet.Menu("GuideFileMenu").IsSubMenuOpen);
    }

    [AvaloniaFact]
    public async Task After_a_failed_preparation_the_assistant_opens_with_its_greeting()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Assistant");
        string? standIn = Environment.GetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable);
        // Pointing the engine address at a free local port makes preparation fail, which shows a
        // failure dialog titled with the assistant's name.
        Environment.SetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable, $"http://127.0.0.1:{OllamaStandIn.FreePort()}");
        try
        {
            MascotButton(sheet).Command!.Execute(null);
            var failure = await sheet.DialogAsync();
            Assert.Equal(Localizer.T("Graffetta.Title"), failure.Title);
            failure.Close();
            await SheetWindow.WaitUntilAsync(() => !sheet.Vm.IsGraffettaBusy);
            Assert.False(sheet.Vm.IsGraffettaEnabled);
        }
        finally
        {
            // The earlier address is put back even if an assertion fails, so later tests reach the
            // engine again.
            Environment.SetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable, standIn);
        }

        // After the failure the assistant still opens normally. With no question asked yet, it
        // shows its greeting.
        await OpenAssistantAsync(sheet);
        Assert.Equal(Localizer.T("Graffetta.Greeting"), sheet.Vm.GraffettaAnswer);
        sheet.Vm.SetGraffettaEnabled(false);
    }

    private static MatePebble Mascot(SheetWindow sheet) => sheet.Window.ShellView!.FindControl<MatePebble>("GraffettaMate")!;

    /// <summary>
    /// The mascot sits inside a button, and that button's command is what the tests execute.
    /// </summary>
    private static Button MascotButton(SheetWindow sheet) => Mascot(sheet).FindLogicalAncestorOfType<Button>()!;

    private static async Task OpenAssistantAsync(SheetWindow sheet)
    {
        MascotButton(sheet).Command!.Execute(null);
        await SheetWindow.WaitUntilAsync(() => sheet.Vm.IsGraffettaOpen && !sheet.Vm.IsGraffettaBusy);
        Assert.True(sheet.Vm.IsGraffettaEnabled);
    }

    private static async Task AskAsync(SheetWindow sheet, string question)
    {
        // The text box is the only one inside the MateBubble border. Focusing it sends the typed
        // keys and Enter there.
        var box = sheet.Window.ShellView!.FindControl<Border>("MateBubble")!.GetLogicalDescendants().OfType<TextBox>().Single();
        box.Focus();
        sheet.Type(question);
        sheet.Press(Key.Enter);
        // Finishes when the view model records this exact question and is no longer busy, so an
        // earlier answer cannot pass for this one.
        await SheetWindow.WaitUntilAsync(() => sheet.Vm.GraffettaAskedQuestion == question && !sheet.Vm.IsGraffettaBusy);
    }
}
