/*
 * Opens the user manual in the current UI language. A limited host goes straight to the online
 * manual URL. Otherwise HTML is regenerated from Markdown beside the executable, with existing
 * HTML as a fallback, and opened in the system viewer. If no HTML can be found or opened, the
 * online URL is tried. Outcomes are reported through the optional status callback. When everything
 * fails and an owner is given, a modal dialog says the manual is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using ElraNex.App.Localization;
using ElraNex.Core.Localization;

namespace ElraNex.App.Services;

internal static class UserManualDocument
{
    public static async Task OpenAsync(Window? owner, Action<string>? setStatus)
    {
        var language = Localizer.Language;
        if (AppHost.IsLimitedHost)
        {
            if (Core.Plotting.GeoGebraBridge.TryOpenUrl(UserManualCatalog.ManualUrl(language), out var urlError))
            {
                setStatus?.Invoke(Localizer.T("Manual.OpenedOnline"));
                return;
            }

            setStatus?.Invoke(
                string.IsNullOrEmpty(urlError)
                    ? Localizer.T("Manual.NotFound")
                    : Localizer.Tf("Manual.OpenFailed", urlError));
            return;
        }

        // Generation from Markdown is tried first on every call, so a Markdown source takes
        // precedence over prebuilt HTML.
        var htmlPath = EnsureHtmlPath(language);
        if (htmlPath is not null)
        {
            try
            {
                if (TryOpenWithSystemViewer(htmlPath))
                {
                    setStatus?.Invoke(Localizer.T("Manual.Opened"));
                    return;
                }
            }
            catch (Exception ex)
            {
                // A viewer error is reported, but control still falls through to the online
                // attempt, whose message replaces this one.
                setStatus?.Invoke(Localizer.Tf("Manual.OpenFailed", ex.Message));
            }
        }

        // Reached when no HTML exists, the viewer returned false, or it threw.
        if (Core.Plotting.GeoGebraBridge.TryOpenUrl(UserManualCatalog.ManualUrl(language), out var error))
        {
            setStatus?.Invoke(Localizer.T("Manual.OpenedOnline"));
            return;
        }

        setStatus?.Invoke(
            string.IsNullOrEmpty(error)
                ? Localizer.T("Manual.NotFound")
                : Localizer.Tf("Manual.OpenFailed", error));

        if (owner is not null)
            await ShowMissingDocAsync(owner);
    }

    internal static string? EnsureHtmlPath(string effectiveLanguage)
    {
        var generated = TryGenerateBesideExe(effectiveLanguage);
        if (generated is not null)
            return generated;

        return ResolveExistingHtml(effectiveLanguage);
    }

    internal static string? ResolveExistingHtml(string effectiveLanguage) =>
        ResolveExisting(UserManualCatalog.HtmlSegments(effectiveLanguage));

    internal static string? ResolveExistingMarkdown(string effectiveLanguage) =>
        ResolveExisting(UserManualCatalog.MarkdownSegments(effectiveLanguage));

    private static string? TryGenerateBesideExe(string effectiveLanguage)
    {
        var markdownPath = ResolveExistingMarkdown(effectiveLanguage);
        if (markdownPath is null)
            return null;

        var htmlPath = UserManualCatalog.CombineHtml(
            Path.Combine(AppContext.BaseDirectory, "Docs"),
            effectiveLanguage);

        try
        {
            Core.Export.UserManualHtml.ExportToFile(
                markdownPath,
                htmlPath,
                UserManualCatalog.HtmlLanguage(effectiveLanguage));
            // Success requires the output file to exist after export. Any exception yields null,
            // so EnsureHtmlPath uses existing HTML instead.
            return File.Exists(htmlPath) ? htmlPath : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? ResolveExisting(System.Collections.Generic.IReadOnlyList<string> segments)
    {
        // The Docs folder beside the executable is checked first. Note that the ancestor search
        // below uses lowercase "docs", a different name on case-sensitive file systems.
        var beside = UserManualCatalog.Combine(
            Path.Combine(AppContext.BaseDirectory, "Docs"),
            segments.ToArray());
        if (File.Exists(beside))
            return beside;

        var dir = AppContext.BaseDirectory;
        // The search climbs at most eight levels from the base directory and stops early at the
        // root. For example, /a/b/bin checks /a/b/bin/docs, then /a/b/docs, /a/docs and /docs.
        for (var i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++)
        {
            var candidate = UserManualCatalog.Combine(
                Path.Combine(dir, "docs"),
                segments.ToArray());
            if (File.Exists(candidate))
                return candidate;

            dir = Directory.GetParent(dir)?.FullName;
        }

        return null;
    }

    private static bool TryOpenWithSystemViewer(string path)
    {
        // On Linux and macOS, success only means the launcher process started, not that a viewer
        // displayed the file. The path is quoted to survive spaces.
        if (OperatingSystem.IsLinux())
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-open",
                Arguments = $"\"{path}\"",
                UseShellExecute = false
            });
            return process is not null;
        }

        if (OperatingSystem.IsMacOS())
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                Arguments = $"\"{path}\"",
                UseShellExecute = false
            });
            return process is not null;
        }

        // Other platforms shell-execute the file so its associated program opens it. Start errors
        // propagate to OpenAsync's catch.
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        return true;
    }

    private static async Task ShowMissingDocAsync(Window owner)
    {
        var dialog = new Window
        {
            Title = Localizer.T("Manual.Title"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        var ok = new Button
        {
            Content = Localizer.T("Dialog.Ok"),
            MinWidth = 88,
            Padding = new Avalonia.Thickness(16, 8),
            IsDefault = true,
            IsCancel = true
        };
        ok.Click += (_, _) => dialog.Close();

        dialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(20),
            Child = new StackPanel
            {
                Spacing = 20,
                Children =
                {
                    new TextBlock
                    {
                        Text = Localizer.T("Manual.NotFound"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        FontSize = 14
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { ok }
                    }
                }
            }
        };

        // OpenAsync does not complete until the user closes this modal dialog.
        await dialog.ShowDialog(owner);
    }
}
