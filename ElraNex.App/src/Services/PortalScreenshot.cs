using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ElraNex.App.Services;

/// <summary>
/// One desktop screenshot through the xdg-desktop-portal Screenshot interface on the session bus
/// (Wayland, where a program can't read other windows' pixels). The D-Bus calls go through
/// GLib's <c>gdbus</c> tool.
/// </summary>
internal static partial class PortalScreenshot
{
    private const string Portal = "org.freedesktop.portal.Desktop";

    public static bool IsSupported =>
        OperatingSystem.IsLinux()
        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS"))
        && FindOnPath("gdbus") is not null;

    /// <summary>
    /// PNG bytes of the whole desktop, or null when the user or the portal refused. The portal
    /// always hands the picture over as a file, so <paramref name="allowInlinePixmap"/> changes
    /// nothing here.
    /// </summary>
    public static async Task<byte[]?> CaptureInteractiveAsync(CancellationToken cancellationToken, bool allowInlinePixmap)
    {
        var token = "elranex" + Environment.ProcessId + "_" + Environment.TickCount64;
        // The Response signal is watched before the call, so it can't arrive unseen.
        using var monitor = StartGdbus("monitor", "--session", "--dest", Portal);
        try
        {
            var call = await RunGdbusAsync(cancellationToken,
                "call", "--session", "--dest", Portal, "--object-path", "/org/freedesktop/portal/desktop",
                "--method", "org.freedesktop.portal.Screenshot.Screenshot", "",
                $"{{'interactive': <false>, 'handle_token': <'{token}'>}}").ConfigureAwait(false);
            var request = RequestPathRegex().Match(call);
            if (!request.Success)
                throw new InvalidOperationException("The screenshot portal gave no request: " + call.Trim());

            while (await monitor.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                if (!line.Contains(request.Groups[1].Value, StringComparison.Ordinal) || !line.Contains(".Response", StringComparison.Ordinal))
                    continue;
                var uri = UriRegex().Match(line);
                if (!line.Contains("(uint32 0,", StringComparison.Ordinal) || !uri.Success)
                    return null;
                var path = new Uri(uri.Groups[1].Value).LocalPath;
                var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
                File.Delete(path);
                return bytes;
            }

            return null;
        }
        finally
        {
            if (!monitor.HasExited)
                monitor.Kill();
        }
    }

    private static Process StartGdbus(params string[] args)
    {
        var start = new ProcessStartInfo("gdbus") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        return Process.Start(start) ?? throw new InvalidOperationException("gdbus did not start.");
    }

    private static async Task<string> RunGdbusAsync(CancellationToken cancellationToken, params string[] args)
    {
        using var process = StartGdbus(args);
        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        var error = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new InvalidOperationException("gdbus: " + error.Trim());
        return output;
    }

    private static string? FindOnPath(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, tool))
            .FirstOrDefault(File.Exists);

    [GeneratedRegex(@"objectpath '([^']+)'")]
    private static partial Regex RequestPathRegex();

    [GeneratedRegex(@"'uri': <'([^']+)'>")]
    private static partial Regex UriRegex();
}
