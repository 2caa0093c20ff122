/*
 * Exports the shortcut list in force to an HTML file in the settings directory, then asks the
 * system to open it, reporting either outcome through the optional status callback.
 */
using Avalonia.Controls;
using ElraNex.App.Localization;
using ElraNex.Core.Export;
using ElraNex.Core.Plotting;

namespace ElraNex.App.Services;

/// <summary>Writes the shortcuts in force as an HTML page and opens it in the system viewer.</summary>
internal static class KeyboardShortcutsDocument
{
    public static string PagePath => Path.Combine(AppSettingsStore.SettingsDirectory, "keyboard-shortcuts.html");

    public static Task OpenAsync(Window? owner, Action<string>? setStatus)
    {
        var path = PagePath;
        try
        {
            // A failed export reports the error and returns without trying to open the page.
            KeyboardShortcutsHtml.ExportToFile(path, AppSettingsStore.GetKeyboardShortcuts());
        }
        catch (Exception ex)
        {
            setStatus?.Invoke(Localizer.Tf("Status.CannotOpenFile", Path.GetFileName(path), ex.Message));
            return Task.CompletedTask;
        }

        setStatus?.Invoke(GeoGebraBridge.TryOpenUrl(path, out var error)
            ? Localizer.Tf("Status.OpenedWithHint", path)
            : Localizer.Tf("Status.CannotOpenFile", Path.GetFileName(path), error));
        // The work runs synchronously, so the returned task is always already completed.
        return Task.CompletedTask;
    }
}
