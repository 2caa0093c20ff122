using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.App.Views;

namespace ElraNex.Tests.App;

/// <summary>
/// The program's main window as App builds it (MainWindow, DataContext MainViewModel), started
/// headless past its start dialogs; finds the windows it opens and clicks their buttons.
/// </summary>
internal sealed class AppWindowDriver : IAsyncDisposable
{
    private readonly List<Window> _opened = [];
    private readonly IDisposable _openedHandler;
    private string? _settingsBefore;

    private AppWindowDriver()
    {
        _openedHandler = Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => _opened.Add((Window)sender!));
        Vm = new MainViewModel();
        Window = new MainWindow { DataContext = Vm };
    }

    public MainViewModel Vm { get; }

    public MainWindow Window { get; }

    public MainView View => Window.ShellView!;

    /// <summary>Shows the window on a new document: answers the new-document dialog and the first-run About.</summary>
    public static async Task<AppWindowDriver> StartAsync()
    {
        // Without a last document the program starts with the new-document dialog. The settings
        // the run changes (last and recent documents) are put back afterwards.
        string? settingsBefore = File.Exists(AppSettingsStore.SettingsFilePath) ? File.ReadAllText(AppSettingsStore.SettingsFilePath) : null;
        var settings = AppSettingsStore.Load();
        settings.LastDocumentPath = null;
        AppSettingsStore.Save(settings);
        var driver = new AppWindowDriver { _settingsBefore = settingsBefore };
        driver.Window.Show();
        for (int round = 0; round < 4; round++)
        {
            await PumpAsync();
            if (driver.OpenDialogs().FirstOrDefault() is not { } dialog)
                break;
            var boxes = dialog.GetLogicalDescendants().OfType<TextBox>().ToList();
            foreach (var box in boxes)
                box.Text = "Test";
            Click(dialog, boxes.Count > 0 ? "Dialog.Continue" : "Dialog.Ok");
        }

        await PumpAsync();
        return driver;
    }

    /// <summary>Windows opened since the start that are still open, newest first.</summary>
    public IEnumerable<Window> OpenDialogs() =>
        _opened.Where(w => w != Window && w.IsVisible).Reverse();

    /// <summary>Waits for a window the program opens.</summary>
    public async Task<T> WaitForWindowAsync<T>(Func<T, bool>? match = null) where T : Window
    {
        for (int i = 0; i < 600; i++)
        {
            if (OpenDialogs().OfType<T>().FirstOrDefault(w => match?.Invoke(w) ?? true) is { } window)
                return window;
            await Task.Delay(20);
        }

        throw new TimeoutException($"No {typeof(T).Name} opened.");
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 20000)
    {
        for (int waited = 0; !condition(); waited += 20)
        {
            if (waited > timeoutMs)
                throw new TimeoutException("The condition did not come true.");
            await Task.Delay(20);
        }
    }

    /// <summary>Clicks the button of the window whose caption is the string of <paramref name="key"/>.</summary>
    public static void Click(Window window, string key)
    {
        var text = Localizer.T(key);
        var button = window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, text));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static async Task PumpAsync()
    {
        for (int i = 0; i < 5; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _openedHandler.Dispose();
        foreach (var window in OpenDialogs().ToList())
            window.Close();
        Vm.SetGraffettaEnabled(false);
        Window.Hide();
        // An autosave still writing would record its document in the settings after they are put back.
        for (int i = 0; i < 250 && Vm.IsDirty; i++)
            await Task.Delay(20);
        await PumpAsync();
        if (_settingsBefore is null)
            File.Delete(AppSettingsStore.SettingsFilePath);
        else
            File.WriteAllText(AppSettingsStore.SettingsFilePath, _settingsBefore);
    }
}

/// <summary>
/// A file picker that picks the given local file (Avalonia's storage interfaces can't be implemented
/// in user code, so this is a runtime proxy handing out Avalonia's own local file).
/// </summary>
public class PickedFile : DispatchProxy
{
    private string _path = string.Empty;

    public static IStorageProvider Picking(string path)
    {
        var provider = Create<IStorageProvider, PickedFile>();
        ((PickedFile)(object)provider)._path = path;
        return provider;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
    {
        "get_CanOpen" => true,
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([LocalFile(_path)]),
        _ => throw new NotSupportedException(targetMethod?.Name),
    };

    private static IStorageFile LocalFile(string path)
    {
        var type = typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile", throwOnError: true)!;
        return (IStorageFile)Activator.CreateInstance(type, [new FileInfo(path)])!;
    }
}
