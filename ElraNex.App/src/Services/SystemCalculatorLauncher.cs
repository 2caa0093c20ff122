/*
 * Starts the operating system's calculator as a separate process. It walks a platform-specific
 * chain of launch attempts until one appears to work. When none does, it reports a localized
 * message through the out parameter. Every attempt goes through TryStartDetached, which counts a
 * process that exits non-zero within 150 ms as a failure. A process still running, or one that
 * exited with zero, counts as success. Exceptions escaping the chain become a formatted "start
 * failed" message carrying the exception text.
 */
using System;
using System.Diagnostics;
using System.IO;
using ElraNex.App.Localization;

namespace ElraNex.App.Services;

public static class SystemCalculatorLauncher
{
    public static bool TryOpen(out string? error)
    {
        error = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (TryStartWindowsCalculator())
                    return true;

                error = Localizer.T("Calc.WindowsNotFound");
                return false;
            }

            if (OperatingSystem.IsLinux())
            {
                if (TryStartLinuxCalculator())
                    return true;

                error = Localizer.T("Calc.NotFoundDetail");
                return false;
            }

            if (OperatingSystem.IsMacOS())
            {
                if (TryStartDetached("open", "-a Calculator"))
                    return true;

                error = Localizer.T("Calc.CannotOpen");
                return false;
            }

            error = Localizer.T("Calc.UnsupportedPlatform");
            return false;
        }
        catch (Exception ex)
        {
            error = Localizer.Tf("Calc.StartFailed", ex.Message);
            return false;
        }
    }

    private static bool TryStartWindowsCalculator()
    {
        // Prefer the real app: CreateProcess can spawn Store apps; App Execution Aliases need the shell.
        if (TryStartDetached("calc.exe", useShellExecute: true))
            return true;

        if (TryStartDetached("calc", useShellExecute: true))
            return true;

        // The last Windows attempt opens the calculator's packaged app entry through explorer's
        // AppsFolder shell path.
        return TryStartDetached(
            "explorer.exe",
            "shell:AppsFolder\\Microsoft.WindowsCalculator_8wekyb3d8bbwe!App",
            useShellExecute: true);
    }

    private static bool TryStartLinuxCalculator()
    {
        // Linux tries attempts in order: the GNOME desktop id through gtk-launch, then the known
        // executables, then each desktop entry.
        if (TryStartDetached("gtk-launch", "org.gnome.Calculator"))
            return true;

        foreach (var candidate in LinuxExecutableCandidates())
        {
            if (TryStartDetached(candidate))
                return true;
        }

        foreach (var desktopId in new[]
                 {
                     "org.gnome.Calculator.desktop",
                     "galculator.desktop",
                     "kcalc.desktop",
                     "mate-calc.desktop",
                     "qalculate-gtk.desktop"
                 })
        {
            // gtk-launch is given the id without its suffix, so "kcalc.desktop" becomes "kcalc".
            // If that fails, the .desktop file itself is opened with xdg-open, then gio.
            if (TryStartDetached("gtk-launch", desktopId.Replace(".desktop", string.Empty, StringComparison.Ordinal)))
                return true;

            var path = Path.Combine("/usr/share/applications", desktopId);
            if (File.Exists(path) && (TryStartDetached("xdg-open", path) || TryStartDetached("gio", $"open {path}")))
                return true;
        }

        return false;
    }

    private static System.Collections.Generic.IEnumerable<string> LinuxExecutableCandidates()
    {
        // For each name, the full paths that exist in the listed directories come first. The bare
        // name follows, so Process.Start can still find it on PATH.
        foreach (var name in new[] { "gnome-calculator", "mate-calc", "galculator", "kcalc", "qalculate-gtk", "qalculate", "xcalc" })
        {
            foreach (var directory in new[] { "/usr/bin", "/usr/local/bin", "/bin", "/snap/bin" })
            {
                var path = Path.Combine(directory, name);
                if (File.Exists(path))
                    yield return path;
            }

            yield return name;
        }
    }

    private static bool TryStartDetached(
        string fileName,
        string? arguments = null,
        bool useShellExecute = false)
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

            using var process = Process.Start(psi);
            // A null process is counted as a failure, so the caller moves on to the next
            // candidate.
            if (process is null)
                return false;

            // Give the OS a moment to fail fast before we hand off to another candidate.
            try
            {
                // A zero exit within the window, or no exit yet, is treated as a successful
                // launch.
                if (process.WaitForExit(150) && process.ExitCode != 0)
                    return false;
            }
            catch
            {
                // Still starting asynchronously — treat as success.
            }

            return true;
        }
        catch
        {
            // Start errors, such as a missing executable, return false so the chain continues.
            return false;
        }
    }
}
