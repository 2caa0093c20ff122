using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.App.Views;
using Xunit;

namespace ElraNex.Tests.Documents;

/// <summary>
/// The main window as the program shows it (App's Fluent theme, MainWindow over a new MainViewModel,
/// Avalonia's own file dialogs as under X11), with a hand for its modal dialogs. The settings it
/// changes are put back when it is disposed.
/// </summary>
internal sealed class SheetWindow : IDisposable
{
    private readonly string? _settings;

    private SheetWindow(MainWindow window, MainViewModel vm, string? settings)
    {
        Window = window;
        Vm = vm;
        _settings = settings;
    }

    public MainWindow Window { get; }

    public MainViewModel Vm { get; }

    /// <summary>Shows the window; with no last document to reopen, the start asks for author and title.</summary>
    public static SheetWindow Show()
    {
        var styles = Application.Current!.Styles;
        if (!styles.OfType<FluentTheme>().Any())
            styles.Add(new FluentTheme());
        // The headless session gives each test its own service scope, so the dialogs are bound each time.
        var builder = AppBuilder.Configure<Application>().UseManagedSystemDialogs();
        builder.AfterSetupCallback(builder);

        var settings = File.Exists(AppSettingsStore.SettingsFilePath) ? File.ReadAllText(AppSettingsStore.SettingsFilePath) : null;
        AppSettingsStore.MarkAboutShown();
        AppSettingsStore.RememberLastDocument(Path.Combine(Path.GetTempPath(), $"elranex-gone-{Guid.NewGuid():N}.smate"));

        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return new SheetWindow(window, vm, settings);
    }

    /// <summary>Shows the window and answers the start dialog with a title of its own.</summary>
    public static async Task<SheetWindow> ShowNewDocumentAsync(string title)
    {
        var sheet = Show();
        await sheet.AnswerNewDocumentAsync(title);
        return sheet;
    }

    public async Task AnswerNewDocumentAsync(string title)
    {
        var dialog = await DialogAsync();
        FillNewDocument(dialog, "Ada", "Lovelace", title);
        Click(dialog, "Continue");
    }

    /// <summary>The modal dialog open over the window, waited for while the dispatcher runs.</summary>
    public async Task<Window> DialogAsync()
    {
        await WaitUntilAsync(() => HasDialog);
        return Assert.Single(Window.OwnedWindows, w => w.IsVisible);
    }

    /// <summary>Lets the dispatcher run (layout included) until <paramref name="done"/> holds.</summary>
    public static async Task WaitUntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 1000; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (done())
                return;
            await Task.Delay(20);
        }

        Assert.True(done());
    }

    /// <summary>An insert autosaves; its save is let finish before the window's settings are put back.</summary>
    public Task WaitForAutosaveAsync() => WaitUntilAsync(() => !Vm.IsDirty);

    public bool HasDialog
    {
        get
        {
            Dispatcher.UIThread.RunJobs();
            return Window.OwnedWindows.Any(w => w.IsVisible);
        }
    }

    public MenuItem Menu(string name) => Window.ShellView!.FindControl<MenuItem>(name)!;

    /// <summary>Types into the focused sheet line as the keyboard does.</summary>
    public void Type(string text)
    {
        Window.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }

    public void Press(Key key)
    {
        Window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        Window.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    public static void FillNewDocument(Window dialog, string firstName, string lastName, string title)
    {
        var boxes = dialog.GetLogicalDescendants().OfType<TextBox>().ToList();
        foreach (var (box, text) in boxes.Zip(new[] { firstName, lastName, title }))
        {
            box.Focus();
            box.Clear();
            dialog.KeyTextInput(text);
        }
    }

    /// <summary>Clicks the dialog's button with this caption with the mouse.</summary>
    public static void Click(Window dialog, string caption)
    {
        var button = dialog.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, caption));
        var centre = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), dialog)!.Value;
        dialog.MouseDown(centre, MouseButton.Left);
        dialog.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Picks this file in the open or save dialog.</summary>
    public static void PickFile(Window chooser, string path)
    {
        var model = chooser.GetLogicalDescendants().OfType<StyledElement>().Select(e => e.DataContext).OfType<ManagedFileChooserViewModel>().First();
        model.Navigate(Path.GetDirectoryName(path)!);
        if (File.Exists(path))
        {
            model.SelectSingleFile(model.Items.Single(i => i.Path == path));
        }
        else
        {
            model.FileName = Path.GetFileName(path);
            model.Ok();
        }

        Dispatcher.UIThread.RunJobs();
    }

    public void Dispose()
    {
        foreach (var dialog in Window.OwnedWindows.ToList())
            dialog.Close();
        // Without its view model the view neither asks nor autosaves as the window goes.
        Window.DataContext = null;
        Window.Hide();
        Dispatcher.UIThread.RunJobs();
        if (_settings is null)
            File.Delete(AppSettingsStore.SettingsFilePath);
        else
            File.WriteAllText(AppSettingsStore.SettingsFilePath, _settings);
    }
}
