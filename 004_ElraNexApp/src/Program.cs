/*
 * Entry point that registers the crash guard, fills in missing Linux display variables,
 * initializes localization from the saved preference and detected OS culture, then starts Avalonia
 * with a classic desktop lifetime. Any startup exception is logged and reported on stderr with a
 * localized message rather than escaping Main.
 */
using System;
using Avalonia;
using ElraNex.App.Localization;
using ElraNex.App.Services;

namespace ElraNex.App;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppCrashGuard.Register();
        try
        {
            EnsureLinuxDisplayEnvironment();
            Localizer.Initialize(AppSettingsStore.GetUiLanguagePreference(), ElraNex.Core.Localization.AppLanguages.DetectOsUiCulture());
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("Main", ex);
            try
            {
                // This write has its own try so that a failing console or formatting call cannot
                // throw a second exception out of Main.
                Console.Error.WriteLine(Localizer.Tf("Status.StartupFailedConsole", ex.Message));
            }
            catch
            {
                // ignore if console unavailable
            }
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    private static void EnsureLinuxDisplayEnvironment()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        SetDefaultIfMissing("DISPLAY", ":0");
        SetDefaultIfMissing("WAYLAND_DISPLAY", "wayland-0");
        SetDefaultIfMissing("XDG_RUNTIME_DIR", "/run/user/1000");
        SetDefaultIfMissing("XDG_SESSION_TYPE", "wayland");
    }

    private static void SetDefaultIfMissing(string name, string value)
    {
        var current = Environment.GetEnvironmentVariable(name);
        // A value still containing "${" counts as an unexpanded placeholder and is replaced, so
        // DISPLAY="${DISPLAY}" becomes ":0", while a real value such as ":1" is kept.
        if (string.IsNullOrWhiteSpace(current) || current.Contains("${", StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }
}
