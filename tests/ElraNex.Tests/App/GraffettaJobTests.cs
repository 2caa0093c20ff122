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
using ElraNex.Tests.Help;
using Xunit;

namespace ElraNex.Tests.App;

[Collection(OllamaCollection.Name)]
public sealed class GraffettaJobTests
{
    [AvaloniaFact]
    public async Task The_mascot_turns_the_assistant_on_and_a_question_is_answered_from_the_manual()
    {
        await using var app = await AppWindowDriver.StartAsync();

        await OpenAssistantAsync(app);
        await AskAsync(app, "How do I read a formula from the screen with OCR?");

        // Both passages come from one section of the manual, which is named once.
        Assert.Equal("Reading formulas with OCR", app.Vm.GraffettaSectionTitle);
        Assert.Contains("OCR from screen lets you drag a rectangle around a region of the screen", app.Vm.GraffettaAnswer);
    }

    [AvaloniaFact]
    public async Task The_visual_guide_points_at_the_control_the_question_names()
    {
        await using var app = await AppWindowDriver.StartAsync();
        await OpenAssistantAsync(app);

        await AskAsync(app, "How do I save the document?");
        Assert.True(app.Vm.HasGraffettaGuide);
        // The answer from the manual stays beside the guide.
        Assert.Contains("Save (Ctrl+S) writes the document", app.Vm.GraffettaAnswer);
        var save = app.View.FindControl<MenuItem>("MenuFileSave")!;
        var home = app.View.FindControl<MatePebble>("GraffettaMate")!;
        await AppWindowDriver.WaitUntilAsync(() => home.Opacity == 0, 5000);

        // The File menu is open on a gold Save item, framed by the guide's outline, with the
        // guide's own mascot out beside it.
        Assert.True(app.View.FindControl<MenuItem>("GuideFileMenu")!.IsSubMenuOpen);
        Assert.Equal(Brushes.Gold, save.Background);
        var shown = app.Window.GetVisualDescendants().Where(v => v.IsEffectivelyVisible).ToList();
        var frame = shown.OfType<Border>().Single(b => b.BorderBrush == Brushes.DarkOrange);
        Assert.Equal(save.Bounds.Size, new Size(frame.Width, frame.Height));
        Assert.Equal(save.TranslatePoint(default, app.Window), frame.TranslatePoint(default, app.Window));
        Assert.Contains(shown.OfType<MatePebble>(), m => m != home);

        app.Vm.CloseGraffettaCommand.Execute(null);
        await AppWindowDriver.PumpAsync();
        Assert.Equal(1, home.Opacity);
        Assert.False(app.View.FindControl<MenuItem>("GuideFileMenu")!.IsSubMenuOpen);
    }

    [AvaloniaFact]
    public async Task After_a_failed_preparation_the_assistant_opens_with_its_greeting()
    {
        await using var app = await AppWindowDriver.StartAsync();
        string? standIn = Environment.GetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable);
        Environment.SetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable, $"http://127.0.0.1:{OllamaStandIn.FreePort()}");
        try
        {
            Mascot(app).Command!.Execute(null);
            (await app.WaitForWindowAsync<Window>(w => w.Title == Localizer.T("Graffetta.Title"))).Close();
            await AppWindowDriver.WaitUntilAsync(() => !app.Vm.IsGraffettaBusy);
            Assert.False(app.Vm.IsGraffettaEnabled);
        }
        finally
        {
            Environment.SetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable, standIn);
        }

        await OpenAssistantAsync(app);
        Assert.Equal(Localizer.T("Graffetta.Greeting"), app.Vm.GraffettaAnswer);
    }

    private static Button Mascot(AppWindowDriver app) =>
        app.View.FindControl<MatePebble>("GraffettaMate")!.FindLogicalAncestorOfType<Button>()!;

    private static async Task OpenAssistantAsync(AppWindowDriver app)
    {
        Mascot(app).Command!.Execute(null);
        await AppWindowDriver.WaitUntilAsync(() => app.Vm.IsGraffettaOpen && !app.Vm.IsGraffettaBusy);
        Assert.True(app.Vm.IsGraffettaEnabled);
    }

    private static async Task AskAsync(AppWindowDriver app, string question)
    {
        var box = app.View.FindControl<Border>("MateBubble")!.GetLogicalDescendants().OfType<TextBox>().Single();
        box.Focus();
        app.Window.KeyTextInput(question);
        app.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await AppWindowDriver.WaitUntilAsync(() => app.Vm.GraffettaAskedQuestion == question && !app.Vm.IsGraffettaBusy);
    }
}
