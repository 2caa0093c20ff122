/*
 * Starts the desktop app by registering a crash guard, filling in Linux display variables that are
 * blank or hold an unexpanded "${" placeholder, choosing the UI language from the stored
 * preference and the detected OS culture, and then running Avalonia's classic desktop lifetime.
 * Any startup exception is logged and a localized message goes to stderr.
 */
using Avalonia;
using ElraNex.App;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using System;

namespace ElraNex.Desktop;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before the try block, ahead of every other startup step.
        AppCrashGuard.Register();
        try
        {
            EnsureLinuxDisplayEnvironment();

            Localizer.Initialize(
                AppSettingsStore.GetUiLanguagePreference(),
                Core.Localization.AppLanguages.DetectOsUiCulture());

            // Blocks until the desktop lifetime ends.
            AvaloniaApp.Build()
                .UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("Main", ex);
            // Guarded so that a failure while formatting or writing the message cannot escape
            // Main.
            try
            {
                Console.Error.WriteLine(Localizer.Tf("Status.StartupFailedConsole", ex.Message));
            }
            catch
            {
                // ignore
            }
        }
    }

    private static void EnsureLinuxDisplayEnvironment()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        // Non-blank values without "${" are kept, so these defaults apply only when a variable is
        // missing.
        SetDefaultIfMissing("DISPLAY", ":0");
        SetDefaultIfMissing("WAYLAND_DISPLAY", "wayland-0");
        SetDefaultIfMissing("XDG_RUNTIME_DIR", "/run/user/1000");
        SetDefaultIfMissing("XDG_SESSION_TYPE", "wayland");
    }

    private static void SetDefaultIfMissing(string name, string value)
    {
        var current = Environment.GetEnvironmentVariable(name);
        // For example, DISPLAY set to "${DISPLAY}" counts as missing and becomes ":0".
        if (string.IsNullOrWhiteSpace(current) || current.Contains("${", StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }
}
