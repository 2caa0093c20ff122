using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.App.Views;

namespace ElraNex.Tests.App;

/// <summary>
/// The main window as App builds it (MainWindow with a new MainViewModel, MainView inside), shown
/// headless and driven through its input: keys, text, mouse clicks and its dialogs.
/// </summary>
internal sealed class ProgramWindow
{
    private ProgramWindow(MainWindow window, MainViewModel vm)
    {
        Window = window;
        Vm = vm;
    }

    public MainWindow Window { get; }

    public MainViewModel Vm { get; }

    public MainView View => Window.ShellView!;

    /// <summary>
    /// Shows the window and answers the start: with no last document to reopen, the new-document
    /// dialog, then About on the first run.
    /// </summary>
    public static async Task<ProgramWindow> StartAsync()
    {
        var settings = AppSettingsStore.Load();
        settings.LastDocumentPath = null;
        AppSettingsStore.Save(settings);
        var vm = new MainViewModel();
        var program = new ProgramWindow(new MainWindow { DataContext = vm }, vm);
        program.Window.Show();
        var dialog = await program.DialogAsync();
        var boxes = dialog.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "Ada";
        boxes[1].Text = "Lovelace";
        boxes[2].Text = "Notes";
        await program.AnswerAsync(dialog, b => b.IsDefault);
        if (program.Window.OwnedWindows.Count > 0)
            await program.AnswerAsync(program.Window.OwnedWindows[0], b => b.IsDefault);
        return program;
    }

    /// <summary>Lets the dispatcher run what the last input started (layout, posted work, awaited dialogs).</summary>
    public static async Task PumpAsync()
    {
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Yield();
        }
    }

    /// <summary>Waits until a command that a key started in the background has finished.</summary>
    public static async Task FinishedAsync(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command)
    {
        for (var i = 0; i < 1000 && command.IsRunning; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(5);
        }
        await PumpAsync();
    }

    /// <summary>The dialog the window owns once it has opened.</summary>
    public async Task<Window> DialogAsync()
    {
        for (var i = 0; i < 200 && Window.OwnedWindows.Count == 0; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(5);
        }
        return Window.OwnedWindows[^1];
    }

    /// <summary>Clicks the dialog's first button that matches.</summary>
    public async Task AnswerAsync(Window dialog, Func<Button, bool> button)
    {
        await ClickAsync(dialog.GetLogicalDescendants().OfType<Button>().First(button), dialog);
    }

    /// <summary>A left click in the middle of a control, through the window's pointer input.</summary>
    public async Task ClickAsync(Control control, TopLevel? top = null)
    {
        top ??= Window;
        await PumpAsync();
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(centre, MouseButton.Left);
        top.MouseUp(centre, MouseButton.Left);
        await PumpAsync();
    }

    public Task ClickAsync(string name) => ClickAsync(View.FindControl<Control>(name)!);

    /// <summary>Chooses the menu item bound to a command: runs the command as the item does.</summary>
    public async Task MenuAsync(System.Windows.Input.ICommand command)
    {
        var item = View.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Command == command);
        item.Command!.Execute(item.CommandParameter);
        await PumpAsync();
    }

    public async Task TypeAsync(string text)
    {
        foreach (var ch in text)
            Window.KeyTextInput(ch.ToString());
        await PumpAsync();
    }

    public async Task PressAsync(Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        Window.KeyPress(key, modifiers, PhysicalKey.None, null);
        Window.KeyRelease(key, modifiers, PhysicalKey.None, null);
        await PumpAsync();
    }

    /// <summary>The sheet's line rows as drawn, in order (cells of a column band one by one).</summary>
    public IReadOnlyList<Border> Rows =>
        View.FindControl<StackPanel>("SheetLines")!.Children
            .SelectMany(c => c is Grid band ? band.Children : [c])
            .OfType<Border>().Where(b => b.Tag is int).ToList();

    /// <summary>The texts the formula renderer of a drawn line shows.</summary>
    public static string Drawn(Control row) =>
        string.Concat(row.GetVisualDescendants().OfType<FormulaRenderer>().Take(1)
            .SelectMany(r => r.GetVisualDescendants().OfType<TextBlock>()).Select(t => t.Text));
}
