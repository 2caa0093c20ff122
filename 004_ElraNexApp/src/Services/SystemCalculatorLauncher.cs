/*
 * Starts the operating system's calculator by trying a fixed list of launch commands for the
 * current platform, stopping at the first one that counts as started. TryOpen picks Windows, Linux
 * or macOS and turns any failure into a localized error. TryStartDetached starts a process and
 * treats it as launched unless it exits with a non-zero code within 150 ms. On Linux, the
 * candidate executables are produced lazily, so paths are checked only until one launch succeeds.
 */
using System.Collections;
using System.Diagnostics;
using LocalizerApp = ElraNex.App.Localization.Localizer;

namespace ElraNex.App.Services;

/// <summary>Starts the operating system's standard calculator app.</summary>
public static class SystemCalculatorLauncher
{
    /// <summary>
    /// Attempts to open the OS calculator. Returns false and sets <paramref name="error"/>
    /// when no calculator app could be started.
    /// </summary>
    public static bool TryOpen(out string? error)
    {
        error = null;
        try
        {
            // Only the first matching platform branch runs; every branch sets error when it
            // returns false.
            if (OperatingSystem.IsWindows())
            {
                if (TryStartWindowsCalculator())
                    return true;

                error = LocalizerApp.T("Calc.WindowsNotFound");
                return false;
            }

            if (OperatingSystem.IsLinux())
            {
                if (TryStartLinuxCalculator())
                    return true;

                error = LocalizerApp.T("Calc.NotFoundDetail");
                return false;
            }

            if (OperatingSystem.IsMacOS())
            {
                if (TryStartDetached("open", "-a Calculator"))
                    return true;

                error = LocalizerApp.T("Calc.CannotOpen");
                return false;
            }

            error = LocalizerApp.T("Calc.UnsupportedPlatform");
            return false;
        }
        catch (Exception ex)
        {
            error = LocalizerApp.Tf("Calc.StartFailed", ex.Message);
            return false;
        }
    }

    private static bool TryStartWindowsCalculator()
    {
        // Each attempt uses shell execution, so a bare name such as calc can be resolved by the
        // shell.
        if (TryStartDetached("calc.exe", useShellExecute: true))
            return true;

        if (TryStartDetached("calc", useShellExecute: true))
            return true;

        // Packaged Calculator app via its AppsFolder id.
        return TryStartDetached(
            "explorer.exe",
            @"shell:AppsFolder\Microsoft.WindowsCalculator_8wekyb3d8bbwe!App",
            useShellExecute: true);
    }

    private static bool TryStartLinuxCalculator()
    {
        // The Linux order is one desktop id through gtk-launch, then executables, then more
        // desktop ids and their desktop files.
        if (TryStartDetached("gtk-launch", "org.gnome.Calculator", useShellExecute: false))
            return true;

        foreach (var candidate in LinuxExecutableCandidates())
        {
            if (TryStartDetached(candidate, useShellExecute: false))
                return true;
        }

        foreach (var name in new[]
                 {
                     "org.gnome.Calculator.desktop",
                     "galculator.desktop",
                     "kcalc.desktop",
                     "mate-calc.desktop",
                     "qalculate-gtk.desktop",
                 })
        {
            // gtk-launch uses the desktop id without the .desktop suffix.
            if (TryStartDetached("gtk-launch", name.Replace(".desktop", "", StringComparison.Ordinal),
                    useShellExecute: false))
            {
                return true;
            }

            var path = Path.Combine("/usr/share/applications", name);
            // A desktop file is opened only if it exists, with xdg-open first and gio used only
            // when that fails.
            if (File.Exists(path) && (TryStartDetached("xdg-open", path, useShellExecute: false) ||
                    TryStartDetached("gio", $"open {path}", useShellExecute: false)))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> LinuxExecutableCandidates()
    {
        // For each name, every existing full path is yielded first, then the bare name. For
        // example, with gnome-calculator in /usr/bin this yields /usr/bin/gnome-calculator, then
        // gnome-calculator.
        foreach (var name in new[] { "gnome-calculator", "mate-calc", "galculator", "kcalc",
                     "qalculate-gtk", "qalculate", "xcalc" })
        {
            foreach (var dir in new[] { "/usr/bin", "/usr/local/bin", "/bin", "/snap/bin" })
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path))
                    yield return path;
            }

            // Resolve via PATH for unusual installs (Flatpak exports, etc.).
            yield return name;
        }
    }

    private static bool TryStartDetached(string fileName, string? arguments = null, bool useShellExecute = false)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = useShellExecute
            };
            if (!string.IsNullOrEmpty(arguments))
                psi.Arguments = arguments;

            var process = Process.Start(psi);
            // Process.Start returns null when no new process is started, and that counts as a
            // failure.
            if (process is null)
                return false;

            try
            {
                // A short wait catches launchers that fail at once. A process still running after
                // 150 ms, or one that exited with code 0, counts as started.
                if (process.WaitForExit(150) && process.ExitCode != 0)
                {
                    process.Dispose();
                    return false;
                }
            }
            catch
            {
                // Still counts as launched.
            }

            return true;
        }
        catch
        {
            // Start failures, such as a missing executable, only mean this candidate failed, so
            // the caller moves on to the next one.
            return false;
        }
    }
}
