/*
 * Converts exceptions into localized status text and records them. Failed first scans the
 * inner-exception chain for cancellation. A cancellation returns the cancelled message, or an
 * empty string, without logging. Anything else is logged, then formatted with the caller's
 * arguments followed by a reason chosen from the exception type.
 */
using System;
using System.IO;
using System.Text.Json;
using ElraNex.App.Localization;

namespace ElraNex.App.Services;

public static class UserFacingErrors
{
    public static bool IsCancellation(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is OperationCanceledException)
                return true;

            var message = current.Message ?? string.Empty;
            // Aborts that arrive as ordinary exceptions are recognised by their message text, at
            // any depth of the chain.
            if (message.Contains("AbortError", StringComparison.Ordinal)
                || message.Contains("The user aborted a request", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so their arm
    /// must stay above the IOException arm.
    /// </summary>
    public static string Reason(Exception ex) =>
        ex switch
        {
            UnauthorizedAccessException => Localizer.T("Error.Reason.AccessDenied"),
            FileNotFoundException or DirectoryNotFoundException => Localizer.T("Error.Reason.NotFound"),
            JsonException or InvalidDataException or FormatException => Localizer.T("Error.Reason.InvalidFile"),
            IOException => Localizer.T("Error.Reason.Io"),
            NotSupportedException => Localizer.T("Error.Reason.NotSupported"),
            _ => Localizer.T("Error.Reason.Unexpected")
        };

    public static string Failed(
        string failedKey,
        Exception ex,
        string? cancelledKey = "Status.OperationCancelled",
        params object?[] leadingArgs)
    {
        if (IsCancellation(ex))
            return cancelledKey is null ? string.Empty : Localizer.T(cancelledKey);

        Log(failedKey, ex);
        // With leadingArgs ["a.txt"], args becomes ["a.txt", reason], so the reason always fills
        // the last placeholder, here {1}.
        var args = new object?[leadingArgs.Length + 1];
        leadingArgs.CopyTo(args, 0);
        args[^1] = Reason(ex);
        return Localizer.Tf(failedKey, args);
    }

    public static void Log(string context, Exception ex)
    {
        AppCrashGuard.Log(context, ex);
        // A limited host also writes to standard error. A failure to write is ignored so logging
        // itself cannot throw.
        if (AppHost.IsLimitedHost)
        {
            try
            {
                Console.Error.WriteLine($"[ElraNex] {context}: {ex}");
            }
            catch
            {
                // ignored
            }
        }
    }
}
