/*
 * Routes on-screen math keyboard keys into editor actions and keeps the layout properties in sync
 * with the device host. It also exports settings to a file, applies imported settings, and runs a
 * hand-drawn sign chart editor. Each sign chart change pushes the current scene onto an undo stack
 * and then assigns the scene returned by SignChartOps. It then re-syncs the label box and calls
 * NotifySignChartCommands to refresh command availability. When a chart already on the sheet is
 * opened for editing, its graph and scene JSON are remembered, so inserting replaces that line
 * instead of adding a new one.
 */
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Plotting;
using ElraNex.Core.Model;
using ElraNex.Core.Settings;
using Avalonia.Controls;
using ElraNex.App.Views;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    public void ExecuteMathKey(MathKeySpec key)
    {
        // On the Chemistry page, every key except navigation, page switching, keyboard show/hide,
        // Backspace and Enter goes through the premium gate, and the key is dropped when the gate
        // denies it. Because of the short-circuit, DenyPremiumIfLocked runs only for those content
        // keys.
        if (MathKeyboardPage == MathKeyboardPage.Chemistry &&
            key.Action is not (MathKeyAction.SelectPage or MathKeyAction.Abc or MathKeyAction.Hide or MathKeyAction.Show or MathKeyAction.MoveLeft or MathKeyAction.MoveRight or MathKeyAction.NextSlot or MathKeyAction.ExitStructure or MathKeyAction.Backspace or MathKeyAction.Enter)
            && DenyPremiumIfLocked())
        {
            return;
        }

        switch (key.Action)
        {
            case MathKeyAction.SelectPage:
                // Switching to the chemistry page is gated as well, so a locked user cannot reach
                // it through the page key.
                if (key.Data == "chim" && DenyPremiumIfLocked())
                {
                    return;
                }

                // Any Data value not listed here, including null, falls back to the Digits page.
                MathKeyboardPage = key.Data switch
                {
                    "fx" => MathKeyboardPage.Structures,
                    "greci" => MathKeyboardPage.Greek,
                    "fn" => MathKeyboardPage.Functions,
                    "sym" => MathKeyboardPage.Symbols,
                    "rel" => MathKeyboardPage.Relations,
                    "chim" => MathKeyboardPage.Chemistry,
                    _ => MathKeyboardPage.Digits
                };
                // Page changes and keyboard visibility actions return early, so they skip the
                // editor focus request at the end.
                return;
            case MathKeyAction.Abc:
                OpenSystemKeyboardForText(true);
                return;
            case MathKeyAction.Hide:
                HideMathKeyboard(true);
                return;
            case MathKeyAction.Show:
                OpenMathKeyboardForFormula();
                return;
            case MathKeyAction.MoveLeft:
                MoveLeft(extendSelection: false);
                break;
            case MathKeyAction.MoveRight:
                MoveRight(extendSelection: false);
                break;
            case MathKeyAction.NextSlot:
                NextSlot();
                break;
            case MathKeyAction.ExitStructure:
                _editor.ExitStructure();
                break;
            case MathKeyAction.Enter:
                HandleEnterKey();
                break;
            case MathKeyAction.Backspace:
                Backspace();
                break;
            case MathKeyAction.InsertSymbol:
                // A null or empty symbol inserts nothing, but the editor still gets focus.
                if (!string.IsNullOrEmpty(key.Data))
                {
                    InsertSymbol(key.Data);
                }

                break;
            case MathKeyAction.InsertOrbital:
                if (!string.IsNullOrEmpty(key.Data))
                {
                    InsertOrbital(key.Data);
                }

                break;
            case MathKeyAction.InsertFraction:
                InsertFraction();
                break;
            case MathKeyAction.InsertPower:
                InsertPower();
                break;
            case MathKeyAction.InsertSubscript:
                InsertSubscript();
                break;
            case MathKeyAction.InsertRoot:
                InsertRoot();
                break;
            case MathKeyAction.InsertRootIndex:
                InsertRootIndex();
                break;
            case MathKeyAction.InsertParens:
                InsertParens();
                break;
            case MathKeyAction.InsertBrackets:
                InsertBrackets();
                break;
            case MathKeyAction.InsertAbs:
                InsertAbs();
                break;
            case MathKeyAction.InsertMultiply:
                InsertMultiply();
                break;
            case MathKeyAction.InsertSystem:
                InsertSystem(key.Data);
                break;
            case MathKeyAction.InsertMatrix:
                InsertMatrix(key.Data);
                break;
            case MathKeyAction.InsertFunction:
                InsertFunction(key.Data);
                break;
            case MathKeyAction.InsertLogBase:
                InsertLogBase();
                break;
            case MathKeyAction.InsertExp:
                InsertExp();
                break;
            case MathKeyAction.InsertFSubscript:
                InsertFSubscript(key.Data);
                break;
            case MathKeyAction.InsertSum:
                InsertSum();
                break;
            case MathKeyAction.InsertProduct:
                InsertProduct();
                break;
            case MathKeyAction.InsertIntegral:
                InsertIntegral();
                break;
            case MathKeyAction.InsertLimit:
                InsertLimit();
                break;
            case MathKeyAction.InsertDerivative:
                InsertDerivative();
                break;
            case MathKeyAction.InsertTemplate:
                InsertFormulaTemplate(key.Data);
                break;
        }

        // Every action that breaks out of the switch ends here, including actions with no case,
        // since the switch has no default.
        RequestEditorFocus();
    }

    private void InitMathKeyboard()
    {
        // Reads the device values once now, then again on each DeviceInfoChanged event.
        SyncDeviceInfo();
        AppHost.DeviceInfoChanged += OnDeviceInfoChanged;
    }

    private void OnDeviceInfoChanged() => SyncDeviceInfo();

    private void SyncDeviceInfo()
    {
        // The old value is kept so that the favorite bar hints reload only when ShowShortcutHints
        // actually changes.
        var hintsBefore = ShowShortcutHints;
        IsTouchOriented = AppHost.IsTouchOriented;
        ViewportWidth = AppHost.ViewportWidth;
        ViewportHeight = AppHost.ViewportHeight;
        SafeAreaBottom = AppHost.SafeAreaBottom;
        // On a phone layout (touch math available, not tablet) the template panel is closed once,
        // as soon as the host reports a real viewport size. The flag stops this from running
        // again, so a panel the user reopens stays open.
        if (!_phoneTemplatePanelClosed && IsTouchMathAvailable && !IsTabletLayout &&
            ViewportWidth > 0d && ViewportHeight > 0d)
        {
            _phoneTemplatePanelClosed = true;
            IsTemplatePanelOpen = false;
        }

        // These properties are computed from the host values set above, so change notifications
        // are raised for them by hand.
        OnPropertyChanged(nameof(IsTabletLayout));
        OnPropertyChanged(nameof(IsLandscapeLayout));
        OnPropertyChanged(nameof(IsTouchMathAvailable));
        OnPropertyChanged(nameof(ShowShortcutHints));
        OnPropertyChanged(nameof(UseCompactTouchHeader));
        OnPropertyChanged(nameof(ShowFormulaSymbolBar));
        OnPropertyChanged(nameof(ShowFormulaSymbolPanel));
        OnPropertyChanged(nameof(UseFormulaSymbolPopup));
        // If the layout no longer uses the symbol popup, the popup is closed so it is not left
        // open in a layout that does not show it.
        if (!UseFormulaSymbolPopup)
        {
            IsFormulaSymbolPopupOpen = false;
        }
        OnPropertyChanged(nameof(ShowLatexStatusPanel));
        OnPropertyChanged(nameof(ShowMathKeyboardHost));
        OnPropertyChanged(nameof(ShowEditorChromeRows));
        if (hintsBefore != ShowShortcutHints)
        {
            ReloadFavoriteBarShortcutHints();
        }
    }

    /// <summary>
    /// Builds a new file type on each access; it accepts both the settings extension and plain
    /// .json files.
    /// </summary>
    private static Avalonia.Platform.Storage.FilePickerFileType SettingsFileType =>
        new(Localizer.T("Settings.FileType"))
        {
            Patterns = new[] { "*.stonemate-settings", "*.json" },
            MimeTypes = new[] { "application/json" }
        };

    /// <summary>
    /// Uses the dialog window's provider when a window is given, else the view model's own
    /// StorageProvider. The result is null when neither exists.
    /// </summary>
    private Avalonia.Platform.Storage.IStorageProvider? ResolveStorageProvider(Window? dialogWindow)
        => dialogWindow?.StorageProvider ?? StorageProvider;

    private async Task ShowTransferMessageAsync(Window? dialogWindow, string message)
    {
        var title = Localizer.T("Settings.Transfer");
        // A native dialog is used when the host does not use overlay dialogs and a window is
        // available. Otherwise the overlay is used if ModalHost exists; with neither, no message
        // is shown.
        if (!AppHost.UsesOverlayDialogs && (dialogWindow ?? DialogOwner) is { } window)
        {
            await ConfirmDialog.ShowOkAsync(window, message, title).ConfigureAwait(true);
        }
        else if (ModalHost is not null)
        {
            await ConfirmDialog.ShowOkOverlayAsync(ModalHost, message, title).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Returns true for "replace" and false for "merge". When no window or ModalHost is available
    /// it returns false without asking, so merge is the default.
    /// </summary>
    private async Task<bool> AskReplaceFormulasAsync(Window? dialogWindow, int incoming, int existing)
    {
        var message = Localizer.Tf("Settings.ImportFormulasQuestion", incoming, existing);
        var title = Localizer.T("Settings.Import");
        var replace = Localizer.T("Settings.ImportReplace");
        var merge = Localizer.T("Settings.ImportMerge");

        if (!AppHost.UsesOverlayDialogs && (dialogWindow ?? DialogOwner) is { } window)
        {
            return await ConfirmDialog.ShowYesNoAsync(window, message, title, replace, merge, 440d).ConfigureAwait(true);
        }

        return ModalHost is not null &&
               await ConfirmDialog.ShowYesNoOverlayAsync(ModalHost, message, title, replace, merge, 440d).ConfigureAwait(true);
    }

    internal async Task ExportSettingsAsync(Window? dialogWindow)
    {
        var provider = ResolveStorageProvider(dialogWindow);
        // Without a storage provider no picker can open, so only a status message is shown.
        if (provider is null)
        {
            StatusText = Localizer.T("Settings.TransferUnavailable");
            return;
        }

        try
        {
            // The suggested name uses the local date, for example
            // StoneMate-2024-05-01.stonemate-settings for that day.
            var defaultName = $"StoneMate-{DateTime.Now:yyyy-MM-dd}.stonemate-settings";
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localizer.T("Settings.Export"),
                SuggestedFileName = defaultName,
                DefaultExtension = "stonemate-settings",
                FileTypeChoices = new[] { SettingsFileType }
            }).ConfigureAwait(true);

            // A null file means the user dismissed the save picker; nothing is written and no
            // status is set.
            if (file is null)
            {
                return;
            }

            // Exports the settings as loaded from AppSettingsStore, together with the app version.
            var bytes = SettingsTransfer.ExportUtf8(AppSettingsStore.Load(), AppMetadata.Version);
            // The stream is disposed at the end of the try block, after the flush.
            await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
            await stream.WriteAsync(bytes).ConfigureAwait(true);
            await stream.FlushAsync().ConfigureAwait(true);

            StatusText = Localizer.Tf("Settings.ExportDone", file.Name);
        }
        catch (Exception ex)
        {
            // Cancellation gets the "cancelled" status key and no dialog; any other failure is
            // also shown in a message dialog.
            StatusText = UserFacingErrors.Failed(
                "Settings.ExportFailed",
                ex,
                "Status.ExportCancelled");
            if (!UserFacingErrors.IsCancellation(ex))
            {
                await ShowTransferMessageAsync(dialogWindow, StatusText).ConfigureAwait(true);
            }
        }
    }

    private void ApplyImportedSettings(AppSettings settings)
    {
        // rebuild: true lays the existing lines out again with the imported values.
        ApplyDisplaySettings(settings.CharacterFontSize, settings.FormulaLineSpacing, rebuild: true);
        // Each imported value is normalized or clamped before use, so out-of-range values in a
        // file cannot reach the layout.
        ApplyFirstLevelBarVisibility(ToolbarFirstLevelVisibility.Normalize(settings.FirstLevelBar));
        ZoomLevel = SheetZoom.Clamp(settings.SheetZoomLevel);
        SidePlotPanelWidth = DisplaySettings.NormalizeSidePlotPanelWidth(settings.SidePlotPanelWidth);
        TemplatePanelWidth = DisplaySettings.NormalizeTemplatePanelWidth(settings.TemplatePanelWidth);
        // Shortcuts are applied before ShortcutsChanged fires, so listeners see the new bindings.
        KeyboardShortcutsRuntime.Apply(settings.KeyboardShortcuts);
        ShortcutsChanged?.Invoke();
        LoadFavoriteBarSymbols();
        // Custom templates are read again from AppSettingsStore rather than from the settings
        // argument, so the imported values must already be in the store when this runs.
        _customTemplates = AppSettingsStore.GetCustomFormulaTemplates().ToList();
        RefreshTemplateItems();
    }

    public bool IsSignChartLabelFocused { get; set; }

    /// <summary>
    /// A one-shot request flag: it is set here and cleared by Consume or Cancel.
    /// </summary>
    public void RequestSignChartLabelFocus() => _signChartLabelFocusPending = true;

    /// <summary>
    /// Returns true only once per request and clears the flag, so a focus request is acted on a
    /// single time.
    /// </summary>
    public bool ConsumeSignChartLabelFocusRequest()
    {
        if (!_signChartLabelFocusPending)
        {
            return false;
        }

        _signChartLabelFocusPending = false;
        return true;
    }

    private void CancelSignChartLabelFocusRequest() => _signChartLabelFocusPending = false;

    public bool IsSignChartMode => ToolbarMode == EditorToolbarMode.SignChart;
    public bool IsSignChartAddColumnTool => SignChartTool == SignChartTool.AddColumn;
    public bool IsSignChartSelectMoveTool => SignChartTool == SignChartTool.SelectMove;
    public bool IsSignChartLabelTool => SignChartTool == SignChartTool.Label;

    [RelayCommand]
    private void SelectSignChartMode()
    {
        // A locked account stops here before any panel state changes.
        if (DenyPremiumIfLocked())
        {
            return;
        }

        // The graph and draw panels are closed, and OCR is unpinned and its pending work
        // cancelled, so the sign chart panel is the only open side tool.
        CancelOcrEnsure();
        _ocrModePinned = false;
        IsGraphPanelOpen = false;
        IsDrawPanelOpen = false;
        IsGraphUiFocused = false;
        IsSignChartPanelOpen = true;
        ToolbarMode = EditorToolbarMode.SignChart;
        // A scene with no factors is replaced with the default scene, so the chart always has rows
        // to work with.
        if (SignChartScene.Factors.Count == 0)
        {
            SignChartScene = SignChartScene.CreateDefault();
        }

        SignChartStatus = Localizer.T("Msg.Funzioni_sopra_asse_f_x_sotto_Punti_colonne_radi");
        StatusText = Localizer.T("Ui.Tip.Studio_dei_segni_disegno_manuale_nessun_calcolo");
        NotifySignChartCommands();
    }

    [RelayCommand]
    private void AddSignChartColumn()
    {
        // When EnsureSignChartPanel returns false, the command does nothing.
        if (!EnsureSignChartPanel())
            return;
        SignChartTool = SignChartTool.AddColumn;
        // The snapshot is pushed before the scene is replaced, so undo returns to the state before
        // the column was added.
        PushSignChartUndo();
        SignChartScene = SignChartOps.AddZeroEquallySpaced(SignChartScene);
        // The label box is refilled from the scene's new selection, which AddZeroEquallySpaced may
        // have changed.
        SyncEditLabelFromSelection();
        SignChartStatus = Localizer.T("Msg.Colonna_aggiunta_etichetta_modificabile");
        RequestSignChartLabelFocus();
        NotifySignChartCommands();
    }

    [RelayCommand]
    private void SelectSignChartSelectMoveTool()
    {
        if (!EnsureSignChartPanel())
            return;
        SignChartTool = SignChartTool.SelectMove;
        SignChartStatus = Localizer.T("Msg.Trascina_una_colonna_sull_asse_Canc_elimina_la_s");
    }

    [RelayCommand]
    private void SelectSignChartLabelTool()
    {
        if (!EnsureSignChartPanel())
            return;
        SignChartTool = SignChartTool.Label;
        SignChartStatus = Localizer.T("Msg.Seleziona_colonna_o_funzione_poi_modifica_l_etic");
    }

    [RelayCommand]
    private void AddSignChartFactor()
    {
        if (!EnsureSignChartPanel())
            return;
        PushSignChartUndo();
        SignChartScene = SignChartOps.AddFactor(SignChartScene);
        SyncEditLabelFromSelection();
        SignChartStatus = Localizer.T("Msg.Funzione_aggiunta_etichetta_modificabile");
        NotifySignChartCommands();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSignChartFactor))]
    private void RemoveSignChartFactor()
    {
        // Targets the selected factor, or else the last one. For example, with 3 factors and none
        // selected, the index is 2.
        var index = SignChartScene.SelectedFactorIndex ?? (SignChartScene.Factors.Count > 0 ? SignChartScene.Factors.Count - 1 : -1);
        // At least one factor always stays, which matches CanRemoveSignChartFactor.
        if (index < 0 || SignChartScene.Factors.Count <= 1)
        {
            return;
        }

        PushSignChartUndo();
        SignChartScene = SignChartOps.RemoveFactor(SignChartScene, index);
        SyncEditLabelFromSelection();
        SignChartStatus = Localizer.T("Msg.Funzione_rimossa");
        NotifySignChartCommands();
    }

    private bool CanRemoveSignChartFactor() => SignChartScene.Factors.Count > 1;

    /// <summary>
    /// Only a selected zero column can be deleted here; factors are removed through
    /// RemoveSignChartFactor.
    /// </summary>
    private bool CanDeleteSignChartSelection() => SignChartScene.SelectedZeroIndex is not null;

    /// <summary>
    /// Selecting a sign-chart column clears the line selection, so Delete then acts on the side
    /// selection rather than on the formula.
    /// </summary>
    public bool ShouldDeleteSideSelectionInsteadOfFormula => !HasLineSelection;

    [RelayCommand(CanExecute = nameof(CanDeleteSignChartSelection))]
    private void DeleteSignChartSelection()
    {
        // With no column selected, nothing changes and no undo entry is pushed.
        if (SignChartScene.SelectedZeroIndex is { } zIndex)
        {
            PushSignChartUndo();
            SignChartScene = SignChartOps.RemoveZero(SignChartScene, zIndex);
            SignChartEditLabel = string.Empty;
            SignChartStatus = Localizer.T("Msg.Colonna_eliminata");
            NotifySignChartCommands();
        }
    }

    [RelayCommand]
    private void ApplySignChartLabel()
    {
        // A null label counts as empty. A label that is empty after trimming is ignored without
        // touching the scene or the undo stack.
        var label = SignChartEditLabel?.Trim() ?? string.Empty;
        if (label.Length == 0)
        {
            return;
        }

        // A selected column takes precedence over a selected factor. A factor label is set only
        // when the product row is not selected, so this command never renames the product row.
        if (SignChartScene.SelectedZeroIndex is { } zIndex)
        {
            PushSignChartUndo();
            SignChartScene = SignChartOps.SetZeroLabel(SignChartScene, zIndex, label);
            SignChartStatus = Localizer.Tf("Sign.ColumnLabel", label);
            NotifySignChartCommands();
            RequestEditorFocus();
        }
        else if (SignChartScene.SelectedFactorIndex is { } fIndex && !SignChartScene.ProductSelected)
        {
            PushSignChartUndo();
            SignChartScene = SignChartOps.SetFactorLabel(SignChartScene, fIndex, label);
            SignChartStatus = Localizer.Tf("Sign.FunctionLabel", label);
            NotifySignChartCommands();
            RequestEditorFocus();
        }
    }

    [RelayCommand(CanExecute = nameof(CanUndoSignChart))]
    private void UndoSignChart()
    {
        // The stack is a list whose last element is the most recent snapshot. Undo pushes nothing
        // itself, so there is no redo.
        if (_signChartUndoStack.Count == 0)
        {
            return;
        }

        // The snapshot is read before it is removed; both steps together pop the top entry.
        SignChartScene = _signChartUndoStack[^1];
        _signChartUndoStack.RemoveAt(_signChartUndoStack.Count - 1);
        SyncEditLabelFromSelection();
        SignChartStatus = Localizer.T("Msg.Annullato");
        StatusText = Localizer.T("Msg.Studio_segni_undo");
        NotifySignChartCommands();
    }

    private bool CanUndoSignChart() => _signChartUndoStack.Count > 0;

    [RelayCommand(CanExecute = nameof(CanClearSignChart))]
    private async Task ClearSignChartAsync()
    {
        // Confirmation is asked only when DialogOwner exists; without one, the chart is cleared at
        // once.
        if (DialogOwner is not null &&
            !await ConfirmDialog.ShowYesNoAsync(DialogOwner, Localizer.T("Dialog.ClearSignChart"), Localizer.T("Dialog.ClearSignChartTitle"), null, null, 380d).ConfigureAwait(true))
        {
            return;
        }

        // The old scene is pushed so that clearing can be undone. The edit target is dropped so
        // that the next insert adds a new sheet line instead of overwriting the chart that was
        // being edited.
        PushSignChartUndo();
        ClearSignChartEditTarget();
        SignChartScene = SignChartScene.CreateDefault();
        SignChartEditLabel = string.Empty;
        SignChartStatus = Localizer.T("Msg.Studio_svuotato_ricomincia_a_mano");
        StatusText = Localizer.T("Msg.Studio_dei_segni_cancellato");
        NotifySignChartCommands();
    }

    /// <summary>
    /// Clearing is possible when the scene has content or any columns.
    /// </summary>
    private bool CanClearSignChart() => !SignChartScene.IsEmpty || SignChartScene.Zeros.Count > 0;

    [RelayCommand(CanExecute = nameof(CanInsertSignChart))]
    private void InsertSignChartIntoSheet()
    {
        // Renders a 720 by 360 PNG. The scene JSON is stored with the image so the chart can be
        // reopened and edited later.
        var png = SignChartImageRenderer.RenderPng(SignChartScene, 720, 360);
        var title = SignChartScene.Zeros.Count == 0
            ? Localizer.T("Sign.Title")
            : Localizer.Tf("Sign.TitleWithPoints", SignChartScene.Zeros.Count);
        var sceneJson = SignChartSceneSerializer.Serialize(SignChartScene);
        // Uses the remembered graph and JSON to find the line being edited. A negative result (no
        // edit target, or the line is not found) falls through to inserting a new line.
        var editIndex = _editor.FindSignChartLine(_editingSignChartGraph, _editingSignChartJson);
        if (editIndex >= 0)
        {
            var oldGraph = _editor.Document.Lines[editIndex].Graph!;
            var graph = EmbeddedGraph.FromImportedImage(png, title, sceneJson: sceneJson);
            // The new image keeps the display width already set on the sheet.
            graph.DisplayWidthPx = oldGraph.DisplayWidthPx;
            // If the replacement fails, the code falls through and inserts the chart as a new line
            // after the active one.
            if (_editor.ReplaceGraph(editIndex, graph))
            {
                ClearSignChartEditTarget();
                SignChartStatus = Localizer.Tf("Sign.UpdatedInSheet", title);
                StatusText = Localizer.T("Msg.Studio_dei_segni_aggiornato_nel_documento");
                RequestAutoSaveAfterExternalInsert();
                CloseSidePlotAfterInsert();
                return;
            }
        }

        ClearSignChartEditTarget();
        var newGraph = EmbeddedGraph.FromImportedImage(png, title, sceneJson: sceneJson);
        _editor.InsertGraphAfterActive(newGraph);
        SignChartStatus = Localizer.Tf("Sign.InsertedIntoSheet", title);
        StatusText = Localizer.T("Msg.Studio_dei_segni_inserito_nel_documento");
        RequestAutoSaveAfterExternalInsert();
        CloseSidePlotAfterInsert();
    }

    /// <summary>
    /// Insertion is always allowed, even for an empty scene.
    /// </summary>
    private bool CanInsertSignChart() => true;

    private void ClearSignChartEditTarget()
    {
        _editingSignChartGraph = null;
        _editingSignChartJson = null;
    }

    /// <summary>
    /// True only when the active line holds a graph with a stored sign chart scene.
    /// </summary>
    public bool CanEditActiveSignChart => _editor.Document.ActiveLine.Graph?.HasSignChartScene == true;

    [RelayCommand]
    private void EditSignChart()
    {
        EditSignChartAtLine(_editor.Document.ActiveLineIndex);
    }

    public void EditSignChartAtLine(int lineIndex)
    {
        var lines = _editor.Document.Lines;
        // Out-of-range indexes and lines without a graph are ignored silently.
        if (lineIndex < 0 || lineIndex >= lines.Count)
        {
            return;
        }

        var graph = lines[lineIndex].Graph;
        if (graph is null)
        {
            return;
        }

        // Charts whose scene JSON cannot be read back are reported as not editable and left
        // unchanged.
        var scene = SignChartSceneSerializer.TryDeserialize(graph.SignChartSceneJson);
        if (scene is null)
        {
            StatusText = Localizer.T("Msg.Studio_dei_segni_non_modificabile");
            return;
        }

        // SelectSignChartMode can be denied by the premium gate; the panel check below detects
        // that case and stops.
        SelectSignChartMode();
        if (!IsSignChartPanelOpen)
            return;
        ClearLineSelection();
        // The undo history is cleared so that undo cannot return to a scene from before this chart
        // was loaded.
        _signChartUndoStack.Clear();
        SignChartScene = scene;
        SyncEditLabelFromSelection();
        // The graph and its JSON are stored as the edit target that InsertSignChartIntoSheet uses
        // to replace this line.
        _editingSignChartGraph = graph;
        _editingSignChartJson = graph.SignChartSceneJson;
        SignChartStatus = Localizer.T("Sign.EditingSheetChart");
        StatusText = Localizer.T("Sign.EditingSheetChart");
        NotifySignChartCommands();
    }

    public void EditSheetGraphAtLine(int lineIndex)
    {
        var lines = _editor.Document.Lines;
        if (lineIndex >= 0 && lineIndex < lines.Count)
        {
            var graph = lines[lineIndex].Graph;
            if (graph is not null)
            {
                // Sign charts open in the sign editor. Imported images without a drawing scene
                // cannot be edited. Everything else goes to the drawing editor, including invalid
                // indexes and lines without a graph.
                if (graph.HasSignChartScene)
                {
                    EditSignChartAtLine(lineIndex);
                    return;
                }

                if (graph.HasImportedImage && !graph.HasDrawScene)
                {
                    StatusText = Localizer.T("Msg.Grafico_non_modificabile");
                    return;
                }
            }
        }

        EditDrawingAtLine(lineIndex);
    }

    /// <summary>
    /// Pointer presses are tested in a fixed order: factor column marks, product column marks,
    /// column bars, the add-column band, factor labels, factor cells, then product cells. The first
    /// hit handles the press, so earlier regions win where they overlap.
    /// </summary>
    public void HandleSignChartPressed(SignChartLayout layout, double x, double y)
    {
        if (!EnsureSignChartPanel())
            return;
        // Drag state is reset on every press, so a drag can only continue from a column bar hit
        // during this press.
        _signChartDragZeroIndex = null;
        _signChartDragMoved = false;
        _signChartDragUndoPushed = false;
        var px = (float)x;
        var py = (float)y;

        if (layout.HitFactorColumn(px, py, out var factorIndex, out var cellRow))
        {
            PushSignChartUndo();
            SignChartScene = SignChartOps.CycleFactorColumnMark(SignChartScene, factorIndex, cellRow);
            // The status shows the new mark after cycling, read from the returned scene at the
            // same factor and row.
            SignChartStatus = ColumnMarkStatus(SignChartScene.Factors[factorIndex].ColumnMarks[cellRow]);
            NotifySignChartCommands();
            return;
        }

        if (layout.HitProductColumn(px, py, out var productRow))
        {
            PushSignChartUndo();
            SignChartScene = SignChartOps.CycleProductColumnMark(SignChartScene, productRow);
            SignChartStatus = ColumnMarkStatus(SignChartScene.ProductColumnMarks[productRow]);
            NotifySignChartCommands();
            return;
        }

        if (layout.HitZeroOrColumnBar(px, py, out var zIndex))
        {
            // Pressing a column bar only selects it and records where a drag starts; selecting
            // alone pushes no undo entry.
            _signChartDragZeroIndex = zIndex;
            _signChartDragStartX = px;
            SignChartScene = SignChartScene.WithSelection(zIndex);
            SyncEditLabelFromSelection();
            // The line selection is cleared so that Delete acts on the selected column instead of
            // the formula.
            ClearLineSelection();
            RequestSignChartLabelFocus();
            SignChartStatus = Localizer.T("Msg.Modifica_l_etichetta_della_colonna_e_premi_Appli");
            NotifySignChartCommands();
            return;
        }

        // Only with the AddColumn tool, a press within 14 px of the axis and between ChartLeft and
        // ChartRight adds a column. For example, with AxisY = 100, presses at y from 86 to 114
        // count. The column is placed by equal spacing, not at the press position.
        if (SignChartTool == SignChartTool.AddColumn && py >= layout.AxisY - 14f && py <= layout.AxisY + 14f &&
            px >= layout.ChartLeft && px <= layout.ChartRight)
        {
            PushSignChartUndo();
            SignChartScene = SignChartOps.AddZeroEquallySpaced(SignChartScene);
            SyncEditLabelFromSelection();
            SignChartStatus = Localizer.T("Msg.Colonna_aggiunta_etichetta_modificabile");
            RequestSignChartLabelFocus();
            NotifySignChartCommands();
            return;
        }

        if (layout.HitFactorLabel(px, py, out var fIndex))
        {
            // Selects the factor and switches to the Label tool, so the label box edits that
            // factor's name.
            SignChartScene = SignChartScene.WithSelection(null, fIndex, 0);
            SyncEditLabelFromSelection();
            SignChartTool = SignChartTool.Label;
            RequestSignChartLabelFocus();
            SignChartStatus = Localizer.T("Msg.Modifica_l_etichetta_della_funzione_e_premi_Appl");
            NotifySignChartCommands();
            return;
        }

        // A press on a sign cell cycles its sign and pushes an undo entry. A press that hits none
        // of the regions changes nothing.
        if (layout.HitFactorCell(px, py, out var fi, out var row))
        {
            PushSignChartUndo();
            SignChartScene = SignChartOps.CycleFactorCell(SignChartScene, fi, row);
            SignChartStatus = Localizer.T("Msg.Segno_aggiornato_manuale");
            NotifySignChartCommands();
        }
        else if (layout.HitProductCell(px, py, out var pr))
        {
            PushSignChartUndo();
            SignChartScene = SignChartOps.CycleProductCell(SignChartScene, pr);
            SignChartStatus = Localizer.T("Msg.Segno_prodotto_aggiornato_manuale");
            NotifySignChartCommands();
        }
    }

    /// <summary>
    /// Root and Open marks have their own messages; any other mark uses the generic "sign updated"
    /// text.
    /// </summary>
    private static string ColumnMarkStatus(SignColumnMark mark) => mark switch
    {
        SignColumnMark.Root => Localizer.T("Sign.ColumnRoot"),
        SignColumnMark.Open => Localizer.T("Sign.ColumnOpen"),
        _ => Localizer.T("Msg.Segno_aggiornato_manuale")
    };
}
