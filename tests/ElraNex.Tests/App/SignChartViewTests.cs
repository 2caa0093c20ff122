/*
 * Drives the real sheet window headlessly to check the sign chart tab. With no edition set, the
 * tab stays closed. With premium forced on, a chart is built by simulated clicks and typing,
 * inserted into the sheet as an image, reopened from the sheet and cleared through a confirmation
 * dialog. Dispose resets the forced edition so one test's override cannot reach later tests. Every
 * input helper pumps the UI dispatcher afterwards so commands and bindings settle before
 * assertions read the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.Core.Plotting;
using ElraNex.Core.Settings;
using ElraNex.Tests.Documents;
using Xunit;

namespace ElraNex.Tests.App;

/// <summary>The sign chart as the program shows it, behind the licence gate.</summary>
public sealed class SignChartViewTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so passing null here
    /// means every test starts without an edition override unless it sets one itself.
    /// </summary>
    public void Dispose() => PremiumAccess.SetEditionForTesting(null);

    /// <summary>The main window on a new document, with the sign chart tab chosen.</summary>
    private static async Task<SheetWindow> OpenAsync()
    {
        var sheet = await SheetWindow.ShowNewDocumentAsync("Signs");
        // First throws if no button with this Name is in the visual tree.
        var tab = sheet.Window.GetVisualDescendants().OfType<Button>().First(b => b.Name == "GuideTabSignChart");
        // Runs the tab's command directly instead of clicking it; the RunJobs call after it
        // flushes queued work so the panel state is current when the caller asserts.
        tab.Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();
        return sheet;
    }

    private static void Click(Window window, Visual target, double x, double y)
    {
        // Headless mouse input takes window coordinates, so a point given in the target's own
        // coordinates is translated first; the ! assumes the target sits in this window's tree.
        var p = target.TranslatePoint(new Point(x, y), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        // Pumping between press and release lets press handlers, such as focus changes, run before
        // the release arrives.
        Dispatcher.UIThread.RunJobs();
        window.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task The_sign_chart_tab_is_refused_while_locked()
    {
        using var sheet = await OpenAsync();
        var (vm, window) = (sheet.Vm, sheet.Window);
        // With no edition set, choosing the tab leaves the panel flag false, and the single chart
        // control exists but is not effectively visible.
        Assert.False(vm.IsSignChartPanelOpen);
        Assert.False(window.GetVisualDescendants().OfType<SignChartControl>().Single().IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Columns_signs_and_labels_are_drawn_by_hand_inserted_into_the_sheet_and_edited_again()
    {
        // Set before the window opens so the gate already admits the tab when it is chosen.
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        using var sheet = await OpenAsync();
        var (vm, window) = (sheet.Vm, sheet.Window);
        var chart = window.GetVisualDescendants().OfType<SignChartControl>().Single();
        // The layout depends on the current scene and the control's size, so it is recomputed
        // after each change that adds columns.
        SignChartLayout Layout() => SignChartLayout.Compute(vm.SignChartScene!, (float)chart.Bounds.Width, (float)chart.Bounds.Height);

        var l = Layout();
        // One click on the axis in the middle of the chart adds one zero column.
        Click(window, chart, (l.ChartLeft + l.ChartRight) / 2, l.AxisY);
        Assert.Single(vm.SignChartScene!.Zeros);

        // The new zero moves the column edges, so positions are taken from a fresh layout.
        l = Layout();
        // One click on the left cell and two on the right cell; the test expects one click to
        // leave Plus and two to leave Minus.
        Click(window, chart, (l.ChartLeft + l.ZeroXs[0]) / 2, l.FactorRowCenterY(0));
        Click(window, chart, (l.ZeroXs[0] + l.ChartRight) / 2, l.FactorRowCenterY(0));
        Click(window, chart, (l.ZeroXs[0] + l.ChartRight) / 2, l.FactorRowCenterY(0));
        Assert.Equal([SignMark.Plus, SignMark.Minus], vm.SignChartScene!.Factors[0].IntervalSigns);

        // Selecting the column hands the label box the focus.
        Click(window, chart, l.ZeroXs[0], l.AxisY);
        // The typed digit goes to the label box that took focus, and Enter commits it to the
        // zero's label.
        window.KeyTextInput("3");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("3", vm.SignChartScene!.Zeros[0].Label);

        // Adding a factor and then undoing must leave exactly the one factor already there.
        vm.AddSignChartFactorCommand.Execute(null);
        vm.UndoSignChartCommand.Execute(null);
        Assert.Single(vm.SignChartScene!.Factors);

        vm.InsertSignChartIntoSheetCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.False(vm.IsSignChartPanelOpen);
        // Finds the sheet's line container by name and the single Image inside it, which is the
        // inserted chart.
        var lines = window.GetVisualDescendants().OfType<StackPanel>().Single(x => x.Name == "SheetLines");
        var at = lines.GetVisualDescendants().OfType<Image>().Single().TranslatePoint(new Point(40, 40), window)!.Value;
        // Two clicks at one point inside the image are expected to reopen the panel with the
        // earlier label intact.
        Click(window, window, at.X, at.Y);
        Click(window, window, at.X, at.Y);
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.IsSignChartPanelOpen);
        Assert.Equal("3", vm.SignChartScene!.Zeros[0].Label);

        // The clear waits on a dialog owned by the main window, so its task is started but not
        // awaited.
        var clearing = vm.ClearSignChartCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        // The newest owned window is the dialog; raising Click on its default button confirms,
        // after which the task must have completed and the zeros are gone.
        window.OwnedWindows.Last().GetVisualDescendants().OfType<Button>().First(b => b.IsDefault)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(clearing.IsCompleted);
        Assert.Empty(vm.SignChartScene!.Zeros);
    }
}
