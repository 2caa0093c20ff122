/*
 * Runs the OCR, clipboard, drag-and-drop and text-formatting commands of the main view model.
 * Screen capture, a clipboard image or dropped files become image bytes. FormulaOcr classifies and
 * recognizes those bytes, and ApplyOcrResultAsync either inserts the result through
 * InsertClassifiedOcrResult, reports the failure, or falls back to inserting the raw image. Every
 * OCR entry point pairs TryBeginOcrSession and CreateOcrCts with EndOcrSession and CompleteOcrCts
 * in a finally block. A drop of several images shares one session, and each image reads its token
 * from _ocrEnsureCts instead of opening its own session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using ElraNex.Core.Ocr;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

/// <summary>
/// OCR/screenshot e appunti: formule, testo o immagini inseriti nel documento; comandi di formattazione.
/// </summary>
public partial class MainViewModel
{
    /// <summary>
    /// Screen OCR command. The browser block comes first, then the premium check, then the dialog
    /// owner check, because the region picker and any error dialog need an owning window. The
    /// session starts with showOverlay false, unlike the clipboard and paste paths.
    /// </summary>
    [RelayCommand]
    private async Task OcrFormulaFromScreenAsync()
    {
        if (BlockOcrInBrowser())
            return;
        if (DenyPremiumIfLocked())
            return;

        if (DialogOwner is null)
        {
            StatusText = Localizer.T("Msg.OCR_cattura_schermo_non_disponibile");
            return;
        }

        // Returning here, before the try, means the finally block never ends a session that was
        // never started.
        if (!TryBeginOcrSession(showOverlay: false))
            return;

        // Stays null until a capture succeeds, so CompleteOcrCts receives null when capture fails,
        // is cancelled or yields nothing.
        CancellationTokenSource? cts = null;
        try
        {
            StatusText = Localizer.T("Msg.Cattura_schermo_traccia_un_rettangolo_Esc_annull");
            CaptureLog.Write("ocr-screen: start");

            byte[] png;
            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, so the StatusText
                // updates and dialogs that follow run there; every await in this file uses it.
                png = await ScreenRegionCapture.PickAndCapturePngAsync(DialogOwner).ConfigureAwait(true);
            }
            catch (UnauthorizedAccessException)
            {
                // A denied capture permission and an InvalidOperationException from the picker are
                // reported through a dialog and end the command; the finally block still runs.
                await ReportOcrProblemAsync(Localizer.T("Status.ScreenCapturePermissionDenied")).ConfigureAwait(true);
                return;
            }
            catch (InvalidOperationException ex)
            {
                await ReportOcrProblemAsync(Localizer.Tf("Status.ScreenCaptureFailed", ex.Message)).ConfigureAwait(true);
                return;
            }

            // An empty array is how the picker signals an Esc press or an area that is too small,
            // so it is reported in the status bar only, with no dialog.
            if (png is null || png.Length == 0)
            {
                CaptureLog.Write("ocr-screen: nothing captured (cancelled / too small)");
                StatusText = Localizer.T("Msg.Cattura_schermo_annullata_o_area_troppo_piccola");
                return;
            }

            CaptureLog.Write($"ocr-screen: captured {png.Length} bytes, starting OCR");
            // The status shows the size in whole kilobytes by integer division, e.g. 5000 bytes
            // shows 4.
            StatusText = Localizer.Tf("Status.ScreenAreaSelected", png.Length / 1024);
            ResetOcrDownloadConsent();
            IsOcrBusy = true;
            cts = CreateOcrCts();
            // The bytes go to RunOcrAndInsertAsync for its empty check and size display, and are
            // captured again in the lambda that actually runs recognition with the download
            // confirmation callback.
            await RunOcrAndInsertAsync(
                png, ".png",
                (progress, ct) => FormulaOcr.RecognizeBytesAsync(
                    png, ".png", progress, ct,
                    confirmDownload: ConfirmInstallOllamaAsync),
                cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusText = Localizer.T("Msg.OCR_annullato");
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with the full exception before the short message is
            // shown in a dialog.
            CaptureLog.Write("ocr-screen: EXCEPTION " + ex);
            await ReportOcrProblemAsync(Localizer.Tf("Status.OcrScreenFailed", ex.Message)).ConfigureAwait(true);
        }
        finally
        {
            EndOcrSession();
            CompleteOcrCts(cts);
        }
    }

    /// <summary>
    /// Logs the message, puts it in the status bar and, when a window is available, shows it in an
    /// OK dialog. The owner is read into a local once so the null check and the dialog use the same
    /// window. Any exception from the dialog is swallowed, so reporting never throws back into the
    /// caller's catch blocks.
    /// </summary>
    private async Task ReportOcrProblemAsync(string message)
    {
        CaptureLog.Write("problem: " + message);
        StatusText = message;
        var owner = DialogOwner;
        if (owner is null)
            return;

        try
        {
            await ConfirmDialog.ShowOkAsync(owner, message, Localizer.T("Ui.Cnt.OCR")).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clipboard OCR command. It needs no dialog-owner check of its own: TryReadClipboardImageAsync
    /// returns a problem text when the clipboard is unreachable, and that ends up in the status
    /// bar.
    /// </summary>
    [RelayCommand]
    private async Task OcrFormulaFromClipboardAsync()
    {
        if (BlockOcrInBrowser())
            return;
        if (DenyPremiumIfLocked())
            return;

        if (!TryBeginOcrSession(showOverlay: true))
            return;
        CancellationTokenSource? cts = null;
        try
        {
            StatusText = Localizer.T("Msg.OCR_da_appunti_lettura_immagine");
            var read = await TryReadClipboardImageAsync().ConfigureAwait(true);
            if (!read.Image.HasValue)
            {
                // When the read gave no specific problem, the generic no-image text fills the
                // placeholder.
                StatusText = Localizer.Tf("Status.OcrClipboardProblem", read.Problem ?? Localizer.T("Status.NoImageAvailable"));
                return;
            }

            var (bytes, ext) = read.Image.Value;
            ResetOcrDownloadConsent();
            cts = CreateOcrCts();
            await RunOcrAndInsertAsync(
                    bytes, ext,
                    (progress, ct) => FormulaOcr.RecognizeBytesAsync(
                        bytes, ext, progress, ct,
                        confirmDownload: ConfirmInstallOllamaAsync),
                    cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusText = Localizer.T("Msg.OCR_annullato");
        }
        catch (Exception ex)
        {
            // Unlike the screen path, failures here only reach the status bar and open no dialog.
            StatusText = Localizer.Tf("Status.OcrClipboardFailed", ex.Message);
        }
        finally
        {
            EndOcrSession();
            CompleteOcrCts(cts);
        }
    }

    [RelayCommand]
    private async Task CopyToClipboardAsync()
    {
        // The editor decides what to copy; an empty result means nothing is selected and the
        // clipboard is left untouched.
        var plain = _editor.GetTextForClipboard();
        if (string.IsNullOrEmpty(plain))
        {
            StatusText = Localizer.T("Msg.Niente_da_copiare_seleziona_testo_o_una_formula");
            return;
        }

        var clipboard = DialogOwner?.Clipboard;
        if (clipboard is null)
        {
            StatusText = Localizer.T("Msg.Copia_appunti_non_accessibili_dal_sistema");
            return;
        }

        try
        {
            await clipboard.SetTextAsync(plain).ConfigureAwait(true);
            // The message says LaTeX was copied when a formula is selected or the active line is a
            // formula, and says text was copied otherwise.
            StatusText =
                _editor.HasFormulaSelection || _editor.Document.ActiveLine.IsFormula
                    ? Localizer.T("Status.FormulaCopiedLatex")
                    : Localizer.T("Status.TextCopied");
        }
        catch (Exception ex)
        {
            StatusText = Localizer.Tf("Status.CopyFailed", ex.Message);
        }
    }

    /// <summary>
    /// Paste command, refused while an OCR session blocks. It tries an image first, then plain
    /// text. Because TryReadClipboardImageAsync also accepts a single-line text holding the path of
    /// an existing image file, such a path is pasted as that image, not as text.
    /// </summary>
    [RelayCommand]
    private async Task PasteFromClipboardAsync()
    {
        if (IsOcrSessionBlocked)
        {
            StatusText = Localizer.T("Msg.OCR_gi_in_corso_attendi_il_completamento");
            return;
        }

        try
        {
            StatusText = Localizer.T("Msg.Incolla_lettura_appunti");
            var read = await TryReadClipboardImageAsync().ConfigureAwait(true);

            if (read.Image.HasValue)
            {
                var (bytes, ext) = read.Image.Value;
                await PasteClipboardImageSmartAsync(bytes, ext).ConfigureAwait(true);
                return;
            }

            // When the clipboard is unreachable, the problem already found by the image read is
            // replaced by this paste-specific message.
            var clipboard = DialogOwner?.Clipboard;
            if (clipboard is null)
            {
                StatusText = Localizer.T("Msg.Incolla_appunti_non_accessibili_dal_sistema");
                return;
            }

            var text = await clipboard.TryGetTextAsync().ConfigureAwait(true);
            if (!string.IsNullOrEmpty(text))
            {
                PasteClipboardText(text);
                return;
            }

            // With no recorded problem the clipboard is simply empty; otherwise the image-read
            // problem (for example a missing file) is shown.
            StatusText = read.Problem is null
                ? Localizer.T("Msg.Appunti_vuoti_niente_da_incollare")
                : Localizer.Tf("Status.PasteWithProblem", read.Problem);
        }
        catch (Exception ex)
        {
            StatusText = Localizer.Tf("Status.PasteFailed", ex.Message);
        }
    }

    /// <summary>
    /// Smart image paste shared by the paste and drop paths. source prefixes the log lines. When
    /// ownsSession is false, the caller must already hold a session and _ocrEnsureCts must be set,
    /// or an InvalidOperationException is thrown. Only cancellation is caught here; other
    /// exceptions reach the caller's handlers.
    /// </summary>
    private async Task PasteClipboardImageSmartAsync(
        byte[] imageBytes,
        string extension,
        string source = "paste",
        bool resetDownloadConsent = true,
        bool ownsSession = true)
    {
        if (resetDownloadConsent)
            ResetOcrDownloadConsent();

        CaptureLog.Write($"{source}: image {imageBytes.Length} bytes ext={extension}");

        if (imageBytes.Length == 0)
        {
            StatusText = Localizer.T("Msg.Incolla_immagine_vuota_0_byte");
            return;
        }

        // Without OCR shown, or without premium access, the image is inserted as-is and no session
        // is opened.
        if (!ShowOcr || !PremiumAccess.CanUsePremiumFeatures)
        {
            // The locked message is shown only when OCR is visible but premium is missing; it
            // overwrites the pasted-image caption that PasteDroppedImage just set. When OCR is
            // hidden, that caption stays.
            var premiumLocked = ShowOcr && !PremiumAccess.CanUsePremiumFeatures;
            PasteDroppedImage(imageBytes, Localizer.T("Status.PastedImageCaption"));
            if (premiumLocked)
                StatusText = Localizer.T("Premium.Locked");
            return;
        }

        CancellationTokenSource? ownedCts = null;
        if (ownsSession)
        {
            // If the session cannot start, the method returns without inserting anything.
            if (!TryBeginOcrSession(showOverlay: true))
                return;
            ownedCts = CreateOcrCts();
        }

        // An owned call uses its own token; a shared call uses the caller's session token from
        // _ocrEnsureCts.
        var ct = ownsSession ? ownedCts!.Token : (_ocrEnsureCts ?? throw new InvalidOperationException("OCR session token missing")).Token;
        // Progress reports that arrive after cancellation are dropped, so a late message cannot
        // overwrite the cancellation status.
        var progress = new Progress<string>(msg =>
        {
            if (!ct.IsCancellationRequested)
                StatusText = msg;
        });
        try
        {
            StatusText = Localizer.T("Msg.Incolla_classificazione");
            // Content the classifier sees as a picture asks the user first. PasteImage inserts the
            // raw image, RunOcr falls through to recognition, and any other choice cancels the
            // paste.
            var kind = await FormulaOcr
                .ClassifyDroppedImageAsync(imageBytes, progress, ct, ConfirmInstallOllamaAsync)
                .ConfigureAwait(true);
            CaptureLog.Write($"{source}: classify={kind}");

            if (kind == OcrContentKind.Image)
            {
                var choice = await AskPasteImageOrOcrAsync(source).ConfigureAwait(true);
                CaptureLog.Write($"{source}: image-or-ocr choice={choice}");
                switch (choice)
                {
                    case PasteImageOrOcrChoice.PasteImage:
                        PasteDroppedImage(imageBytes, Localizer.T("Status.PastedImageCaption"));
                        return;
                    case PasteImageOrOcrChoice.RunOcr:
                        break;
                    default:
                        StatusText = Localizer.T("Msg.Incolla_annullato");
                        return;
                }
            }

            StatusText = Localizer.T("Msg.Incolla_OCR");
            var ocr = await FormulaOcr
                .RecognizeBytesAsync(imageBytes, extension, progress, ct, ConfirmInstallOllamaAsync)
                .ConfigureAwait(true);
            // Paste mode inserts near the caret, and any OCR failure degrades to inserting the
            // image instead of opening an error dialog.
            await ApplyOcrResultAsync(ocr, imageBytes, insertNearCaret: true, pasteImageOnFailure: true)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusText = Localizer.T("Msg.Incolla_annullato");
        }
        finally
        {
            // Only a session this call opened is closed here; a shared session is closed by the
            // drop handler.
            if (ownsSession)
            {
                EndOcrSession();
                CompleteOcrCts(ownedCts);
            }
        }
    }

    private async Task<PasteImageOrOcrChoice> AskPasteImageOrOcrAsync(string source)
    {
        // With no window for the dialog, the picture is pasted without asking.
        if (DialogOwner is null)
        {
            CaptureLog.Write($"{source}: image-or-ocr skipped (no dialog owner) → paste image");
            return PasteImageOrOcrChoice.PasteImage;
        }

        StatusText = Localizer.T("Msg.Incolla_scegli_immagine_o_OCR");
        // The overlay is hidden while the choice dialog is open.
        return await RunWithOcrOverlayHiddenAsync(() =>
                ConfirmDialog.ShowPasteImageOrOcrAsync(DialogOwner))
            .ConfigureAwait(true);
    }

    private void PasteClipboardText(string plain)
    {
        // The editor classifies and inserts the text itself. An Empty result returns before the
        // auto-save request, because nothing changed.
        switch (_editor.PasteClipboardContent(plain))
        {
            case FormulaEditor.ClipboardPasteKind.Empty:
                StatusText = Localizer.T("Msg.Appunti_vuoti_niente_da_incollare");
                return;
            case FormulaEditor.ClipboardPasteKind.Formula:
                StatusText = Localizer.T("Msg.Formula_incollata");
                break;
            default:
                StatusText = Localizer.T("Msg.Testo_incollato");
                break;
        }

        RequestAutoSaveAfterExternalInsert();
    }

    /// <summary>Stesso target di OCR.</summary>
    private void PreparePasteInsertTarget() => _editor.PrepareOcrInsertTarget();

    /// <summary>Rilascio da PC: immagini nella riga vuota indicata (o in fondo); con OCR disponibile vengono classificate e riconosciute.</summary>
    public async Task DropImagesOnEmptyLineAsync(int? lineIndex, IReadOnlyList<(byte[] Bytes, string Extension)> images)
    {
        // An empty drop list only sets a hint about PNG or JPG files.
        if (images.Count == 0)
        {
            StatusText = Localizer.T("Msg.Nessuna_immagine_nel_rilascio_usa_PNG_o_JPG");
            return;
        }

        if (!ShowOcr || !PremiumAccess.CanUsePremiumFeatures)
        {
            // Senza OCR: solo inserimento immagine, nessuna sessione OCR richiesta.
            PrepareDropTarget(lineIndex);
            // Passing ownsSession false is safe here: with OCR hidden or locked, the helper takes
            // its plain-image branch before it ever reads _ocrEnsureCts.
            foreach (var (bytes, ext) in images)
                await PasteClipboardImageSmartAsync(bytes, ext, "drop", resetDownloadConsent: true, ownsSession: false)
                    .ConfigureAwait(true);
            return;
        }

        // Download consent is reset once for the whole drop, and each image passes
        // resetDownloadConsent false, so consent state carries over between the images of one
        // drop.
        ResetOcrDownloadConsent();
        if (!TryBeginOcrSession(showOverlay: true))
            return;

        // One cancellation source covers the whole batch; the per-image calls read their token
        // from _ocrEnsureCts, not from this local.
        var cts = CreateOcrCts();
        try
        {
            PrepareDropTarget(lineIndex);
            // Images are processed one after another. A cancellation inside one image is caught by
            // the helper, which sets its own status, and the loop moves on to the next image.
            foreach (var (bytes, ext) in images)
            {
                await PasteClipboardImageSmartAsync(bytes, ext, "drop", resetDownloadConsent: false, ownsSession: false)
                    .ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = Localizer.T("Msg.Incolla_annullato");
        }
        catch (Exception ex)
        {
            StatusText = Localizer.Tf("Status.ImageDropFailed", ex.Message);
        }
        finally
        {
            EndOcrSession();
            CompleteOcrCts(cts);
        }
    }

    private void PrepareDropTarget(int? lineIndex)
    {
        if (lineIndex is { } index &&
            index >= 0 &&
            index < _editor.Document.Lines.Count &&
            FormulaEditor.IsEmptyForOcrInsert(_editor.Document.Lines[index]))
        {
            SelectLine(index, caretAtEnd: true);
            return;
        }

        _editor.PrepareDropInsertTargetAtEnd();
        SelectLine(_editor.Document.ActiveLineIndex, caretAtEnd: true);
    }

    /// <summary>
    /// Wraps the bytes as a graph item captioned with the localized image label and inserts it
    /// after the active line. The given status and the auto-save request happen only on success; an
    /// undecodable image leaves the document unchanged and shows the error.
    /// </summary>
    private void PasteDroppedImage(byte[] bytes, string status)
    {
        try
        {
            var graph = GeoGebraBridge.FromPngBytes(bytes, Localizer.T("Common.Image"));
            _editor.InsertGraphAfterActive(graph);
            StatusText = status;
            RequestAutoSaveAfterExternalInsert();
        }
        catch (Exception ex)
        {
            StatusText = Localizer.Tf("Status.ImageUnreadable", ex.Message);
        }
    }

    /// <summary>
    /// The recognize delegate lets each caller choose how recognition runs, while this method
    /// handles the empty-image guard, progress reporting and result handling. Exceptions from the
    /// delegate, including cancellation, propagate to the caller.
    /// </summary>
    private async Task RunOcrAndInsertAsync(
        byte[] imageBytes,
        string extension,
        Func<IProgress<string>, CancellationToken, Task<FormulaOcrResult>> recognize,
        CancellationToken ct,
        bool insertNearCaret = false,
        bool pasteImageOnFailure = false)
    {
        if (imageBytes.Length == 0)
        {
            StatusText = Localizer.T("Msg.OCR_immagine_vuota_0_byte_scegli_un_altro_file_o");
            return;
        }

        var progress = new Progress<string>(msg =>
        {
            if (!ct.IsCancellationRequested)
                StatusText = msg;
        });
        // The progress label says paste in paste mode and OCR otherwise; the size is in kilobytes,
        // e.g. 250000 bytes shows 244.
        var inProgressAction = pasteImageOnFailure ? Localizer.T("Common.Paste") : Localizer.T("Ui.Cnt.OCR");
        StatusText = Localizer.Tf("Status.InProgressKb", inProgressAction, imageBytes.Length / 1024);
        var ocr = await recognize(progress, ct).ConfigureAwait(true);
        await ApplyOcrResultAsync(ocr, imageBytes, insertNearCaret, pasteImageOnFailure).ConfigureAwait(true);
    }

    private async Task ApplyOcrResultAsync(
        FormulaOcrResult ocr,
        byte[] imageBytes,
        bool insertNearCaret,
        bool pasteImageOnFailure)
    {
        // The log records the status, the content kind and the LaTeX length, with 0 when Latex is
        // null.
        CaptureLog.Write($"{(pasteImageOnFailure ? "paste" : "ocr")}: status={ocr.Status} kind={ocr.ContentKind} len={ocr.Latex?.Length ?? 0}");
        switch (ocr.Status)
        {
            case FormulaOcrStatus.Unavailable:
                if (pasteImageOnFailure)
                {
                    PasteDroppedImage(imageBytes, Localizer.T("Status.PasteImageOcrUnavailable"));
                    return;
                }
                // Outside paste mode, the engine message opens a dialog only when a window exists,
                // and never for an OllamaRuntimeFailure.RuntimeStart failure. The status bar is
                // always set, with the message cut to 160 characters.
                if (DialogOwner is not null && !string.IsNullOrWhiteSpace(ocr.Message))
                {
                    if (ocr.EngineFailure is not OllamaRuntimeFailure.RuntimeStart)
                        await ConfirmDialog.ShowOkAsync(DialogOwner, ocr.Message, Localizer.T("Ui.Cnt.OCR"))
                            .ConfigureAwait(true);
                }
                StatusText = string.IsNullOrWhiteSpace(ocr.Message)
                    ? Localizer.T("Status.OcrEngineNotReady")
                    : Localizer.Tf("Status.OcrUnavailable", TruncateForStatus(ocr.Message, 160));
                return;
            case FormulaOcrStatus.Error:
                // In paste mode errors become an image insertion whose status carries the message
                // cut to 80 characters; otherwise the full message goes through
                // ReportOcrProblemAsync.
                if (pasteImageOnFailure)
                    PasteDroppedImage(imageBytes, Localizer.Tf("Status.PasteImageOcrFailed", TruncateForStatus(ocr.Message ?? Localizer.T("Status.ErrorGeneric"), 80)));
                else
                    await ReportOcrProblemAsync(ocr.Message ?? Localizer.T("Status.OcrFailedShort")).ConfigureAwait(true);
                return;
            case FormulaOcrStatus.NoResult:
                if (pasteImageOnFailure)
                    PasteDroppedImage(imageBytes, Localizer.T("Status.PasteImageOcrNoResult"));
                else
                    await ReportOcrProblemAsync(Localizer.Tf("Status.OcrNoResultTrySharper", ocr.Message ?? Localizer.T("Status.OcrNoResultShort"))).ConfigureAwait(true);
                return;
        }

        // Any other status is treated as a result. In paste mode, a result that yields nothing
        // insertable still falls back to the raw image.
        var inserted = InsertClassifiedOcrResult(ocr, imageBytes, insertNearCaret);
        if (!inserted && pasteImageOnFailure)
            PasteDroppedImage(imageBytes, Localizer.T("Status.PasteImageOcrNotText"));
    }

    private bool InsertClassifiedOcrResult(FormulaOcrResult ocr, byte[] imageBytes, bool insertNearCaret = false)
    {
        // The label reads as paste when ToolName equals "incolla" ignoring case, and as OCR
        // otherwise.
        var okLabel = string.Equals(ocr.ToolName, "incolla", StringComparison.OrdinalIgnoreCase)
            ? Localizer.T("Common.Paste")
            : Localizer.T("Ui.Cnt.OCR");
        // The inserter calls the callback to prepare the insertion target, and reports what it
        // inserted through insert.Outcome.
        var insert = OcrSheetInserter.Insert(
            _editor,
            ocr.Latex ?? string.Empty,
            ocr.ContentKind,
            () =>
            {
                if (insertNearCaret)
                    PreparePasteInsertTarget();
                else
                    _editor.PrepareOcrInsertTarget();
            });

        switch (insert.Outcome)
        {
            case OcrSheetInserter.Outcome.EmptyOrUnusable:
                // The content is unescaped before the check so an escaped JSON dump is still
                // recognized and gets the unusable-response message instead of the
                // nothing-recognized one. False tells the caller nothing was inserted, and no
                // auto-save is requested.
                var latexNorm = OcrContentParser.UnescapeOcrContent(ocr.Latex ?? string.Empty);
                StatusText = OcrContentParser.LooksLikeJsonDump(latexNorm)
                    ? Localizer.Tf("Status.OcrUnusableResponse", okLabel)
                    : Localizer.Tf("Status.OcrNothingRecognized", okLabel);
                return false;

            case OcrSheetInserter.Outcome.Text:
                StatusText = Localizer.Tf("Status.OcrTextInserted", okLabel, ocr.ToolName, insert.Preview);
                break;

            case OcrSheetInserter.Outcome.Mixed:
                StatusText = Localizer.Tf("Status.OcrMixedInserted", okLabel, ocr.ToolName);
                break;

            case OcrSheetInserter.Outcome.FormulaGraphical:
                // The simplified and the strict formula outcomes differ in the log only by the
                // strict flag; the logged source is cut to 120 characters.
                CaptureLog.Write($"ocr: formula inserted graphical strict=false src={TruncateForStatus(ocr.Latex ?? string.Empty, 120)}");
                StatusText = Localizer.Tf("Status.OcrSimplifiedInserted", okLabel, ocr.ToolName, insert.Preview);
                break;

            default:
                CaptureLog.Write($"ocr: formula inserted graphical strict=true src={TruncateForStatus(ocr.Latex ?? string.Empty, 120)}");
                StatusText = Localizer.Tf("Status.OcrFormulaInserted", okLabel, ocr.ToolName, insert.Preview);
                break;
        }

        // Auto-save is requested only after something was actually inserted.
        RequestAutoSaveAfterExternalInsert();
        return true;
    }

    /// <summary>
    /// Probes the clipboard in a fixed order: a bitmap, then a file list, then text that is a file
    /// path. firstError keeps the earliest failure through ??=, so later steps cannot overwrite it,
    /// and it is returned only when no step yields bytes.
    /// </summary>
    private async Task<ClipboardImageResult> TryReadClipboardImageAsync()
    {
        var clipboard = DialogOwner?.Clipboard;
        if (clipboard is null)
            return new ClipboardImageResult(null, Localizer.T("Status.ClipboardInaccessible"));

        string? firstError = null;
        Bitmap? bitmap = null;
        try
        {
            bitmap = await clipboard.TryGetBitmapAsync().ConfigureAwait(true);
            if (bitmap is not null)
            {
                using var stream = new MemoryStream();
                // The bitmap is re-encoded as PNG, so this source always reports the .png
                // extension whatever the original format was.
                bitmap.Save(stream, PngBitmapEncoderOptions.Default);
                var bytes = stream.ToArray();
                if (bytes.Length > 0)
                    return new ClipboardImageResult((bytes, ".png"), null);

                firstError = Localizer.T("Status.ClipboardImageEmpty");
            }
        }
        catch (Exception ex)
        {
            firstError = Localizer.Tf("Status.ClipboardImageReadFailed", ex.Message);
        }
        finally
        {
            // Disposal runs even on the successful return, since the bytes were already copied out
            // of the stream.
            bitmap?.Dispose();
        }

        try
        {
            var files = await clipboard.TryGetFilesAsync().ConfigureAwait(true);
            if (files is { Length: > 0 })
            {
                // Entries without a local path or with an extension outside
                // ClipboardImageExtensions are skipped. The first matching file decides the
                // outcome: missing, empty, or its bytes.
                foreach (var item in files)
                {
                    var path = item.TryGetLocalPath();
                    if (string.IsNullOrWhiteSpace(path))
                        continue;

                    var ext = Path.GetExtension(path);
                    if (!ClipboardImageExtensions.Contains(ext))
                        continue;

                    if (!File.Exists(path))
                        return new ClipboardImageResult(null, Localizer.Tf("Status.ClipboardFileNotFound", path));

                    var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
                    if (bytes.Length == 0)
                        return new ClipboardImageResult(null, Localizer.Tf("Status.ClipboardFileEmpty", Path.GetFileName(path)));

                    return new ClipboardImageResult((bytes, ext), null);
                }

                // A non-empty file list without an image returns here, so the text step is never
                // tried and any earlier bitmap error is not reported.
                return new ClipboardImageResult(null, Localizer.T("Status.ClipboardNotImageFile"));
            }
        }
        catch (Exception ex)
        {
            firstError ??= Localizer.Tf("Status.ClipboardFileReadFailed", ex.Message);
        }

        try
        {
            var text = await clipboard.TryGetTextAsync().ConfigureAwait(true);
            // Surrounding whitespace is trimmed first and then double quotes, so a quoted
            // "/tmp/a.png" becomes /tmp/a.png. Multi-line text is never treated as a path.
            var trimmed = text?.Trim().Trim('"');
            if (!string.IsNullOrWhiteSpace(trimmed) &&
                trimmed.IndexOf('\n') < 0 &&
                File.Exists(trimmed))
            {
                var ext = Path.GetExtension(trimmed);
                if (ClipboardImageExtensions.Contains(ext))
                {
                    var bytes = await File.ReadAllBytesAsync(trimmed).ConfigureAwait(true);
                    if (bytes.Length > 0)
                        return new ClipboardImageResult((bytes, Path.GetExtension(trimmed)), null);
                }
            }
        }
        catch (Exception ex)
        {
            firstError ??= Localizer.Tf("Status.ClipboardTextReadFailed", ex.Message);
        }

        // The generic no-image text is used only when no step recorded an error.
        return new ClipboardImageResult(null, firstError ?? Localizer.T("Status.ClipboardNoImage"));
    }

    /// <summary>
    /// Newlines become spaces and the text is trimmed before measuring. A 100-character message
    /// with max 80 returns its first 80 characters plus "…"; null or empty returns an empty string.
    /// </summary>
    private static string TruncateForStatus(string text, int max = 80)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        var t = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return t.Length <= max ? t : t[..max] + "…";
    }

    /// <summary>
    /// The formatting commands forward straight to the editor, which applies them to the current
    /// selection or line.
    /// </summary>
    [RelayCommand]
    private void ToggleBold() => _editor.ToggleBold();

    [RelayCommand]
    private void ToggleItalic() => _editor.ToggleItalic();

    [RelayCommand]
    private void ToggleUnderline() => _editor.ToggleUnderline();

    [RelayCommand]
    private void SetNormalTextSize() => _editor.SetTextFontSize(TextFontSizeKind.Normal);

    [RelayCommand]
    private void SetTitleTextSize() => _editor.SetTextFontSize(TextFontSizeKind.Title);

    [RelayCommand]
    private void AlignTextLeft() => _editor.SetTextAlignment(TextAlign.Left);

    [RelayCommand]
    private void AlignTextCenter() => _editor.SetTextAlignment(TextAlign.Center);

    [RelayCommand]
    private void InsertFraction() => _editor.InsertFraction();

    [RelayCommand]
    private void InsertRoot()
    {
        // false inserts a plain root and true a root with an index; both also pass their symbol to
        // TrackBarSymbolIfNeeded.
        _editor.InsertRoot(false);
        TrackBarSymbolIfNeeded("√");
    }

    [RelayCommand]
    private void InsertRootIndex()
    {
        _editor.InsertRoot(true);
        TrackBarSymbolIfNeeded("ⁿ√");
    }
}
