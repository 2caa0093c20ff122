/*
 * Imports a user-chosen settings file and starts OCR mode for the main view model. Import reads
 * the whole file as UTF-8, parses it, may ask whether incoming custom formulas replace existing
 * ones, then saves and applies the merged settings. OCR mode closes the side panels, switches the
 * toolbar and, unless a session is running, prepares the engine under a cancellation source
 * released in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using ElraNex.Core.Ocr;
using ElraNex.App.Services;
using ElraNex.App.Localization;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Returns true only when settings were parsed, saved and applied; a missing storage provider,
    /// an empty pick, a parse error or any exception returns false.
    /// </summary>
    private async Task<bool> ImportSettingsAsync(Window? dialogWindow)
    {
        var provider = ResolveStorageProvider(dialogWindow);
        if (provider is null) { StatusText = ElraNex.App.Localization.Localizer.T("Settings.TransferUnavailable"); return false; }

        try
        {
            var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = ElraNex.App.Localization.Localizer.T("Settings.Import"),
                AllowMultiple = false,
                FileTypeFilter = [SettingsFileType],
            }).ConfigureAwait(true);
            if (picked.Count == 0) return false;

            string text;
            await using (var stream = await picked[0].OpenReadAsync().ConfigureAwait(true))
            using (var buffer = new MemoryStream())
            {
                await stream.CopyToAsync(buffer).ConfigureAwait(true);
                text = Encoding.UTF8.GetString(buffer.ToArray());
            }

            var error = ElraNex.Core.Settings.SettingsTransfer.TryParse(text, out var file);
            if (error != ElraNex.Core.Settings.SettingsImportError.None || file is null)
            {
                // Only an unsupported version gets its own message; every other parse failure, or
                // a success with no file, shows the generic invalid text.
                var key = error == ElraNex.Core.Settings.SettingsImportError.UnsupportedVersion ? "Settings.ImportUnsupportedVersion" : "Settings.ImportInvalid";
                StatusText = ElraNex.App.Localization.Localizer.T(key);
                await ShowTransferMessageAsync(dialogWindow, StatusText).ConfigureAwait(true);
                return false;
            }

            var current = ElraNex.App.Services.AppSettingsStore.Load();
            var incoming = file.Settings?.CustomFormulaTemplates?.Count ?? 0;
            var existing = current.CustomFormulaTemplates?.Count ?? 0;
            // The replace question is asked only when both sides have custom formulas; otherwise
            // replaceFormulas is false with no prompt, e.g. 3 incoming and 0 existing merges
            // without asking.
            var replaceFormulas = incoming > 0 && existing > 0 && await AskReplaceFormulasAsync(dialogWindow, incoming, existing).ConfigureAwait(true);

            // The settings loaded from the store are the merge base, and the result is saved
            // before it is applied to the live view model.
            var outcome = ElraNex.Core.Settings.SettingsTransfer.Apply(current, file, replaceFormulas);
            ElraNex.App.Services.AppSettingsStore.Save(outcome.Settings);
            ApplyImportedSettings(outcome.Settings);
            var message = ElraNex.App.Localization.Localizer.Tf("Settings.ImportDone", outcome.FormulasAdded, outcome.FormulasSkipped);
            if (outcome.LanguageChanged) message += "\n\n" + ElraNex.App.Localization.Localizer.T("Settings.LanguageRestartMessage");
            // The restart note goes only into the dialog; the status line gets the plain import
            // summary.
            StatusText = ElraNex.App.Localization.Localizer.Tf("Settings.ImportDone", outcome.FormulasAdded, outcome.FormulasSkipped);
            await ShowTransferMessageAsync(dialogWindow, message).ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            // A cancellation becomes a status message with no dialog; any other failure is also
            // shown in one.
            StatusText = UserFacingErrors.Failed("Settings.ImportFailed", ex, "Status.OpenCancelled");
            if (!UserFacingErrors.IsCancellation(ex))
            {
                await ShowTransferMessageAsync(dialogWindow, StatusText).ConfigureAwait(true);
            }
            return false;
        }
    }

    /// <summary>
    /// Returns early without touching panels when OCR is blocked in the browser or locked; past
    /// those checks the switch to OCR mode always happens.
    /// </summary>
    private async Task BeginOcrModeAsync()
    {
        if (BlockOcrInBrowser()) return;
        if (DenyPremiumIfLocked()) return;

        CancelOcrEnsure();
        ResetOcrDownloadConsent();
        _ocrModePinned = true;

        IsGraphPanelOpen = false;
        IsDrawPanelOpen = false;
        IsSignChartPanelOpen = false;
        IsGraphUiFocused = false;
        ToolbarMode = EditorToolbarMode.Ocr;
        StatusText = ElraNex.App.Localization.Localizer.T("Msg.Modalit_OCR");

        // A running session keeps the mode switch but starts no second engine preparation.
        if (_ocrSessionActive) return;
        if (!TryBeginOcrSession(true)) return;

        var cts = CreateOcrCts();
        var ct = cts.Token;
        OllamaRuntimeEnsureResult? ensureResult = null;

        try
        {
            var progress = new Progress<string>(msg => StatusText = msg);
            ensureResult = await FormulaOcr.EnsureEngineAsync(progress, ct, ConfirmInstallOllamaAsync).ConfigureAwait(true);

            // A cancelled run returns here, and the finally block still ends the session and
            // completes the source.
            if (ct.IsCancellationRequested) return;

            // Unauthorized failures skip the dialog; the finally block reports them in the status
            // line instead.
            if (!ensureResult.IsReady
                && ensureResult.Failure != OllamaRuntimeFailure.Unauthorized
                && DialogOwner is not null)
            {
                await ConfirmDialog.ShowOkAsync(DialogOwner, ensureResult.Message, "Ollama").ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested && DialogOwner is not null)
            {
                await ConfirmDialog.ShowOkAsync(DialogOwner, ElraNex.App.Localization.Localizer.Tf("Status.OcrPrepFailed", ex.Message), "Ollama").ConfigureAwait(true);
            }
        }
        finally
        {
            EndOcrSession();
            CompleteOcrCts(cts);

            // When cancelled, the status is left as is; otherwise it shows the unauthorized text
            // or the OCR mode text.
            if (!ct.IsCancellationRequested)
            {
                StatusText = ensureResult?.Failure == OllamaRuntimeFailure.Unauthorized
                    ? ElraNex.App.Localization.Localizer.T("Status.OcrUnauthorized")
                    : ElraNex.App.Localization.Localizer.T("Msg.Modalit_OCR");
            }
        }
    }

    private enum DrawTextTarget
    {
        None = 0,
        Point = 1,
        Edge = 2,
        Curve = 3,
        Stroke = 4,
    }
}
