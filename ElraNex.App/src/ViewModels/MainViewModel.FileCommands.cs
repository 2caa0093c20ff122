/*
 * Implements the document-level commands of the main view model: new, open, save and save-as, plus
 * autosaved drafts on limited hosts, settings, About, help documents, app update and the system
 * calculator. Commands first pick a dialog path, either a desktop owner window or an overlay modal
 * host, then confirm leaving the current document before replacing it through the shared
 * `_editor`. `BeginNewDocumentWithMetadata` and `TryApplyBrowserDraft` reset editor state while
 * `_suppressDirty` is raised. Draft autosave is debounced through `_browserDraftSaveCts`, guarded
 * by `_browserDraftSaveRunning`, and only runs once `_sessionStarted` has been set by one of the
 * session-start paths.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;
using ElraNex.Core.Plotting;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Expression-bodied, so every access builds a new filter and reads the localized label in the
    /// current UI language.
    /// </summary>
    private static FilePickerFileType ElraNexFileType =>
        new(Localizer.Tf("File.DocumentType", "StoneMate"))
        {
            Patterns = new[] { "*.smate" },
            MimeTypes = new[] { "application/json", "application/x-smate" }
        };

    private static FilePickerFileType FormulaImageFileType =>
        new(Localizer.T("File.FormulaImage"))
        {
            Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp" },
            MimeTypes = new[] { "image/png", "image/jpeg", "image/webp", "image/bmp" }
        };

    private static FilePickerFileType FormulaPdfFileType =>
        new("PDF")
        {
            Patterns = new[] { "*.pdf" },
            MimeTypes = new[] { "application/pdf" }
        };

    /// <summary>
    /// True while either OCR flag is set, so one check covers both a running OCR job and an
    /// explicit UI lock.
    /// </summary>
    public bool IsOcrInteractionBlocked => IsOcrBusy || IsOcrUiLocked;

    [RelayCommand]
    private async Task NewDocumentAsync()
    {
        // Overlay-dialog hosts have no owner window, so they take the modal-host variant, which
        // follows the same confirm, pick and start sequence.
        if (AppHost.UsesOverlayDialogs)
        {
            await NewDocumentBrowserAsync().ConfigureAwait(true);
            return;
        }

        if (DialogOwner is null)
        {
            StatusText = Localizer.T("Msg.Nuovo_documento_dialogo_non_disponibile");
            return;
        }

        // Asks about unsaved changes before the metadata dialog, so declining leaves the current
        // document untouched.
        if (!await ConfirmProceedLeavingDocumentAsync(isClosing: false).ConfigureAwait(true))
        {
            StatusText = Localizer.T("Msg.Nuovo_documento_annullato");
            return;
        }

        var session = await NewSessionDialog.ShowAsync(
            DialogOwner,
            AppSettingsStore.NewSessionDefaults()).ConfigureAwait(true);

        if (session is null)
        {
            StatusText = Localizer.T("Msg.Nuovo_documento_annullato");
            return;
        }

        // The author is stored before the document is created, so the next call to
        // NewSessionDefaults can offer these names again.
        AppSettingsStore.RememberAuthor(
            session.Metadata.AuthorFirstName,
            session.Metadata.AuthorLastName);

        BeginNewDocumentWithMetadata(session.Metadata);
        // Marks the session as live; QueueLimitedHostDraftSave does nothing until this flag is
        // set.
        _sessionStarted = true;
    }

    private async Task NewDocumentBrowserAsync()
    {
        // Same flow as NewDocumentAsync, except that the dialog is shown inside ModalHost rather
        // than over a window.
        if (ModalHost is null)
        {
            StatusText = Localizer.T("Msg.Nuovo_documento_dialogo_non_disponibile");
            return;
        }

        if (!await ConfirmProceedLeavingDocumentAsync(isClosing: false).ConfigureAwait(true))
        {
            StatusText = Localizer.T("Msg.Nuovo_documento_annullato");
            return;
        }

        var session = await NewSessionDialog.ShowOverlayAsync(
            ModalHost,
            AppSettingsStore.NewSessionDefaults()).ConfigureAwait(true);

        if (session is null)
        {
            StatusText = Localizer.T("Msg.Nuovo_documento_annullato");
            return;
        }

        AppSettingsStore.RememberAuthor(
            session.Metadata.AuthorFirstName,
            session.Metadata.AuthorLastName);

        BeginNewDocumentWithMetadata(session.Metadata);
        _sessionStarted = true;
    }

    private void BeginNewDocumentWithMetadata(DocumentMetadata metadata)
    {
        // Raised for the whole reset so the editor changes below do not count as edits; the
        // finally block lowers it even if a step throws.
        _suppressDirty = true;
        try
        {
            _editor.NewDocument();
            // Copies the dialog's values into the fresh document instead of keeping the passed
            // object. A missing CreatedDate then defaults to today's local date.
            _editor.Document.Metadata.CopyFrom(metadata);
            if (!_editor.Document.Metadata.CreatedDate.HasValue)
                _editor.Document.Metadata.CreatedDate = DateOnly.FromDateTime(DateTime.Today);
            // Clears the previous file path and hint so a following Save resolves a fresh location
            // instead of overwriting the old file.
            _documentPath = null;
            _saveLocationHint = null;
            IsDirty = false;
            UpdateWindowTitle();
            Refresh();
            StatusText = BuildStatusWithSaveHint(Localizer.T("Status.NewDocument"));
        }
        finally
        {
            _suppressDirty = false;
        }
    }

    [RelayCommand]
    private async Task OpenDocumentAsync()
    {
        if (StorageProvider is null)
        {
            StatusText = Localizer.T("Msg.Apri_dialogo_file_non_disponibile");
            return;
        }

        if (!await ConfirmProceedLeavingDocumentAsync(isClosing: false).ConfigureAwait(true))
        {
            StatusText = Localizer.T("Msg.Apri_annullato");
            return;
        }

        try
        {
            // Only one file may be picked, and the filter offers the project document type alone.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localizer.Tf("File.OpenDocumentTitle", "StoneMate"),
                AllowMultiple = false,
                FileTypeFilter = new[] { ElraNexFileType }
            });

            if (files.Count == 0)
            {
                StatusText = Localizer.T("Msg.Apri_annullato");
                return;
            }

            // Sandboxed pickers can return files with no local path; in that case the display name
            // stands in for the path passed to the loader.
            var pickedPath = files[0].TryGetLocalPath() ?? files[0].Name;

            // The whole file is read into memory and the picker stream is closed before parsing.
            // The memory stream is disposed when this try block ends.
            using var stream = await ReadAllToMemoryAsync(files[0]);

            // A load that fails returns its own message; the generic text is used only when that
            // message is null.
            if (!TryLoadDocumentFromStream(stream, pickedPath, out var errorMessage))
            {
                StatusText = errorMessage ?? Localizer.T("Status.OpenFailedGeneric");
                return;
            }

            StatusText = BuildStatusWithSaveHint(Localizer.Tf("Status.OpenedWithHint", files[0].Name));
        }
        catch (Exception ex)
        {
            // Both a failure key and a cancellation key are passed, so the helper can word the
            // status for either kind of exception.
            StatusText = UserFacingErrors.Failed(
                "Status.OpenFailed",
                ex,
                "Status.OpenCancelled");
        }
    }

    [RelayCommand]
    private async Task SaveDocumentAsync()
    {
        // Hosts without a durable file path cannot save silently to a known location, so Save
        // always goes through the Save As picker there.
        if (AppHost.LacksDurablePath)
        {
            await SaveDocumentAsAsync().ConfigureAwait(true);
            return;
        }

        try
        {
            var path = ResolveSavePath();
            // The target folder is created first, because the serializer writes straight to the
            // path and would fail on a missing directory.
            DocumentSaveLocations.EnsureDirectoryExists(path);
            ElraNexDocumentSerializer.Save(_editor.Document, path);
            ApplySavedDocumentPath(path);

            StatusText = BuildStatusWithSaveHint(Localizer.Tf("Status.SavedWithHint", Path.GetFileName(path)));
        }
        catch (Exception ex)
        {
            StatusText = UserFacingErrors.Failed(
                "Status.SaveFailed",
                ex,
                "Status.SaveCancelled");
        }
    }

    [RelayCommand]
    private async Task SaveDocumentAsAsync()
    {
        if (StorageProvider is null)
        {
            StatusText = Localizer.T("Msg.Salva_dialogo_file_non_disponibile");
            return;
        }

        try
        {
            // Reuses the current file name when the document has one, e.g. a path ending in
            // "a.smate" suggests "a.smate"; otherwise a name is built from the metadata.
            var suggested = string.IsNullOrWhiteSpace(_documentPath)
                ? DocumentFileNames.BuildFileName(_editor.Document.Metadata)
                : Path.GetFileName(_documentPath);

            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localizer.Tf("File.SaveDocumentTitle", "StoneMate"),
                SuggestedFileName = suggested,
                DefaultExtension = "smate",
                FileTypeChoices = new[] { ElraNexFileType }
            });

            if (file is null)
            {
                StatusText = Localizer.T("Msg.Salva_annullato");
                return;
            }

            // The document is written through a buffer, because the picked file is an IStorageFile
            // stream rather than a path.
            await WriteViaMemoryAsync(file, ms => ElraNexDocumentSerializer.Save(_editor.Document, ms));

            // Keeps the local path when the platform exposes one, otherwise only the file name, as
            // in OpenDocumentAsync.
            ApplySavedDocumentPath(file.TryGetLocalPath() ?? file.Name);
            StatusText = BuildStatusWithSaveHint(Localizer.Tf("Status.SavedWithHint", file.Name));
        }
        catch (Exception ex)
        {
            StatusText = UserFacingErrors.Failed(
                "Status.SaveFailed",
                ex,
                "Status.SaveCancelled");
        }
    }

    /// <summary>
    /// Serializes fully into memory before opening the target. An exception from the writer is
    /// therefore thrown before the destination file is opened.
    /// </summary>
    private static async Task WriteViaMemoryAsync(IStorageFile file, Action<Stream> write)
    {
        using var buffer = new MemoryStream();
        write(buffer);
        await using var stream = await file.OpenWriteAsync();
        // GetBuffer can return an array larger than the data written, so only the first Length
        // bytes are sent. The int cast limits this to buffers under 2 GB.
        await stream.WriteAsync(buffer.GetBuffer().AsMemory(0, (int)buffer.Length));
        await stream.FlushAsync();
    }

    /// <summary>
    /// The caller owns and must dispose the returned stream. Position is reset to 0 so a reader
    /// starts at the first byte instead of the end.
    /// </summary>
    private static async Task<MemoryStream> ReadAllToMemoryAsync(IStorageFile file)
    {
        await using var stream = await file.OpenReadAsync();
        var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        buffer.Position = 0;
        return buffer;
    }

    /// <summary>
    /// Runs once at startup on limited hosts. Hosts without overlay dialogs just start a blank
    /// document. The others may offer to restore a stored draft first.
    /// </summary>
    private async Task StartLimitedHostSessionAsync()
    {
        if (!AppHost.UsesOverlayDialogs)
        {
            BeginNewDocumentWithMetadata(AppSettingsStore.NewSessionDefaults());
            _sessionStarted = true;
            StatusText = Localizer.T("Msg.Pronto");
            return;
        }

        string? draftJson = null;
        try
        {
            // A draft that cannot be read is logged and treated like no draft, so startup
            // continues with a blank document.
            draftJson = await LoadLimitedHostDraftAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("limited-host-draft-load", ex);
        }

        var restorePrompt = Localizer.T("Status.BrowserDraftRestorePrompt");
        var restoreYes = false;
        if (!string.IsNullOrWhiteSpace(draftJson))
        {
            if (AppHost.IsBrowser)
            {
                var browserPersistence = BrowserDocumentPersistence.Current;
                if (browserPersistence is not null)
                {
                    // The browser persistence object asks for confirmation itself, without a modal
                    // panel.
                    restoreYes = browserPersistence.Confirm(restorePrompt);
                }
                else
                {
                    // The modal host may not be attached yet at startup, so this waits up to 2 s.
                    // If it is still missing, restoreYes becomes true and the draft is restored
                    // without asking.
                    var modal = ModalHost ?? await WaitForModalHostAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
                    restoreYes = modal is null
                        || await ConfirmDialog.ShowYesNoOverlayAsync(modal, restorePrompt).ConfigureAwait(true);
                }
            }
            else
            {
                var modal = ModalHost ?? await WaitForModalHostAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
                restoreYes = modal is null
                    || await ConfirmDialog.ShowYesNoOverlayAsync(modal, restorePrompt).ConfigureAwait(true);
            }
        }

        if (!string.IsNullOrWhiteSpace(draftJson) && restoreYes)
        {
            // On success the restored document stays dirty and has no path, and the blank-document
            // branches below are skipped.
            if (TryApplyBrowserDraft(draftJson, out var draftError))
            {
                _sessionStarted = true;
                StatusText = Localizer.T("Status.BrowserDraftRestored");
                await ShowAboutOnFirstRunAsync().ConfigureAwait(true);
                return;
            }

            StatusText = draftError ?? Localizer.Tf("Status.BrowserDraftLoadFailed", "?");
            try
            {
                // A draft that fails to load is cleared so the next start does not prompt for it
                // again. Execution then falls through to the blank-document start at the end.
                await ClearLimitedHostDraftAsync().ConfigureAwait(true);
            }
            catch (Exception clearEx)
            {
                AppCrashGuard.Log("limited-host-draft-clear-bad", clearEx);
            }
        }
        else if (!string.IsNullOrWhiteSpace(draftJson))
        {
            try
            {
                await ClearLimitedHostDraftAsync().ConfigureAwait(true);
            }
            catch (Exception clearEx)
            {
                AppCrashGuard.Log("limited-host-draft-discard", clearEx);
            }

            BeginNewDocumentWithMetadata(AppSettingsStore.NewSessionDefaults());
            _sessionStarted = true;
            StatusText = Localizer.T("Status.BrowserDraftDiscarded");
            await ShowAboutOnFirstRunAsync().ConfigureAwait(true);
            return;
        }

        // Reached when there is no draft, or after a failed restore has been cleared.
        BeginNewDocumentWithMetadata(AppSettingsStore.NewSessionDefaults());
        _sessionStarted = true;
        StatusText = Localizer.T("Msg.Pronto");
        await ShowAboutOnFirstRunAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Parses the draft JSON as UTF-8 into a document, then swaps it into the editor. Any
    /// exception, from parsing or loading, becomes a localized message in errorMessage and a false
    /// result.
    /// </summary>
    private bool TryApplyBrowserDraft(string documentJson, out string? errorMessage)
    {
        errorMessage = null;

        try
        {
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(documentJson));
            var doc = ElraNexDocumentSerializer.Load(stream);

            _suppressDirty = true;
            try
            {
                _editor.LoadDocument(doc);
                // A draft has no file on disk, so path and hint are cleared, and a later Save
                // chooses a location anew.
                _documentPath = null;
                _saveLocationHint = null;
                UpdateWindowTitle();
                UpdateSaveLocationHint();
            }
            finally
            {
                _suppressDirty = false;
            }

            // Set after _suppressDirty is lowered, so the restored draft counts as unsaved work
            // and can be autosaved again.
            IsDirty = true;
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = UserFacingErrors.Failed("Status.BrowserDraftLoadFailed", ex);
            return false;
        }
    }

    /// <summary>
    /// Called after edits. Only limited hosts with a started session autosave, and a browser host
    /// also needs its persistence object. This keeps an empty startup document from overwriting a
    /// stored draft.
    /// </summary>
    private void QueueLimitedHostDraftSave()
    {
        if (!AppHost.IsLimitedHost || !_sessionStarted)
            return;
        if (AppHost.IsBrowser && BrowserDocumentPersistence.Current is null)
            return;

        // Cancels and replaces any pending save, so rapid edits restart the timer; only the last
        // edit in a burst leads to a save.
        CancelQueuedBrowserDraftSave();
        var cts = new CancellationTokenSource();
        _browserDraftSaveCts = cts;
        // Fire-and-forget: the debounced task handles its own exceptions, so nothing awaits it
        // here.
        _ = SaveLimitedHostDraftDebouncedAsync(cts.Token);
    }

    private void CancelQueuedBrowserDraftSave()
    {
        try
        {
            // The source may already be disposed by an earlier call; that exception is ignored,
            // because the aim is only to stop the pending save.
            _browserDraftSaveCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        _browserDraftSaveCts?.Dispose();
        _browserDraftSaveCts = null;
    }

    private async Task SaveLimitedHostDraftDebouncedAsync(CancellationToken token)
    {
        try
        {
            // Debounce window: edits at 0, 300 and 600 ms each restart the 800 ms delay, so a
            // single save runs at about 1400 ms.
            await Task.Delay(800, token).ConfigureAwait(true);
            // Checked again after the wait, because the document may have been saved or the save
            // cancelled meanwhile.
            if (!AppHost.IsLimitedHost || !IsDirty || token.IsCancellationRequested)
                return;
            await SaveLimitedHostDraftNowAsync(showStatus: true).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("limited-host-draft-debounce", ex);
        }
    }

    private async Task SaveLimitedHostDraftNowAsync(bool showStatus)
    {
        if (!AppHost.IsLimitedHost || !IsDirty)
            return;
        // Reentrancy guard: a request that arrives while a save is running is dropped, not queued,
        // since the running save reads the document at its start.
        if (_browserDraftSaveRunning)
            return;

        _browserDraftSaveRunning = true;
        try
        {
            string json;
            try
            {
                // The document is serialized to bytes and decoded as UTF-8, the same encoding
                // TryApplyBrowserDraft uses to read it back.
                var bytes = ElraNexDocumentSerializer.ToBytes(_editor.Document);
                json = System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex)
            {
                AppCrashGuard.Log("limited-host-draft-serialize", ex);
                if (showStatus)
                    StatusText = Localizer.T("Status.BrowserDraftSaveFailed");
                return;
            }

            // A false result, from a failed write or a host with no draft store, shows the failure
            // status just like an exception does.
            var ok = await PersistLimitedHostDraftAsync(json).ConfigureAwait(true);
            if (showStatus)
                StatusText = ok
                    ? Localizer.T("Status.BrowserDraftSaved")
                    : Localizer.T("Status.BrowserDraftSaveFailed");
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("limited-host-draft-save", ex);
            if (showStatus)
                StatusText = Localizer.T("Status.BrowserDraftSaveFailed");
        }
        finally
        {
            // Lowered in finally so a failed save does not block all later draft saves.
            _browserDraftSaveRunning = false;
        }
    }

    /// <summary>
    /// Returns at once if the host already exists; otherwise polls every 50 ms until the deadline.
    /// A 2 s timeout gives about 40 checks and may return null.
    /// </summary>
    private async Task<Panel?> WaitForModalHostAsync(TimeSpan timeout)
    {
        var host = ModalHost;
        if (host is not null)
            return host;
        var deadline = DateTime.UtcNow + timeout;
        while (ModalHost is null && DateTime.UtcNow < deadline)
            await Task.Delay(50).ConfigureAwait(true);
        return ModalHost;
    }

    /// <summary>
    /// Browser hosts read from the persistence object and get null when it is missing. Android uses
    /// the local draft store, and any other host has no draft.
    /// </summary>
    private static async Task<string?> LoadLimitedHostDraftAsync()
    {
        if (AppHost.IsBrowser)
            return await (BrowserDocumentPersistence.Current?.TryLoadDraftAsync() ?? Task.FromResult<string?>(null)).ConfigureAwait(false);
        if (AppHost.IsAndroid)
            return await LocalDocumentDraftStore.TryLoadDraftAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Returns false when no draft store applies to the host, so callers cannot tell an unsupported
    /// host apart from a failed write.
    /// </summary>
    private static async Task<bool> PersistLimitedHostDraftAsync(string json)
    {
        if (AppHost.IsBrowser)
        {
            var platform = BrowserDocumentPersistence.Current;
            return platform is not null && await platform.SaveDraftAsync(json).ConfigureAwait(false);
        }

        return AppHost.IsAndroid && await LocalDocumentDraftStore.SaveDraftAsync(json).ConfigureAwait(false);
    }

    /// <summary>
    /// Clearing errors are logged here and never reach the caller; non-limited hosts do nothing.
    /// </summary>
    private async Task ClearLimitedHostDraftAsync()
    {
        if (!AppHost.IsLimitedHost)
            return;

        try
        {
            if (AppHost.IsBrowser)
            {
                var platform = BrowserDocumentPersistence.Current;
                // A browser host with persistence clears there and returns. Without it, clearing
                // falls through to the Android check.
                if (platform is not null)
                {
                    await platform.ClearDraftAsync().ConfigureAwait(true);
                    return;
                }
            }

            if (AppHost.IsAndroid)
                await LocalDocumentDraftStore.ClearDraftAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("limited-host-draft-clear", ex);
        }
    }

    [RelayCommand]
    private async Task OpenUserManualAsync()
    {
        // The document helper reports problems through the callback, which writes them to the
        // status bar.
        await UserManualDocument.OpenAsync(DialogOwner, msg => StatusText = msg);
    }

    [RelayCommand]
    private async Task OpenKeyboardShortcutsDocAsync()
    {
        await KeyboardShortcutsDocument.OpenAsync(DialogOwner, msg => StatusText = msg);
    }

    /// <summary>
    /// The browser build reloads itself to pick up a newer version. Native builds open an update
    /// page in the system handler instead.
    /// </summary>
    [RelayCommand]
    private void CheckForAppUpdate()
    {
        if (AppHost.IsBrowser)
        {
            var opened = BrowserDocumentPersistence.Current?.ForceAppUpdate() ?? false;
            StatusText = opened ? Localizer.T("Status.AppUpdateReloading") : Localizer.T("Status.AppUpdateFailed");
            return;
        }

        // The first page depends on the build kind and the UI language.
        if (GeoGebraBridge.TryOpenUrl(AppUpdateLinks.PrimaryNativeUrl(PremiumAccess.IsMicrosoftStoreBuild, Localizer.Language), out var error))
        {
            StatusText = Localizer.T("Status.AppUpdateOpened");
            return;
        }

        // Store builds get a second URL if the first cannot be opened. The error shown at the end
        // comes from the last attempt made.
        if (PremiumAccess.IsMicrosoftStoreBuild &&
            GeoGebraBridge.TryOpenUrl("https://apps.microsoft.com/store/detail/STORE_PRODUCT_ID?cid=DevShareMCLPCS", out error))
        {
            StatusText = Localizer.T("Status.AppUpdateOpened");
            return;
        }

        StatusText = string.IsNullOrWhiteSpace(error) ? Localizer.T("Status.AppUpdateFailed") : error;
    }

    [RelayCommand]
    private async Task ShowAboutAsync()
    {
        if (AppHost.UsesOverlayDialogs)
        {
            if (ModalHost is null)
            {
                StatusText = Localizer.T("Settings.DialogUnavailable");
                return;
            }

            await AboutDialog.ShowOverlayAsync(ModalHost).ConfigureAwait(true);
            return;
        }

        if (DialogOwner is null)
            return;

        await AboutDialog.ShowAsync(DialogOwner);
    }

    [RelayCommand]
    private async Task OpenSystemCalculatorAsync()
    {
        // Limited hosts have no system calculator to launch, so the command only reports it as
        // unavailable.
        if (AppHost.IsLimitedHost)
        {
            StatusText = Localizer.T("Calc.Unavailable");
            return;
        }

        if (SystemCalculatorLauncher.TryOpen(out var error))
        {
            StatusText = Localizer.T("Msg.Calcolatrice_di_sistema_aperta");
            return;
        }

        var message = error ?? Localizer.T("Calc.Unavailable");
        // The status bar shows the message on one line with newlines turned into spaces. The
        // dialog below keeps the original line breaks.
        StatusText = message.Replace('\n', ' ');

        if (DialogOwner is not null)
            await ConfirmDialog.ShowOkAsync(DialogOwner, message, Localizer.T("Calc.Title")).ConfigureAwait(true);
    }

    public Action? ShortcutsChanged { get; set; }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (AppHost.UsesOverlayDialogs)
        {
            await OpenSettingsBrowserAsync().ConfigureAwait(true);
            return;
        }

        if (DialogOwner is null)
        {
            StatusText = Localizer.T("Settings.DialogUnavailable");
            return;
        }

        // Current values are read before the dialog opens so it starts from them. uiLanguage is
        // kept to detect a language change later.
        var (fontSize, lineSpacing) = AppSettingsStore.GetDisplaySettings();
        var barVisibility = AppSettingsStore.GetFirstLevelBarVisibility();
        var uiLanguage = AppSettingsStore.GetUiLanguagePreference();
        var editionPreview = EditionPreviewModes.Parse(AppSettingsStore.GetEditionPreview());

        // The export and import callbacks receive the dialog's window, so their file pickers open
        // over the settings dialog.
        var result = await SettingsDialog.ShowAsync(
            DialogOwner,
            fontSize,
            lineSpacing,
            barVisibility,
            uiLanguage,
            window => ExportSettingsAsync(window),
            window => ImportSettingsAsync(window),
            IsGraffettaEnabled,
            editionPreview).ConfigureAwait(true);

        // A null result means the dialog was cancelled, and nothing is stored or applied.
        if (result is null)
            return;

        await ApplySettingsResultAsync(result, uiLanguage).ConfigureAwait(true);
    }

    private async Task OpenSettingsBrowserAsync()
    {
        if (ModalHost is null)
        {
            StatusText = Localizer.T("Settings.DialogUnavailable");
            return;
        }

        var (fontSize, lineSpacing) = AppSettingsStore.GetDisplaySettings();
        var barVisibility = AppSettingsStore.GetFirstLevelBarVisibility();
        var uiLanguage = AppSettingsStore.GetUiLanguagePreference();
        var editionPreview = EditionPreviewModes.Parse(AppSettingsStore.GetEditionPreview());

        // The overlay version passes no graffetta flag, unlike the desktop dialog.
        var result = await SettingsDialog.ShowOverlayAsync(
            ModalHost,
            fontSize,
            lineSpacing,
            barVisibility,
            uiLanguage,
            window => ExportSettingsAsync(window),
            window => ImportSettingsAsync(window),
            editionPreview).ConfigureAwait(true);

        if (result is null)
            return;

        await ApplySettingsResultAsync(result, uiLanguage).ConfigureAwait(true);
    }

    private async Task ApplySettingsResultAsync(SettingsDialog.Result result, string previousUiLanguage)
    {
        // Case-insensitive, so "it" changing to "IT" does not count as a change and brings no
        // restart notice.
        var languageChanged = !string.Equals(previousUiLanguage, result.UiLanguage, StringComparison.OrdinalIgnoreCase);
        // Every value is stored first and then applied to the live UI below, so the stored
        // settings are written before the interface changes.
        AppSettingsStore.RememberDisplaySettings(result.CharacterFontSize, result.FormulaLineSpacing);
        AppSettingsStore.RememberFirstLevelBarVisibility(result.FirstLevelBar);
        AppSettingsStore.RememberUiLanguage(result.UiLanguage);
        // Edition preview and graffetta are nullable in the result; each is applied only when the
        // dialog returned a value.
        if (result.EditionPreview is { } edition)
        {
            AppSettingsStore.RememberEditionPreview(edition);
            NotifyPremiumUi();
            LeavePremiumModesIfLocked();
        }

        if (result.GraffettaEnabled is { } graffetta)
            await ApplyGraffettaSettingAsync(graffetta).ConfigureAwait(true);

        ApplyDisplaySettings(result.CharacterFontSize, result.FormulaLineSpacing, true);
        ApplyFirstLevelBarVisibility(result.FirstLevelBar);

        // Sizes are formatted with "0", so they are rounded to whole numbers, e.g. 14.6 shows as
        // "15".
        StatusText = Localizer.Tf(
            "Settings.Applied",
            result.CharacterFontSize.ToString("0"),
            result.FormulaLineSpacing.ToString("0"));

        // The new language is only stored. The notice below says a restart is needed, since this
        // method does not reload the UI text.
        if (!languageChanged)
            return;

        // Uses the owner window when there is one, otherwise the overlay panel; with neither, only
        // the status text reports the change.
        if (DialogOwner is not null)
        {
            await ConfirmDialog.ShowOkAsync(
                    DialogOwner,
                    Localizer.T("Settings.LanguageRestartMessage"),
                    Localizer.T("Settings.LanguageRestartTitle"))
                .ConfigureAwait(true);
        }
        else if (ModalHost is not null)
        {
            await ConfirmDialog.ShowOkOverlayAsync(
                    ModalHost,
                    Localizer.T("Settings.LanguageRestartMessage"),
                    Localizer.T("Settings.LanguageRestartTitle"))
                .ConfigureAwait(true);
        }

        StatusText = Localizer.T("Settings.LanguageRestartStatus");
    }
}
