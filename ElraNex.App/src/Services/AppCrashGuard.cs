/*
 * Routes unhandled exceptions into ReportToUser from three sources: the AppDomain, unobserved
 * tasks and the Avalonia UI dispatcher. Failures of work started through RunSafe take the same
 * route. ReportToUser always passes a shortened message to the optional StatusReporter and, when
 * asked, shows at most one error dialog at a time through ConfirmDialog. Shared static fields
 * suppress a repeat of the same message within four seconds. Register must run once at startup for
 * the global hooks to exist.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ElraNex.App.Localization;

namespace ElraNex.App.Services;

internal static class AppCrashGuard
{
    private static bool _registered;
    private static bool _dialogOpen;
    /// <summary>
    /// These hold the message and start time of the last dialog, so ReportToUser can drop an
    /// identical message that arrives within four seconds. The MinValue start lets the first
    /// message through.
    /// </summary>
    private static string? _lastDialogMessage;
    private static DateTime _lastDialogUtc = DateTime.MinValue;

    /// <summary>Optional UI hook (e.g. set page status text).</summary>
    public static Action<string>? StatusReporter { get; set; }

    public static void Register()
    {
        // Repeated calls return here, so handlers are never attached twice and no error is
        // reported twice.
        if (_registered) return;
        _registered = true;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                Trace.TraceError("[ElraNex] AppDomain unhandled: {0}", ex);
                // A dialog is requested only when the runtime is not terminating the process.
                ReportToUser(Localizer.T("Crash.Unexpected"), ex, !e.IsTerminating);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Trace.TraceError("[ElraNex] Unobserved task: {0}", e.Exception);
            // Marks the exception as observed so the runtime does not escalate it.
            // GetBaseException then unwraps the aggregate to its innermost cause for the message.
            e.SetObserved();
            var inner = e.Exception.GetBaseException();
            ReportToUser(Localizer.T("Crash.Background"), inner, showDialog: true);
        };

        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Trace.TraceError("[ElraNex] UI thread unhandled: {0}", e.Exception);
            // Setting Handled keeps the dispatcher running after the error instead of letting the
            // error propagate.
            e.Handled = true;
            ReportToUser(Localizer.T("Crash.ErrorTitle"), e.Exception, showDialog: true);
        };
    }

    public static void Log(string context, Exception ex)
    {
        Trace.TraceError("[ElraNex] {0}: {1}", context, ex);
    }

    public static void RunSafe(Func<Task> work, string? context = null)
    {
        ArgumentNullException.ThrowIfNull(work);
        // The task is discarded, so callers see neither completion nor exceptions; failures
        // surface only through ReportToUser.
        _ = RunSafeCoreAsync(work, context ?? Localizer.T("Crash.Operation"));
    }

    private static async Task RunSafeCoreAsync(Func<Task> work, string context)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so work started on the UI
            // thread is also reported there. A synchronous throw from work() is caught too,
            // because it happens inside the try.
            await work().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log(context, ex);
            ReportToUser(Localizer.Tf("Crash.ErrorWithContext", context), ex, showDialog: true);
        }
    }

    public static void ReportToUser(string title, Exception ex, bool showDialog)
    {
        var message = FriendlyMessage(ex);
        try
        {
            // Failures in the reporter are swallowed so that reporting one error cannot raise
            // another.
            StatusReporter?.Invoke(message);
        }
        catch
        {
            // ignore
        }

        if (!showDialog)
            return;

        var now = DateTime.UtcNow;
        // Skips the dialog while one is open, or when the same message was shown less than 4
        // seconds ago. For example, two identical failures 2 s apart produce a single dialog.
        if (_dialogOpen ||
            (string.Equals(_lastDialogMessage, message, StringComparison.Ordinal) &&
             (now - _lastDialogUtc) < TimeSpan.FromSeconds(4)))
        {
            return;
        }

        try
        {
            // The dialog must be created on the UI thread, so calls from other threads are posted
            // there.
            if (Dispatcher.UIThread.CheckAccess())
                _ = ShowErrorDialogAsync(title, message);
            else
                Dispatcher.UIThread.Post(() => _ = ShowErrorDialogAsync(title, message));
        }
        catch (Exception dialogEx)
        {
            Trace.TraceError("[ElraNex] Could not post error dialog: {0}", dialogEx);
        }
    }

    private static async Task ShowErrorDialogAsync(string title, string message)
    {
        // Checked again here because a posted call can run after another dialog has already
        // opened.
        if (_dialogOpen)
            return;

        _dialogOpen = true;
        // These are recorded before the dialog opens, so the 4-second window counts from that
        // moment, even if no owner window is found.
        _lastDialogMessage = message;
        _lastDialogUtc = DateTime.UtcNow;

        try
        {
            var owner = ResolveOwnerWindow();
            // Without a desktop window no dialog is shown, and the finally block still clears
            // _dialogOpen.
            if (owner is null)
                return;

            await ConfirmDialog.ShowOkAsync(owner, message, title).ConfigureAwait(true);
        }
        catch (Exception dialogEx)
        {
            Trace.TraceError("[ElraNex] Error dialog failed: {0}", dialogEx);
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private static Avalonia.Controls.Window? ResolveOwnerWindow()
    {
        try
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                return lifetime.MainWindow ?? System.Linq.Enumerable.FirstOrDefault(lifetime.Windows);
            }
        }
        catch
        {
            // ignore non-desktop lifetimes
        }

        return null;
    }

    private static string FriendlyMessage(Exception ex)
    {
        // Uses the innermost exception's message, and falls back to the exception type name if
        // trimming leaves it empty.
        var message = (ex.GetBaseException().Message ?? ex.Message ?? Localizer.T("Crash.Unknown")).Trim();
        if (message.Length == 0)
            message = ex.GetType().Name;

        const int max = 400;
        // Messages longer than 400 characters are cut to 400 plus an ellipsis, so 500 characters
        // become 401.
        if (message.Length > max)
            message = message[..max] + "…";

        return message;
    }
}
