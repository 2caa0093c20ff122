using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ElraNex.App.Localization;

namespace ElraNex.App.Services;

/// <summary>
/// Hands a finished PDF to the system's print spooler: <c>lp</c> (CUPS) on Linux and macOS, the
/// shell's print verb on Windows. The spooler's own queue is the print dialog.
/// </summary>
public static class DocumentPrintLauncher
{
    private static readonly TimeSpan LpTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Returns whether the job was accepted and a localized status message. Failures, a missing
    /// <c>lp</c> included, come back as the message instead of being thrown.
    /// </summary>
    public static async Task<(bool Ok, string Message)> TryShowPrintDialogAsync(string pdfPath)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var shell = Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true, Verb = "print" });
                return (true, Localizer.Tf("Status.PrintSent", pdfPath));
            }

            var psi = new ProcessStartInfo("lp")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add(pdfPath);
            using var process = Process.Start(psi);
            if (process is null)
            {
                return (false, Localizer.Tf("Status.PrintFailed", "lp"));
            }

            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync().WaitAsync(LpTimeout).ConfigureAwait(true);
            // lp answers "request id is <printer>-<n> (1 file(s))" when it has queued the job.
            return process.ExitCode == 0
                ? (true, Localizer.Tf("Status.PrintSent", (await output.ConfigureAwait(true)).Trim()))
                : (false, Localizer.Tf("Status.PrintFailed", (await error.ConfigureAwait(true)).Trim()));
        }
        catch (Exception ex)
        {
            return (false, Localizer.Tf("Status.PrintFailed", ex.Message));
        }
    }
}
