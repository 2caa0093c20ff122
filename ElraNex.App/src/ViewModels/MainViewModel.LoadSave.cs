/*
 * Holds the main view model's document lifecycle and toolbar housekeeping: shortcut settings
 * dialogs, first-level toolbar visibility, display settings, printing, load, save and autosave,
 * zoom, line insertion, and OCR of images and PDFs. Loading and saving share one pattern: success
 * updates `_documentPath`, clears `IsDirty`, refreshes the window title and save hint, and records
 * the document in the settings store and the recent-documents menu. Autosave serialises on the
 * calling thread and writes to disk on a worker. A running/queued flag pair makes overlapping
 * autosave requests collapse into repeated passes of a single loop. OCR runs inside a session
 * opened by `TryBeginOcrSession`, which the `finally` block always closes together with its
 * cancellation source.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Ocr;
using ElraNex.Core.Parsing;
using ElraNex.Core.Persistence;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

/// <summary>
/// ViewModel principale: documento, formule inline e menu toolbar.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task OpenShortcutsSettingsAsync()
    {
        // Hosts that use overlay dialogs take the `ModalHost` path. Other hosts need a
        // `DialogOwner` window.
        if (AppHost.UsesOverlayDialogs)
        {
            await OpenShortcutsSettingsBrowserAsync();
            return;
        }

        if (DialogOwner is null)
        {
            StatusText = Localizer.T("Shortcut.DialogUnavailable");
            return;
        }

        // The dialog is seeded with the stored shortcuts. A null result means the user closed it
        // without saving, so nothing is applied.
        var saved = await ShortcutsSettingsDialog.ShowAsync(
            DialogOwner,
            AppSettingsStore.GetKeyboardShortcuts());
        if (saved is null)
            return;
        KeyboardShortcutsRuntime.Apply(saved);
        // Runtime bindings are updated first. The event then lets listeners rebuild whatever
        // depends on the shortcut map.
        ShortcutsChanged?.Invoke();
        StatusText = Localizer.T("Shortcut.Applied");
    }

    /// <summary>
    /// Same flow as the window-based dialog, but rendered inside `ModalHost`. A missing host gives
    /// the same unavailable status.
    /// </summary>
    private async Task OpenShortcutsSettingsBrowserAsync()
    {
        if (ModalHost is null)
        {
            StatusText = Localizer.T("Shortcut.DialogUnavailable");
            return;
        }

        var saved = await ShortcutsSettingsDialog.ShowOverlayAsync(
            ModalHost,
            AppSettingsStore.GetKeyboardShortcuts());
        if (saved is null)
            return;
        KeyboardShortcutsRuntime.Apply(saved);
        ShortcutsChanged?.Invoke();
        StatusText = Localizer.T("Shortcut.Applied");
    }

    private void ApplyFirstLevelBarVisibility(ToolbarFirstLevelVisibility visibility)
    {
        // Values are normalised before use, so callers may pass a raw stored visibility set. Graph
        // is forced off here whatever the stored value, matching `IsFirstLevelVisible`.
        var normalized = ToolbarFirstLevelVisibility.Normalize(visibility);
        ShowToolbarBase = normalized.Base;
        ShowToolbarGreek = normalized.Greek;
        ShowToolbarLog = normalized.Log;
        ShowToolbarTrig = normalized.Trig;
        ShowToolbarAnalysis = normalized.Analysis;
        ShowToolbarSymbols = normalized.Symbols;
        ShowToolbarLogic = normalized.Logic;
        ShowToolbarChemistry = normalized.Chemistry;
        ShowToolbarMatrix = normalized.Matrix;
        ShowToolbarText = normalized.Text;
        ShowToolbarGraph = false;
        ShowToolbarDraw = normalized.Draw;
        ShowToolbarSignChart = normalized.SignChart;
        // The OCR bar is only shown when the host supports desktop extras, even if the setting
        // asks for it.
        ShowToolbarOcr = AppHost.SupportsDesktopExtras && normalized.Ocr;
        ShowToolbarModeSeparator = normalized.ShowModeSeparator;
        ShowLatexPreview = normalized.LatexPreview;

        // Hiding a bar can leave the active mode on a hidden bar. This step moves the selection to
        // a visible one.
        EnsureToolbarModeIsVisible();
    }

    /// <summary>
    /// Modes not listed in the switch count as visible. Graph always counts as hidden.
    /// </summary>
    private bool IsFirstLevelVisible(EditorToolbarMode mode) => mode switch
    {
        EditorToolbarMode.FormulaBase => ShowToolbarBase,
        EditorToolbarMode.FormulaGreek => ShowToolbarGreek,
        EditorToolbarMode.FormulaLog => ShowToolbarLog,
        EditorToolbarMode.FormulaTrig => ShowToolbarTrig,
        EditorToolbarMode.FormulaAnalysis => ShowToolbarAnalysis,
        EditorToolbarMode.FormulaSymbols => ShowToolbarSymbols,
        EditorToolbarMode.FormulaLogic => ShowToolbarLogic,
        EditorToolbarMode.FormulaChemistry => ShowToolbarChemistry,
        EditorToolbarMode.FormulaMatrix => ShowToolbarMatrix,
        EditorToolbarMode.Text => ShowToolbarText,
        EditorToolbarMode.Graph => false,
        EditorToolbarMode.Draw => ShowToolbarDraw,
        EditorToolbarMode.SignChart => ShowToolbarSignChart,
        EditorToolbarMode.Ocr => ShowToolbarOcr,
        _ => true,
    };

    /// <summary>
    /// Leaves `ToolbarMode` untouched when it is still visible. Otherwise it picks the first
    /// visible mode in the fixed order below. If no listed mode qualifies, the mode stays as it
    /// was.
    /// </summary>
    private void EnsureToolbarModeIsVisible()
    {
        if (IsFirstLevelVisible(ToolbarMode))
            return;

        // Premium-gated modes (Chemistry) are skipped by this fallback.
        foreach (var mode in new[]
        {
            EditorToolbarMode.FormulaBase,
            EditorToolbarMode.FormulaGreek,
            EditorToolbarMode.FormulaLog,
            EditorToolbarMode.FormulaTrig,
            EditorToolbarMode.FormulaAnalysis,
            EditorToolbarMode.FormulaSymbols,
            EditorToolbarMode.FormulaLogic,
            EditorToolbarMode.FormulaChemistry,
            EditorToolbarMode.FormulaMatrix,
            EditorToolbarMode.Text,
        })
        {
            if (!IsFirstLevelVisible(mode))
                continue;

            if (mode == EditorToolbarMode.FormulaChemistry && !PremiumAccess.CanUsePremiumFeatures)
                continue;

            // Formula topics and Text use different selection routines. For example, if Base and
            // Greek are hidden but Log is visible, Log is selected through `SelectFormulaTopic`
            // and the loop ends.
            if (EditorToolbarModeHelper.IsFormulaTopic(mode))
                SelectFormulaTopic(mode);
            else if (mode == EditorToolbarMode.Text)
                SelectTextMode();
            return;
        }
    }

    private void ApplyDisplaySettingsFromStore(bool rebuild)
    {
        // Reads the persisted font size and line spacing and routes them through the same
        // normalisation as live changes.
        var (fontSize, spacing) = AppSettingsStore.GetDisplaySettings();
        ApplyDisplaySettings(fontSize, spacing, rebuild);
    }

    private void ApplyDisplaySettings(double characterFontSize, double formulaLineSpacing, bool rebuild)
    {
        // Both values are clamped by `DisplaySettings` before reaching the renderer, the text
        // typography default and the line spacing property.
        var fontSize = DisplaySettings.NormalizeCharacterFontSize(characterFontSize);
        var spacing = DisplaySettings.NormalizeFormulaLineSpacing(formulaLineSpacing);

        FormulaRenderer.CurrentFontSize = fontSize;
        TextTypography.DefaultFontSizePx = fontSize;
        FormulaLineSpacing = spacing;
        // The text font size follows the new default only when no title size is active and the
        // difference exceeds 0.01. For example, a stored 14 against a selected 14.005 is left
        // alone.
        if (!IsTitleSize && Math.Abs(SelectedTextFontSize - fontSize) > 0.01)
            SelectedTextFontSize = fontSize;

        // Callers pass `false` when they will refresh later themselves. This avoids a second full
        // rebuild.
        if (rebuild)
            Refresh();
    }

    [RelayCommand]
    private async Task PrintDocumentAsync()
    {
        // Premium check runs first, then limited hosts (Android or browser) get a failure status
        // naming the host instead of attempting a temp-file print.
        if (DenyPremiumIfLocked())
            return;
        if (AppHost.IsLimitedHost)
        {
            StatusText = Localizer.Tf("Status.PrintFailed", AppHost.IsAndroid ? "android" : "browser");
            return;
        }

        try
        {
            // A GUID-based name gives each print job its own PDF in the temp folder, so repeated
            // prints don't collide.
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"elranex-print-{Guid.NewGuid():N}.pdf");
            // The stream is disposed at the end of this block, before the print launcher opens the
            // path. The file is complete and closed when the print dialog reads it.
            await using (var stream = File.Create(tempPath))
                PdfExporter.Export(_editor.Document, stream, (float)FormulaRenderer.CurrentFontSize);

            var (_, message) = await DocumentPrintLauncher.TryShowPrintDialogAsync(tempPath).ConfigureAwait(true);
            StatusText = message;
        }
        catch (Exception ex)
        {
            // Cancellation gets its own message key. Other errors are reported as a print failure.
            StatusText = UserFacingErrors.Failed("Status.PrintFailed", ex, "Status.OperationCancelled");
        }
    }

    /// <summary>
    /// `WindowTitle` is derived from the document state. Raising its change notification makes
    /// bindings re-read it after the path or dirty flag changes.
    /// </summary>
    private void UpdateWindowTitle() => OnPropertyChanged(nameof(WindowTitle));

    /// <summary>Apre un documento dal percorso indicato.</summary>
    private bool TryLoadDocumentFromPath(string path, out string? errorMessage)
    {
        // Parsing errors from the file are reported with the file name. Errors while applying the
        // document are reported by `TryApplyLoadedDocument` itself.
        errorMessage = null;
        try
        {
            var loaded = ElraNexDocumentSerializer.Load(path);
            return TryApplyLoadedDocument(loaded, path, out errorMessage);
        }
        catch (Exception ex)
        {
            errorMessage = UserFacingErrors.Failed("Status.CannotOpenFile", ex, null, Path.GetFileName(path));
            return false;
        }
    }

    /// <summary>
    /// `pathForState` can be null when the stream has no local path. The document then opens
    /// without a save path, and the next save resolves a default location.
    /// </summary>
    private bool TryLoadDocumentFromStream(Stream stream, string? pathForState, out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            var loaded = ElraNexDocumentSerializer.Load(stream);
            return TryApplyLoadedDocument(loaded, pathForState, out errorMessage);
        }
        catch (Exception ex)
        {
            errorMessage = UserFacingErrors.Failed("Status.OpenFailed", ex, "Status.OpenCancelled");
            return false;
        }
    }

    private bool TryApplyLoadedDocument(MathDocument document, string? path, out string? errorMessage)
    {
        errorMessage = null;
        // The flag stays raised across `LoadDocument` and the state updates that follow it. The
        // `finally` block clears it even when loading throws.
        _suppressDirty = true;
        try
        {
            _editor.LoadDocument(document);
            _documentPath = path;
            // Marking the session as started enables autosave, which returns early until a
            // document has been loaded or edited.
            _sessionStarted = true;
            IsDirty = false;
            UpdateWindowTitle();
            UpdateSaveLocationHint();
            RememberDocumentInSettings(path);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = UserFacingErrors.Failed("Status.LoadFailed", ex);
            return false;
        }
        finally
        {
            _suppressDirty = false;
        }
    }

    /// <summary>
    /// Shared by manual save and autosave after a successful write: stores the path, clears dirty,
    /// and refreshes title, hint and recent list.
    /// </summary>
    private void ApplySavedDocumentPath(string path)
    {
        _documentPath = path;
        IsDirty = false;
        UpdateWindowTitle();
        UpdateSaveLocationHint();
        RememberDocumentInSettings(path);
    }

    /// <summary>
    /// `path` may be null for stream-loaded documents. The title and creation date stored with the
    /// recent entry come from the document metadata at this moment.
    /// </summary>
    private void RememberDocumentInSettings(string? path)
    {
        AppSettingsStore.RememberLastDocument(path);
        AppSettingsStore.RememberRecentDocument(
            path,
            _editor.Document.Metadata.Title,
            _editor.Document.Metadata.CreatedDate);
        RefreshRecentDocumentsMenu();
    }

    private void RefreshRecentDocumentsMenu()
    {
        // The recent menu is rebuilt from the store on every call, not patched. Each item gets
        // `OpenRecentDocumentByPathAsync` as its open callback.
        RecentDocuments.Clear();
        foreach (var entry in AppSettingsStore.GetRecentDocuments())
            RecentDocuments.Add(new RecentDocumentItemViewModel(entry, OpenRecentDocumentByPathAsync));
        OnPropertyChanged(nameof(HasRecentDocuments));
    }

    /// <summary>
    /// Returns true when the caller may discard or replace the current document. A clean document
    /// passes straight through. A dirty one with no dialog host available returns false, so it is
    /// never left silently.
    /// </summary>
    private async Task<bool> ConfirmProceedLeavingDocumentAsync(bool isClosing = false)
    {
        if (!IsDirty)
            return true;

        // The document name for the prompt is taken from the window title by removing a fixed
        // prefix and trailing spaces and asterisks.
        var title = WindowTitle.Replace("StoneMate — ", string.Empty, StringComparison.Ordinal).TrimEnd(' ', '*');
        var message = isClosing
            ? Localizer.Tf("Status.SaveChangesBeforeExit", title)
            : Localizer.Tf("Status.SaveChangesBeforeContinue", title);

        SaveChangesPromptResult promptResult;
        if (DialogOwner is not null)
            promptResult = await ConfirmDialog
                .ShowSaveChangesAsync(DialogOwner, message, null)
                .ConfigureAwait(true);
        else if (AppHost.UsesOverlayDialogs && ModalHost is not null)
            promptResult = await ConfirmDialog
                .ShowSaveChangesOverlayAsync(ModalHost, message, null)
                .ConfigureAwait(true);
        else
            return false;

        // Save proceeds only if the save actually succeeded. A failed or cancelled save keeps the
        // user on the document. Unknown results are treated as cancel.
        switch (promptResult)
        {
            case SaveChangesPromptResult.Cancel:
                return false;
            case SaveChangesPromptResult.DontSave:
                return true;
            case SaveChangesPromptResult.Save:
                return await TrySaveCurrentDocumentAsync().ConfigureAwait(true);
            default:
                return false;
        }
    }

    private async Task<bool> TrySaveCurrentDocumentAsync()
    {
        // With no path yet, the Save As flow runs. It gives no result, so success is judged by
        // whether `IsDirty` was cleared.
        if (string.IsNullOrWhiteSpace(_documentPath))
        {
            if (StorageProvider is null)
            {
                StatusText = Localizer.T("Msg.Salva_dialogo_file_non_disponibile");
                return false;
            }

            await SaveDocumentAsAsync().ConfigureAwait(true);
            return !IsDirty;
        }

        // A document that already has a path and no changes counts as saved without writing.
        if (!IsDirty)
            return true;

        try
        {
            // `_documentPath` is non-blank here, so `ResolveSavePath` returns it unchanged. The
            // directory is created first in case it was removed since the last save.
            var path = ResolveSavePath();
            DocumentSaveLocations.EnsureDirectoryExists(path);
            ElraNexDocumentSerializer.Save(_editor.Document, path);
            ApplySavedDocumentPath(path);
            // The status combines the saved file name with the location hint that
            // `ApplySavedDocumentPath` just refreshed.
            StatusText = BuildStatusWithSaveHint(Localizer.Tf("Status.SavedWithHint", Path.GetFileName(path)));
            return true;
        }
        catch (Exception ex)
        {
            StatusText = UserFacingErrors.Failed("Status.SaveFailed", ex, "Status.SaveCancelled");
            return false;
        }
    }

    /// <summary>
    /// Falls back to a default path built from document metadata when no path is set. Autosave uses
    /// this to give new documents a location.
    /// </summary>
    private string ResolveSavePath()
    {
        if (!string.IsNullOrWhiteSpace(_documentPath))
            return _documentPath!;

        return DocumentSaveLocations.BuildDefaultFilePath(_editor.Document.Metadata);
    }

    private void UpdateSaveLocationHint()
    {
        // The hint is null until the document has a path, so `BuildStatusWithSaveHint` adds
        // nothing for unsaved documents.
        _saveLocationHint = string.IsNullOrWhiteSpace(_documentPath)
            ? null
            : Localizer.Tf("Status.AutoSavePath", _documentPath);
    }

    private string BuildStatusWithSaveHint(string baseMessage)
    {
        // Example: a base message plus a hint gives "base · hint". With no hint, the base message
        // is returned as is.
        if (!string.IsNullOrWhiteSpace(_saveLocationHint))
            return $"{baseMessage} · {_saveLocationHint}";

        return baseMessage;
    }

    /// <summary>
    /// Being `async void`, any exception here would escape to the synchronization context, so the
    /// outer catch swallows everything and resets the flag. The status always shows the message.
    /// </summary>
    private async void OnEditFailed(string message)
    {
        try
        {
            StatusText = message;

            // `_editFailedDialogOpen` keeps repeated failures from stacking several modal dialogs.
            // Later messages only update the status while one is open.
            if (DialogOwner is null || _editFailedDialogOpen)
                return;

            _editFailedDialogOpen = true;
            try
            {
                await ConfirmDialog
                    .ShowOkAsync(
                        DialogOwner,
                        message,
                        Localizer.T("Status.LimitReached"))
                    .ConfigureAwait(true);
            }
            finally
            {
                _editFailedDialogOpen = false;
            }
        }
        catch
        {
            _editFailedDialogOpen = false;
        }
    }

    private async Task AutoSaveDocumentAsync()
    {
        try
        {
            // Nothing is saved before a document session exists. Limited hosts save a draft
            // instead of writing a file.
            if (!_sessionStarted)
                return;

            if (AppHost.IsLimitedHost)
            {
                await SaveLimitedHostDraftNowAsync(showStatus: false).ConfigureAwait(true);
                return;
            }

            // A request that arrives while a pass is running only sets `_autoSaveQueued`. For
            // example, two requests during one write give exactly one more pass, not two.
            if (_autoSaveRunning)
            {
                _autoSaveQueued = true;
                return;
            }

            _autoSaveRunning = true;
            try
            {
                do
                {
                    // The queue flag is cleared at the start of each pass, so requests arriving
                    // during this pass are caught by the `while` condition.
                    _autoSaveQueued = false;
                    try
                    {
                        var path = ResolveSavePath();

                        // Serializza sul thread UI (modello è accessibile solo qui),
                        // poi scrive a disco off-thread per non bloccare l'interfaccia.
                        var bytes = ElraNexDocumentSerializer.ToBytes(_editor.Document);
                        await Task.Run(() =>
                        {
                            DocumentSaveLocations.EnsureDirectoryExists(path);
                            ElraNexDocumentSerializer.SaveBytes(bytes, path);
                        }).ConfigureAwait(true);

                        // The resolved default path becomes the document path, so later autosaves
                        // and manual saves reuse the same file.
                        ApplySavedDocumentPath(path);
                        // The fixed nesting-limit message is compared as text. When it is showing,
                        // it is not overwritten by the autosave confirmation.
                        if (StatusText != "Raggiunto il limite di annidamento della formula.")
                            StatusText = BuildStatusWithSaveHint(Localizer.T("Status.AutoSaveCompleted"));
                    }
                    catch (InvalidOperationException limitException)
                        when (limitException.Message == "Raggiunto il limite di annidamento della formula.")
                    {
                        // An exception carrying that same message text is routed to the
                        // edit-failure dialog instead of being treated as an autosave error.
                        OnEditFailed(limitException.Message);
                    }
                    catch (Exception ex)
                    {
                        // Log persistente e messaggio esplicito per diagnosi in-field.
                        AppCrashGuard.Log("autosave", ex);
                        StatusText = UserFacingErrors.Failed("Status.AutoSaveFailed", ex);
                        if (DialogOwner is not null)
                        {
                            try
                            {
                                await ConfirmDialog.ShowOkAsync(
                                    DialogOwner,
                                    UserFacingErrors.Failed("Status.AutoSaveFailedMultiline", ex),
                                    Localizer.T("Status.AutoSaveDialogTitle")).ConfigureAwait(true);
                            }
                            catch (Exception uiEx)
                            {
                                // Il dialog stesso può fallire se la UI è già instabile:
                                // ingoia ma logga così non si perde la causa reale.
                                AppCrashGuard.Log("autosave-dialog", uiEx);
                            }
                        }
                    }
                } while (_autoSaveQueued);
            }
            finally
            {
                // Resetting in `finally` keeps an exception from leaving autosave permanently
                // marked as running, which would turn every later request into a no-op.
                _autoSaveRunning = false;
            }
        }
        catch (Exception outerEx)
        {
            // Safety outer: se anche il logging interno dovesse lanciare,
            // non far mai salire l'eccezione fino all'handler dispatcher.
            _autoSaveRunning = false;
            AppCrashGuard.Log("autosave-outer", outerEx);
            AppCrashGuard.ReportToUser(Localizer.T("Crash.AutoSave"), outerEx, showDialog: true);
        }
    }

    private void RequestAutoSaveAfterExternalInsert()
    {
        // `RunSafe` starts the autosave task with a crash message for failures that escape it.
        AppCrashGuard.RunSafe(AutoSaveDocumentAsync, Localizer.T("Crash.AutoSave"));
    }

    public void RequestAutoSaveOnWindowFocusLost()
    {
        // Focus loss only triggers a save for a started, dirty session. Unchanged documents cause
        // no disk writes.
        if (!_sessionStarted || !IsDirty)
            return;

        AppCrashGuard.RunSafe(AutoSaveDocumentAsync, Localizer.T("Crash.AutoSave"));
    }

    [RelayCommand]
    private void ZoomIn() => ZoomLevel = SheetZoom.ZoomIn(ZoomLevel);

    [RelayCommand]
    private void ZoomOut() => ZoomLevel = SheetZoom.ZoomOut(ZoomLevel);

    [RelayCommand]
    private void ResetZoom() => ZoomLevel = 1d;

    [RelayCommand]
    private void TogglePageGuides() => ShowPageGuides = !ShowPageGuides;

    [RelayCommand]
    private void InsertTextLine()
    {
        // Each insert command leaves the status showing how typing behaves in the new line.
        _editor.InsertTextLine();
        StatusText = Localizer.T("Msg.Modalit_testo_Invio_va_a_capo_Nuova_riga_formula");
    }

    [RelayCommand]
    private void InsertSeparatorLine()
    {
        _editor.InsertSeparatorLine();
        StatusText = Localizer.T("Msg.Separatore_inserito_digita_per_etichettare_la_li");
    }

    [RelayCommand]
    private void InsertFormulaLine()
    {
        _editor.InsertFormulaLine();
        StatusText = Localizer.T("Msg.Modalit_formula");
    }

    [RelayCommand]
    private async Task OcrFormulaFromFileAsync()
    {
        // Guards run in order: browser block, premium check, file dialog availability, then the
        // OCR session. A refused session ends the command before the picker opens.
        if (BlockOcrInBrowser())
            return;
        if (DenyPremiumIfLocked())
            return;

        if (StorageProvider is null)
        {
            StatusText = Localizer.T("Msg.OCR_dialogo_file_non_disponibile");
            return;
        }

        if (!TryBeginOcrSession(showOverlay: false))
            return;

        // Stays null when the picker is cancelled or reading fails. The `finally` block still
        // calls `CompleteOcrCts` with it in those cases.
        CancellationTokenSource? cts = null;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localizer.T("Msg.OCR_scegli_immagine_o_PDF"),
                AllowMultiple = false,
                FileTypeFilter = new[] { FormulaImageFileType, FormulaPdfFileType }
            });

            if (files.Count == 0)
            {
                StatusText = Localizer.T("Msg.OCR_annullato");
                return;
            }

            byte[] fileBytes;
            string fileExt;
            var storageFile = files[0];
            var localPath = storageFile.TryGetLocalPath();
            // Files without a local path, such as sandboxed storage items, are copied through a
            // memory stream. The extension then comes from the item's name instead of a path.
            if (string.IsNullOrWhiteSpace(localPath))
            {
                await using var stream = await storageFile.OpenReadAsync();
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                fileExt = Path.GetExtension(storageFile.Name);
                fileBytes = ms.ToArray();
            }
            else
            {
                fileBytes = await File.ReadAllBytesAsync(localPath);
                fileExt = Path.GetExtension(localPath);
            }

            // The busy flag and cancellation source are created only after the file has been read.
            // Picker time is not shown as OCR work and cannot be cancelled by that source.
            ResetOcrDownloadConsent();
            IsOcrBusy = true;
            cts = CreateOcrCts();

            // Files are routed by extension only: ".pdf" in any letter case goes to page-by-page
            // OCR, and anything else goes to single-image recognition.
            if (IsPdfExtension(fileExt))
            {
                await RunPdfOcrAndInsertAsync(fileBytes, cts.Token).ConfigureAwait(true);
                return;
            }

            // The image bytes are passed both for insertion and for the recognition delegate.
            // `pasteImageOnFailure` is false, so a failed read inserts nothing.
            await RunOcrAndInsertAsync(
                fileBytes,
                fileExt,
                (progress, ct) => FormulaOcr.RecognizeBytesAsync(
                    fileBytes,
                    fileExt,
                    progress,
                    ct,
                    ConfirmInstallOllamaAsync),
                cts.Token,
                pasteImageOnFailure: false);
        }
        catch (OperationCanceledException)
        {
            StatusText = Localizer.T("Msg.OCR_annullato");
        }
        catch (Exception ex)
        {
            StatusText = Localizer.Tf("Status.OcrFailed", ex.Message);
        }
        finally
        {
            EndOcrSession();
            CompleteOcrCts(cts);
        }
    }

    private static bool IsPdfExtension(string? extension)
        => string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase);

    private async Task RunPdfOcrAndInsertAsync(byte[] pdfBytes, CancellationToken ct)
    {
        if (pdfBytes.Length == 0)
        {
            StatusText = Localizer.T("Msg.OCR_PDF_vuoto_0_byte");
            return;
        }

        if (DialogOwner is null)
        {
            StatusText = Localizer.T("Msg.OCR_PDF_dialogo_non_disponibile");
            return;
        }

        // The busy flag is lowered while the page-count error, range and confirmation dialogs are
        // up. It is raised again just before the page loop.
        IsOcrBusy = false;

        int totalPages;
        try
        {
            totalPages = PdfPageRasterizer.GetPageCount(pdfBytes);
        }
        catch (Exception ex)
        {
            StatusText = Localizer.Tf("Status.OcrPdfError", ex.Message);
            await ConfirmDialog.ShowOkAsync(
                DialogOwner,
                ex.Message,
                Localizer.T("Dialog.OcrPdfTitle")).ConfigureAwait(true);
            return;
        }

        // A null range means the user closed the page dialog. This ends the run with the cancelled
        // status.
        var range = await PdfOcrPageDialog
            .ShowAsync(DialogOwner, totalPages)
            .ConfigureAwait(true);
        if (range is null)
        {
            StatusText = Localizer.T("Msg.OCR_annullato");
            return;
        }

        // The range is inclusive. For example, pages 3 to 14 give a span of 12, which exceeds 10
        // and asks for confirmation before starting.
        var pageSpan = range.ToPage - range.FromPage + 1;
        if (pageSpan > 10)
        {
            var proceed = await ConfirmDialog.ShowYesNoAsync(
                DialogOwner,
                Localizer.Tf("Dialog.OcrPdfLongJob", pageSpan),
                Localizer.T("Dialog.OcrPdfTitle"),
                null,
                null,
                380d).ConfigureAwait(true);
            if (!proceed)
            {
                StatusText = Localizer.T("Msg.OCR_annullato");
                return;
            }
        }

        IsOcrBusy = true;
        // Progress messages are dropped once cancellation is requested, so a late engine message
        // cannot replace the cancellation status.
        var progress = new Progress<string>(msg =>
        {
            if (!ct.IsCancellationRequested)
                StatusText = msg;
        });

        var okCount = 0;
        var failCount = 0;
        string? lastFail = null;

        // Fixed size argument given to the rasterizer for every page.
        const int renderSize = 2339;
        // Pages are 1-based in the range and in status text. The rasterizer receives `page - 1`.
        for (var page = range.FromPage; page <= range.ToPage; page++)
        {
            ct.ThrowIfCancellationRequested();
            var displayed = page - range.FromPage + 1;
            StatusText = Localizer.Tf("Status.OcrPdfPage", page, displayed, pageSpan);

            byte[] png;
            try
            {
                png = await Task.Run(
                    () => PdfPageRasterizer.RenderPagePng(pdfBytes, page - 1, renderSize),
                    ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown in both stages so the caller reports the run as
                // cancelled instead of counting a page failure.
                throw;
            }
            catch (Exception ex)
            {
                // A page that fails to render is counted and logged, and the loop moves on to the
                // next page.
                failCount++;
                lastFail = Localizer.Tf("Status.OcrPdfPageError", page, ex.Message);
                CaptureLog.Write($"ocr-pdf: raster fail page={page} {ex.Message}");
                continue;
            }

            FormulaOcrResult ocr;
            try
            {
                ocr = await FormulaOcr
                    .RecognizeBytesAsync(
                        png,
                        ".png",
                        progress,
                        ct,
                        ConfirmInstallOllamaAsync)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                failCount++;
                lastFail = Localizer.Tf("Status.OcrPdfPageError", page, ex.Message);
                continue;
            }

            CaptureLog.Write($"ocr-pdf: page={page} status={ocr.Status} kind={ocr.ContentKind} len={ocr.Latex?.Length ?? 0}");

            switch (ocr.Status)
            {
                // An engine that is not ready aborts the whole run, not just this page. Pages
                // already inserted stay in the document. The dialog is skipped for connectivity
                // failures, and the status alone reports them.
                case FormulaOcrStatus.NeedsOllama:
                    if (!string.IsNullOrWhiteSpace(ocr.Message)
                        && ocr.EngineFailure != OllamaRuntimeFailure.Connectivity)
                        await ConfirmDialog.ShowOkAsync(DialogOwner, ocr.Message, Localizer.T("Ui.Cnt.OCR")).ConfigureAwait(true);
                    StatusText = string.IsNullOrWhiteSpace(ocr.Message)
                        ? Localizer.T("Status.OcrEngineNotReady")
                        : Localizer.Tf("Status.OcrUnavailable", TruncateForStatus(ocr.Message, 160));
                    return;
                // Failed and cancelled-download pages count as page failures and the loop
                // continues. The engine message, or else the status name, goes into the
                // last-failure text.
                case FormulaOcrStatus.Failed:
                case FormulaOcrStatus.DownloadCancelled:
                    failCount++;
                    lastFail = Localizer.Tf(
                        "Status.OcrPdfPageError",
                        page,
                        ocr.Message ?? ocr.Status.ToString());
                    break;
                default:
                    // Successful pages are inserted according to their classified content, and the
                    // rendered image is passed along with the result.
                    InsertClassifiedOcrResult(ocr, png);
                    okCount++;
                    break;
            }
        }

        // When nothing succeeded and something failed, the problem is reported through
        // `ReportOcrProblemAsync` and not as plain status.
        if (okCount == 0 && failCount > 0)
        {
            await ReportOcrProblemAsync(lastFail ?? Localizer.T("Status.OcrPdfNoPages")).ConfigureAwait(true);
            return;
        }

        // The " — last failure" suffix binds only to the partial branch, since `+` takes
        // precedence over `?:`. For example, 3 successes and 1 failure give the partial message
        // plus the truncated last error. That suffix is always present there, because `lastFail`
        // is set whenever `failCount` rises.
        StatusText = failCount == 0
            ? okCount == 1
                ? Localizer.T("Status.OcrPdfOnePage")
                : Localizer.Tf("Status.OcrPdfManyPages", okCount)
            : Localizer.Tf("Status.OcrPdfPartial", okCount, failCount)
            + (lastFail is null ? string.Empty : " — " + TruncateForStatus(lastFail, 100));
    }
}
