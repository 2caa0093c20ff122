/*
 * Hosts the main window: applies an icon when one is available, then forwards the window's Closing
 * and Deactivated events to the embedded "Shell" view, ignoring them if that view isn't found.
 */
using Avalonia.Controls;
using ElraNex.App.Services;

namespace ElraNex.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var icon = AppIcons.WindowIcon;
        if (icon is not null)
        {
            Icon = icon;
        }
        Closing += OnClosing;
        Deactivated += OnDeactivated;
    }

    /// <summary>
    /// Looked up by name on every access, so it is null whenever no MainView named "Shell" exists.
    /// </summary>
    public MainView? ShellView => this.FindControl<MainView>("Shell");

    private void OnClosing(object? sender, WindowClosingEventArgs e)
        => ShellView?.HandleHostClosing(sender, e);

    private void OnDeactivated(object? sender, System.EventArgs e)
        => ShellView?.HandleHostDeactivated();
}
