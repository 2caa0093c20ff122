using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Controls;
using ElraNex.App.ViewModels;
using ElraNex.App.Views;
using ElraNex.Tests.Documents;

namespace ElraNex.Tests.App;

/// <summary>
/// The documents helper's window, started on a new document, driven further through its input:
/// mouse clicks on any control, keys with modifiers, menu items, and the lines the sheet draws.
/// </summary>
internal sealed class ProgramWindow : IDisposable
{
    private readonly SheetWindow _sheet;

    private ProgramWindow(SheetWindow sheet) => _sheet = sheet;

    public MainWindow Window => _sheet.Window;

    public MainViewModel Vm => _sheet.Vm;

    public MainView View => Window.ShellView!;

    public static async Task<ProgramWindow> StartAsync() => new(await SheetWindow.ShowNewDocumentAsync("Notes"));

    public Task<Window> DialogAsync() => _sheet.DialogAsync();

    /// <summary>Lets the dispatcher run what the last input started (layout, posted work, closed dialogs).</summary>
    public static async Task PumpAsync()
    {
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Yield();
        }
    }

    /// <summary>Waits until a command that a key started in the background has finished.</summary>
    public static async Task FinishedAsync(IAsyncRelayCommand command)
    {
        await SheetWindow.WaitUntilAsync(() => !command.IsRunning);
        await PumpAsync();
    }

    /// <summary>Clicks the button with this caption in the open dialog.</summary>
    public async Task AnswerAsync(string caption)
    {
        SheetWindow.Click(await DialogAsync(), caption);
        await PumpAsync();
    }

    /// <summary>A left click in the middle of a control, through the window's pointer input.</summary>
    public async Task ClickAsync(Control control)
    {
        await PumpAsync();
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), Window)!.Value;
        Window.MouseDown(centre, MouseButton.Left);
        Window.MouseUp(centre, MouseButton.Left);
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

    /// <summary>The sheet's line rows as drawn, in order (the cells of a column band one by one).</summary>
    public IReadOnlyList<Border> Rows =>
        View.FindControl<StackPanel>("SheetLines")!.Children
            .SelectMany(c => c is Grid band ? band.Children : [c])
            .OfType<Border>().Where(b => b.Tag is int).ToList();

    /// <summary>The texts the formula renderer of a drawn line shows.</summary>
    public static string Drawn(Control row) =>
        string.Concat(row.GetVisualDescendants().OfType<FormulaRenderer>().Take(1)
            .SelectMany(r => r.GetVisualDescendants().OfType<TextBlock>()).Select(t => t.Text));

    public void Dispose() => _sheet.Dispose();
}
