/*
 * Loads the XAML markup, then, once the framework is ready, registers the crash guard and, for
 * desktop lifetimes only, opens the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.App.Views;

namespace ElraNex.App;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        AppCrashGuard.Register();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Each window gets a fresh MainViewModel as its DataContext.
            desktop.MainWindow =
                new MainWindow { DataContext = new MainViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
