/*
 * Starts the Avalonia UI and picks its root by the host's lifetime type: a desktop lifetime gets a
 * MainWindow, and activity or single-view lifetimes get a MainView. Each root gets its own new
 * MainViewModel. If building the single-view root throws, an error page is shown in its place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.App.Views;

namespace ElraNex.App;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Called first, before any view or view model is built.
        AppCrashGuard.Register();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };
        }
        else if (ApplicationLifetime is IActivityApplicationLifetime activity)
        {
            // Given a factory rather than an instance, so the lifetime decides when the view is
            // built.
            activity.MainViewFactory = static () => CreateSingleViewMainView();
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            singleView.MainView = CreateSingleViewMainView();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static Avalonia.Controls.Control CreateSingleViewMainView()
    {
        try
        {
            return new MainView { DataContext = new MainViewModel() };
        }
        catch (Exception ex)
        {
            // Logs to stderr and returns scrollable, wrapped error text, so a failed build still
            // shows the exception instead of an empty screen.
            Console.Error.WriteLine($"[ElraNex.App] Single-view UI failed: {ex}");
            return new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = "StoneMate failed to start:\n\n" + ex,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(16),
                    Foreground = Avalonia.Media.Brushes.DarkRed
                }
            };
        }
    }
}
