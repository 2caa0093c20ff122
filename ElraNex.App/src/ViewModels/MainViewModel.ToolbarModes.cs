/*
 * Drives the editor's toolbar modes. It exposes localized tab labels and tooltips, which carry a
 * premium star when that applies, and read-only flags derived from ToolbarMode and the current
 * drawing tool. Its relay commands switch between formula topics, text, draw, graph and OCR, and
 * most switches follow one reset pattern: cancel any pending OCR engine check, unpin OCR, close
 * the graph, draw and sign-chart panels and drop graph focus before setting ToolbarMode. It also
 * starts the session at launch, reopening the last document or asking for new-document metadata
 * and then showing About once, and it opens recent documents. Premium modes are gated through
 * PremiumAccess, and NotifyPremiumUi refreshes every dependent binding. OCR entry is serialized
 * through a session flag, a busy flag and one tracked CancellationTokenSource, and the user's
 * download consent is cached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using AvaloniaImage = Avalonia.Controls.Image;
using AvaloniaPixelPoint = Avalonia.PixelPoint;
using AvaloniaPoint = Avalonia.Point;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Ocr;
using ElraNex.Core.Plotting;
using ElraNex.Core.Settings;
using AvaloniaColor = Avalonia.Media.Color;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>Chimica con stella premium.</summary>
    public object ChemistryTabLabel { get { return PremiumStarUi.Create(Localizer.T("Ui.Cnt.Chimica")); } }

    /// <summary>Menu Orbitali con stella premium.</summary>
    public object OrbitalMenuHeader { get { return PremiumStarUi.Create(Localizer.T("Ui.Cnt.Orbitali")); } }

    /// <summary>Esporta Word con stella premium.</summary>
    public object ExportWordHeader { get { return PremiumStarUi.Create(Localizer.T("Ui.Hdr.Esporta_Word")); } }

    /// <summary>Esporta PDF con stella premium.</summary>
    public object ExportPdfHeader { get { return PremiumStarUi.Create(Localizer.T("Ui.Hdr.Esporta_PDF")); } }

    /// <summary>Stampa con stella premium.</summary>
    public object PrintHeader { get { return PremiumStarUi.Create(Localizer.T("Ui.Hdr.S_tampa")); } }

    /// <summary>Importa da GeoGebra con stella premium.</summary>
    public object ImportGraphHeader { get { return PremiumStarUi.Create(Localizer.T("Ui.Hdr.Importa_da_GeoGebra")); } }

    /// <summary>Apri GeoGebra con stella premium.</summary>
    public object GeoGebraHeader { get { return PremiumStarUi.Create(Localizer.T("Ui.Hdr.Apri_GeoGebra")); } }

    /// <summary>Tooltip del modo Grafico.</summary>
    public string GraphTabTip
    { get { return ShowPremiumComplimentaryStar ? PremiumComplimentaryTip : Localizer.T("Ui.Tip.Modalit_grafico"); } }

    /// <summary>Tooltip del modo Segni (studio dei segni).</summary>
    public string SignChartTabTip
    { get { return ShowPremiumComplimentaryStar ? PremiumComplimentaryTip : Localizer.T("Ui.Tip.Studio_dei_segni_disegno_manuale_nessun_calcolo"); } }

    /// <summary>Tooltip del modo OCR.</summary>
    public string OcrTabTip
    { get { return ShowPremiumComplimentaryStar ? PremiumComplimentaryTip : Localizer.T("Ui.Tip.Modalit_OCR_formula"); } }

    /// <summary>Tooltip del topic Chimica.</summary>
    public string ChemistryTabTip
    { get { return ShowPremiumComplimentaryStar ? PremiumComplimentaryTip : Localizer.T("Ui.Tip.Chimica"); } }

    /// <summary>
    /// Returns true when premium features are locked, after putting the denial reason into
    /// StatusText. Callers return early on true, so false means the action may go ahead.
    /// </summary>
    private bool DenyPremiumIfLocked()
    {
        string reason;
        if (!PremiumAccess.DenyIfLocked(out reason)) return false;
        StatusText = reason;
        return true;
    }

    /// <summary>
    /// Raises change notifications for every label, header and tooltip whose text depends on
    /// premium state, so the bindings re-read them. A new premium-dependent property has to be
    /// listed here, or its UI keeps stale text after the access state changes.
    /// </summary>
    private void NotifyPremiumUi()
    {
        OnPropertyChanged(nameof(ShowPremiumComplimentaryStar));
        OnPropertyChanged(nameof(PremiumComplimentaryTip));
        OnPropertyChanged(nameof(GraphTabLabel));
        OnPropertyChanged(nameof(SignChartTabLabel));
        OnPropertyChanged(nameof(OcrTabLabel));
        OnPropertyChanged(nameof(ChemistryTabLabel));
        OnPropertyChanged(nameof(OrbitalMenuHeader));
        OnPropertyChanged(nameof(ExportWordHeader));
        OnPropertyChanged(nameof(ExportPdfHeader));
        OnPropertyChanged(nameof(PrintHeader));
        OnPropertyChanged(nameof(ImportGraphHeader));
        OnPropertyChanged(nameof(GeoGebraHeader));
        OnPropertyChanged(nameof(GraphTabTip));
        OnPropertyChanged(nameof(SignChartTabTip));
        OnPropertyChanged(nameof(OcrTabTip));
        OnPropertyChanged(nameof(ChemistryTabTip));
        OnPropertyChanged(nameof(ToolbarModeLabel));
    }

    /// <summary>
    /// Once premium features are unavailable, this moves the UI out of premium-only places. The
    /// chemistry keyboard page falls back to Symbols, and any graph, sign-chart, OCR or chemistry
    /// mode or open panel is closed, with the toolbar reset to the base formula topic. When premium
    /// is usable, nothing changes.
    /// </summary>
    private void LeavePremiumModesIfLocked()
    {
        if (PremiumAccess.CanUsePremiumFeatures) return;
        if (MathKeyboardPage == MathKeyboardPage.Chemistry)
            MathKeyboardPage = MathKeyboardPage.Symbols;
        if (IsGraphMode || IsSignChartMode || IsOcrMode || IsFormulaChemistryMode || IsGraphPanelOpen || IsSignChartPanelOpen)
        {
            // Any in-flight OCR engine check is cancelled and the pin cleared before the panels
            // close, so OCR is no longer held once the mode is left.
            CancelOcrEnsure();
            _ocrModePinned = false;
            IsGraphPanelOpen = false;
            IsSignChartPanelOpen = false;
            IsGraphUiFocused = false;
            SelectFormulaBaseMode();
        }
    }

    public ObservableCollection<RecentDocumentItemViewModel> RecentDocuments { get; }

    public bool HasRecentDocuments => RecentDocuments.Count > 0;

    /// <summary>
    /// Start: se esiste l’ultimo documento, riaprilo direttamente dal percorso completo (senza dialogo);
    /// altrimenti mostra il dialogo di nuova sessione. Al primo avvio mostra poi Informazioni.
    /// </summary>
    public async Task<bool> EnsureSessionStartedAsync()
    {
        // After a session has started, further calls are no-ops that return true, so the launch
        // path runs once.
        if (_sessionStarted)
            return true;

        // Overlay-dialog hosts get a limited session straight away. A desktop host without an
        // owner window cannot show the startup dialog, so the call fails with a status message and
        // leaves _sessionStarted false, allowing a later retry.
        if (AppHost.UsesOverlayDialogs || DialogOwner == null)
        {
            if (AppHost.UsesOverlayDialogs)
            {
                await StartLimitedHostSessionAsync().ConfigureAwait(true);
                return true;
            }

            StatusText = Localizer.T("Msg.Sessione_finestra_principale_non_pronta");
            return false;
        }

        // The last document is reopened directly only when its path is set and the file still
        // exists. If loading fails, the error (or a generic message) is shown and control falls
        // through to the new-session dialog instead of aborting.
        var settings = AppSettingsStore.Load();
        if (!string.IsNullOrWhiteSpace(settings.LastDocumentPath) && File.Exists(settings.LastDocumentPath))
        {
            if (TryLoadDocumentFromPath(settings.LastDocumentPath, out var quickError))
            {
                _sessionStarted = true;
                StatusText = BuildStatusWithSaveHint(Localizer.Tf(
                    "Status.LastDocumentOpened",
                    Path.GetFileName(settings.LastDocumentPath)));
                RefreshRecentDocumentsMenu();
                await ShowAboutOnFirstRunAsync().ConfigureAwait(true);
                return true;
            }

            StatusText = quickError ?? Localizer.T("Status.LastDocumentUnavailable");
        }

        // Cancelling the dialog gives null, starts no session and returns false. On success the
        // author name is remembered for future defaults before the new document is built from the
        // entered metadata.
        var dialog = await NewSessionDialog.ShowAsync(DialogOwner, AppSettingsStore.NewSessionDefaults()).ConfigureAwait(true);
        if (dialog == null)
        {
            StatusText = Localizer.T("Msg.Avvio_annullato");
            return false;
        }

        AppSettingsStore.RememberAuthor(dialog.Metadata.AuthorFirstName, dialog.Metadata.AuthorLastName);
        BeginNewDocumentWithMetadata(dialog.Metadata);
        _sessionStarted = true;
        RefreshRecentDocumentsMenu();
        await ShowAboutOnFirstRunAsync().ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// The About dialog appears until it has been marked shown. The mark is written only after the
    /// dialog has been awaited, so when no host can display it (no ModalHost in overlay mode, no
    /// DialogOwner otherwise) nothing is recorded and it is tried again next time.
    /// </summary>
    private async Task ShowAboutOnFirstRunAsync()
    {
        if (AppSettingsStore.HasShownAbout()) return;

        if (AppHost.UsesOverlayDialogs)
        {
            if (ModalHost == null) return;
            await AboutDialog.ShowOverlayAsync(ModalHost).ConfigureAwait(true);
            AppSettingsStore.MarkAboutShown();
            return;
        }

        if (DialogOwner == null) return;
        await AboutDialog.ShowAsync(DialogOwner).ConfigureAwait(true);
        AppSettingsStore.MarkAboutShown();
    }

    public async Task<bool> TryCloseApplicationAsync()
    {
        // The result of the leave-document confirmation, run with isClosing set, decides whether
        // the application may close.
        return await ConfirmProceedLeavingDocumentAsync(isClosing: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Steps in order: with no owner window, only the status changes; a missing file is pruned from
    /// the recent list and reported in a dialog; the same path already open and unchanged needs
    /// nothing; otherwise the user must confirm leaving the current document before the load.
    /// </summary>
    internal async Task OpenRecentDocumentByPathAsync(string path)
    {
        if (DialogOwner == null)
        {
            StatusText = Localizer.T("Msg.Apri_recente_finestra_non_disponibile");
            return;
        }

        if (!File.Exists(path))
        {
            AppSettingsStore.RemoveRecentDocument(path);
            RefreshRecentDocumentsMenu();
            await ConfirmDialog.ShowOkAsync(
                DialogOwner,
                Localizer.Tf("Dialog.FileNoLongerAvailable", path),
                Localizer.T("Dialog.DocumentNotFound")).ConfigureAwait(true);
            return;
        }

        // The path comparison ignores case, so two spellings differing only in letter case count
        // as the same file. A dirty copy of the same document goes on to the confirmation and is
        // reloaded from disk.
        if (string.Equals(_documentPath, path, StringComparison.OrdinalIgnoreCase) && !IsDirty)
        {
            StatusText = Localizer.T("Msg.Documento_gi_aperto");
            return;
        }

        if (!await ConfirmProceedLeavingDocumentAsync(isClosing: false).ConfigureAwait(true))
            return;

        if (!TryLoadDocumentFromPath(path, out var error))
        {
            StatusText = error ?? Localizer.T("Status.OpenFailedShort");
            return;
        }

        StatusText = BuildStatusWithSaveHint(Localizer.Tf("Status.OpenedWithHint", Path.GetFileName(path)));
    }

    public FormulaEditor Editor => _editor;

    public IGraphBackend GraphBackend => _graphBackend;

    /// <summary>Provider di archiviazione per i dialoghi di salvataggio e apertura.</summary>
    public IStorageProvider? StorageProvider { get; set; }

    /// <summary>Finestra principale per i dialoghi di Avvio e Informazioni.</summary>
    public Window? DialogOwner { get; set; }

    /// <summary>Host per i dialoghi overlay (backend non-desktop).</summary>
    public Panel? ModalHost { get; set; }

    public ObservableCollection<DocumentLine> Lines { get; }

    /// <summary>
    /// Asks the view to bring the active line into view; SetSheetScrollBarDragging clears it.
    /// </summary>
    public bool PendingScrollActiveLineIntoView { get; set; }

    /// <summary>Grabbing the sheet's scroll bar drops a pending jump to the active line, so the user's scroll wins.</summary>
    public void SetSheetScrollBarDragging(bool dragging)
    {
        // Only the start of a drag clears the pending jump. Releasing the bar (false) leaves the
        // flag alone, so a request made during the drag survives.
        if (dragging)
            PendingScrollActiveLineIntoView = false;
    }

    /// <summary>
    /// A label counts as selected only with a kind other than None and a non-negative index. Unlike
    /// curves and strokes, the index is not checked against any list length.
    /// </summary>
    public bool HasDrawSelectedLabel =>
        DrawSelectedLabelKind != GeometryLabelTargetKind.None
        && DrawSelectedLabelIndex is int labelIdx
        && labelIdx >= 0;

    /// <summary>
    /// The index must fall inside the current curve list, so a stale index left after removals
    /// reads as no selection. For example, index 3 with 3 curves gives false.
    /// </summary>
    public bool HasDrawSelectedCurve =>
        DrawSelectedCurveIndex is int index
        && index >= 0
        && index < _drawCurves.Count;

    public bool HasDrawSelectedStroke =>
        DrawSelectedStrokeIndex is int index
        && index >= 0
        && index < _drawStrokes.Count;

    /// <summary>
    /// The delete-point button shows only for a selected point that is standalone, within the point
    /// list's range and not locked.
    /// </summary>
    public bool ShowDeleteDrawPointButton =>
        HasDrawSelectedPoint
        && SelectedDrawPointIsStandalone()
        && DrawSelectedPointIndex is int pti
        && pti >= 0
        && pti < _drawPoints.Count
        && !_drawPoints[pti].Locked;

    /// <summary>
    /// A selected stroke always shows the curve delete button beside the label. A selected curve
    /// shows it only when neither a point nor an edge is also selected, so those selections take
    /// precedence. DeleteKeyRemovesSelectedCurve applies the same rule but ignores edges.
    /// </summary>
    public bool ShowDeleteDrawCurveBesideLabel =>
        HasDrawSelectedStroke
        || (HasDrawSelectedCurve && !HasDrawSelectedPoint && !HasDrawSelectedEdge);

    public bool DeleteKeyRemovesSelectedCurve =>
        HasDrawSelectedStroke
        || (HasDrawSelectedCurve && !HasDrawSelectedPoint);

    /// <summary>
    /// An edge is either a segment or a vector, and each index is range-checked against its own
    /// list.
    /// </summary>
    public bool HasDrawSelectedEdge =>
        (DrawSelectedSegmentIndex is int sIdx && sIdx >= 0 && sIdx < _drawSegments.Count)
        || (DrawSelectedVectorIndex is int vIdx && vIdx >= 0 && vIdx < _drawVectors.Count);

    public bool ShowDrawLabelEditor => ResolveDrawTextTarget() != DrawTextTarget.None;

    public bool IsDrawPointLabelFocused { get; set; }

    public void RequestDrawPointLabelFocus() => _drawPointLabelFocusPending = true;

    /// <summary>
    /// Focus requests are one-shot. Consume returns true once and clears the flag, so the view
    /// honours each request at most once, and Cancel drops a request unread.
    /// </summary>
    public bool ConsumeDrawPointLabelFocusRequest()
    {
        if (!_drawPointLabelFocusPending)
            return false;
        _drawPointLabelFocusPending = false;
        return true;
    }

    private void CancelDrawPointLabelFocusRequest() => _drawPointLabelFocusPending = false;

    public void RequestDrawEdgeLabelFocus() => _drawEdgeLabelFocusPending = true;

    /// <summary>
    /// Same one-shot consumption as the point label request, for the segment or vector label.
    /// </summary>
    public bool ConsumeDrawEdgeLabelFocusRequest()
    {
        if (!_drawEdgeLabelFocusPending)
            return false;
        _drawEdgeLabelFocusPending = false;
        return true;
    }

    private void CancelDrawEdgeLabelFocusRequest() => _drawEdgeLabelFocusPending = false;

    /// <summary>Riporta il focus all’editor, annullando le richieste di focus sulle etichette.</summary>
    public void RequestEditorFocus()
    {
        // Every pending label focus request and focused flag is cleared first, so a label request
        // consumed later cannot pull focus back. Then EditorFocusNonce is incremented, giving a
        // distinct value on each call, even when calls repeat.
        CancelDrawPointLabelFocusRequest();
        CancelDrawEdgeLabelFocusRequest();
        CancelSignChartLabelFocusRequest();
        IsDrawPointLabelFocused = false;
        IsSignChartLabelFocused = false;
        IsGraffettaQuestionFocused = false;
        EditorFocusNonce++;
    }

    /// <summary>
    /// Covers every formula topic as EditorToolbarModeHelper defines them, while the flags below
    /// each test one exact mode.
    /// </summary>
    public bool IsFormulaMode => EditorToolbarModeHelper.IsFormulaTopic(ToolbarMode);

    public bool IsFormulaBaseMode => ToolbarMode == EditorToolbarMode.FormulaBase;

    public bool IsFormulaGreekMode => ToolbarMode == EditorToolbarMode.FormulaGreek;

    public bool IsFormulaLogMode => ToolbarMode == EditorToolbarMode.FormulaLog;

    public bool IsFormulaTrigMode => ToolbarMode == EditorToolbarMode.FormulaTrig;

    public bool IsFormulaAnalysisMode => ToolbarMode == EditorToolbarMode.FormulaAnalysis;

    public bool IsFormulaSymbolsMode => ToolbarMode == EditorToolbarMode.FormulaSymbols;

    public bool IsFormulaLogicMode => ToolbarMode == EditorToolbarMode.FormulaLogic;

    public bool IsFormulaChemistryMode => ToolbarMode == EditorToolbarMode.FormulaChemistry;

    public bool IsFormulaMatrixMode => ToolbarMode == EditorToolbarMode.FormulaMatrix;

    public bool IsTextMode => ToolbarMode == EditorToolbarMode.Text;

    public bool IsGraphMode => ToolbarMode == EditorToolbarMode.Graph;

    public bool IsDrawMode => ToolbarMode == EditorToolbarMode.Draw;

    /// <summary>In modalità Disegna il contenuto dello sheet non è visibile.</summary>
    public bool IsSidePlotScrollContentVisible => !IsDrawMode;

    /// <summary>
    /// OCR counts as active only while ShowOcr is also true, so ToolbarMode set to Ocr with OCR
    /// hidden reads false here.
    /// </summary>
    public bool IsOcrMode => ShowOcr && ToolbarMode == EditorToolbarMode.Ocr;

    /// <summary>
    /// Only the draw and sign-chart panels count as side plot panels; the graph panel is not
    /// included.
    /// </summary>
    public bool IsSidePlotPanelOpen => IsDrawPanelOpen || IsSignChartPanelOpen;

    public bool IsDrawSelectTool => _drawTool == DrawTool.Select;

    public bool IsDrawPointTool => _drawTool == DrawTool.Point;

    public bool IsDrawLineTool => _drawTool == DrawTool.Line;

    public bool IsDrawInfiniteLineTool => _drawTool == DrawTool.InfiniteLine;

    public bool IsDrawVectorTool => _drawTool == DrawTool.Vector;

    /// <summary>
    /// Line, infinite line and vector each take two clicked points; the click-place group below
    /// adds the polygon tool.
    /// </summary>
    private bool IsDrawTwoPointEdgeTool =>
        IsDrawLineTool || IsDrawInfiniteLineTool || IsDrawVectorTool;

    private bool IsDrawClickPlaceTool =>
        IsDrawTwoPointEdgeTool || IsDrawPolygonTool;

    /// <summary>
    /// The chemistry, graph, sign-chart and OCR labels pass through PremiumAccess.WithStar. Any
    /// mode not listed falls back to the generic formula label.
    /// </summary>
    public string ToolbarModeLabel => ToolbarMode switch
    {
        EditorToolbarMode.FormulaBase => Localizer.T("Ui.Cnt.Base"),
        EditorToolbarMode.FormulaGreek => Localizer.T("Ui.Cnt.Greci"),
        EditorToolbarMode.FormulaLog => Localizer.T("Ui.Cnt.Log"),
        EditorToolbarMode.FormulaTrig => Localizer.T("Ui.Cnt.Trig"),
        EditorToolbarMode.FormulaAnalysis => Localizer.T("Ui.Cnt.Analisi"),
        EditorToolbarMode.FormulaSymbols => Localizer.T("Ui.Cnt.Simboli"),
        EditorToolbarMode.FormulaLogic => Localizer.T("Ui.Cnt.Logica"),
        EditorToolbarMode.FormulaChemistry => PremiumAccess.WithStar(Localizer.T("Ui.Cnt.Chimica")),
        EditorToolbarMode.FormulaMatrix => Localizer.T("Ui.Cnt.Matrici"),
        EditorToolbarMode.Text => Localizer.T("Ui.Cnt.Testo"),
        EditorToolbarMode.Graph => PremiumAccess.WithStar(Localizer.T("Ui.Cnt.Grafico")),
        EditorToolbarMode.Draw => Localizer.T("Ui.Cnt.Disegna"),
        EditorToolbarMode.SignChart => PremiumAccess.WithStar(Localizer.T("Ui.Cnt.Segni")),
        EditorToolbarMode.Ocr => PremiumAccess.WithStar(Localizer.T("Ui.Cnt.OCR")),
        _ => Localizer.T("Toolbar.Formula")
    };

    /// <summary>
    /// Lands on the same base topic as SelectFormulaBaseMode.
    /// </summary>
    [RelayCommand]
    private void SelectFormulaMode()
    {
        SelectFormulaTopicFromTab(EditorToolbarMode.FormulaBase);
    }

    [RelayCommand]
    private void SelectFormulaBaseMode() => SelectFormulaTopicFromTab(EditorToolbarMode.FormulaBase);

    [RelayCommand]
    private void SelectFormulaGreekMode() => SelectFormulaTopicFromTab(EditorToolbarMode.FormulaGreek);

    [RelayCommand]
    private void SelectFormulaLogMode() => SelectFormulaTopicFromTab(EditorToolbarMode.FormulaLog);

    [RelayCommand]
    private void SelectFormulaTrigMode() => SelectFormulaTopicFromTab(EditorToolbarMode.FormulaTrig);

    [RelayCommand]
    private void SelectFormulaAnalysisMode() => SelectFormulaTopicFromTab(EditorToolbarMode.FormulaAnalysis);

    [RelayCommand]
    private void SelectFormulaSymbolsMode() => SelectFormulaTopicFromTab(EditorToolbarMode.FormulaSymbols);

    [RelayCommand]
    private void SelectFormulaLogicMode() => SelectFormulaTopicFromTab(EditorToolbarMode.FormulaLogic);

    /// <summary>
    /// Chemistry is the only formula topic checked against premium access before the switch.
    /// </summary>
    [RelayCommand]
    private void SelectFormulaChemistryMode()
    {
        if (DenyPremiumIfLocked()) return;
        SelectFormulaTopicFromTab(EditorToolbarMode.FormulaChemistry);
    }

    [RelayCommand]
    private void SelectFormulaMatrixMode() => SelectFormulaTopicFromTab(EditorToolbarMode.FormulaMatrix);

    /// <summary>Esce da Testo/Grafico/OCR e torna alla toolbar formula di base.</summary>
    public void ExitEditingMode()
    {
        // Unlike SelectFormulaTopic, this leaves a text line as it is, also closes the draw panel,
        // sets ToolbarMode directly and clears the line selection.
        CancelOcrEnsure();
        _ocrModePinned = false;
        IsGraphPanelOpen = false;
        IsDrawPanelOpen = false;
        IsSignChartPanelOpen = false;
        IsGraphUiFocused = false;
        ToolbarMode = EditorToolbarMode.FormulaBase;
        ClearLineSelection();
        StatusText = Localizer.T("Toolbar.FormulaBase");
    }

    /// <summary>
    /// Resets OCR and all panels. If the editor is on a text line, it first inserts a formula line
    /// so the chosen topic acts on a formula. Unlisted topics report the base status text.
    /// </summary>
    private void SelectFormulaTopic(EditorToolbarMode topic)
    {
        CancelOcrEnsure();
        _ocrModePinned = false;
        IsGraphPanelOpen = false;
        IsDrawPanelOpen = false;
        IsSignChartPanelOpen = false;
        IsGraphUiFocused = false;
        if (_editor.IsEditingText)
            InsertFormulaLine();
        ToolbarMode = topic;
        StatusText = topic switch
        {
            EditorToolbarMode.FormulaGreek => Localizer.T("Toolbar.FormulaGreek"),
            EditorToolbarMode.FormulaLog => Localizer.T("Toolbar.FormulaLog"),
            EditorToolbarMode.FormulaTrig => Localizer.T("Toolbar.FormulaTrig"),
            EditorToolbarMode.FormulaAnalysis => Localizer.T("Toolbar.FormulaAnalysis"),
            EditorToolbarMode.FormulaSymbols => Localizer.T("Toolbar.FormulaSymbols"),
            EditorToolbarMode.FormulaLogic => Localizer.T("Toolbar.FormulaLogic"),
            EditorToolbarMode.FormulaChemistry => Localizer.T("Toolbar.FormulaChemistry"),
            EditorToolbarMode.FormulaMatrix => Localizer.T("Toolbar.FormulaMatrix"),
            _ => Localizer.T("Toolbar.FormulaBase")
        };
    }

    [RelayCommand]
    private void SelectTextMode()
    {
        CancelOcrEnsure();
        _ocrModePinned = false;
        IsGraphPanelOpen = false;
        IsDrawPanelOpen = false;
        IsSignChartPanelOpen = false;
        IsGraphUiFocused = false;
        // The active line becomes text only when the editor is not already editing text. Line
        // selection is then re-enabled by clearing the dismissed flag, and focus goes to the
        // editor.
        if (!_editor.IsEditingText)
            _editor.EnsureActiveLineIsText();
        ToolbarMode = EditorToolbarMode.Text;
        _lineSelectionDismissed = false;
        HasLineSelection = true;
        StatusText = Localizer.T("Ui.Tip.Modalit_testo");
        RequestEditorFocus();
    }

    [RelayCommand]
    private void SelectGraphMode()
    {
        // Delegates entirely to OpenGeoGebra; this command changes no mode or panel state itself.
        OpenGeoGebra();
    }

    /// <summary>Entra nel layer fullscreen di Disegna, aprendo prima Disegna se necessario.</summary>
    [RelayCommand]
    private void EnterDrawFullscreen()
    {
        // When the draw panel is closed, SelectDrawMode runs first, so fullscreen always sits on
        // an initialized draw scene.
        if (!IsDrawPanelOpen)
            SelectDrawMode();
        IsDrawFullscreen = true;
    }

    /// <summary>Torna dal layer fullscreen alla vista integrata di Disegna.</summary>
    [RelayCommand]
    private void ReturnDrawIntegrated() => IsDrawFullscreen = false;

    [RelayCommand]
    private void SelectDrawMode()
    {
        // Captured before the panel is opened. Only a first entry resets the tool to Select, so
        // re-selecting Draw while it is open keeps the current tool.
        var isFirstEntry = !IsDrawPanelOpen;
        CancelOcrEnsure();
        _ocrModePinned = false;
        IsGraphPanelOpen = false;
        IsSignChartPanelOpen = false;
        IsGraphUiFocused = false;
        IsDrawPanelOpen = true;
        ToolbarMode = EditorToolbarMode.Draw;
        if (isFirstEntry)
        {
            DrawTool = DrawTool.Select;
            DrawStatus = Localizer.T("Draw.ToolSelect");
        }

        ClearLineSelection();
        // The scene is published and the undo/redo commands refreshed after the mode change, so
        // the view and command states match Draw.
        PublishDrawScene();
        StatusText = Localizer.T("Msg.Modalit_disegna_click_sul_piano");
        NotifyUndoRedoCommands();
    }

    [RelayCommand]
    private async Task SelectOcrModeAsync()
    {
        // Checks run in order: host OCR support, the premium gate, then the session guard, which
        // rejects a second concurrent OCR attempt.
        if (!AppHost.SupportsOcr)
        {
            StatusText = Localizer.T("Msg.Modalit_OCR_375323");
            return;
        }

        // OCR is a premium mode (LeavePremiumModesIfLocked leaves it), so a locked edition neither
        // enters it nor prepares its engine.
        if (DenyPremiumIfLocked())
            return;

        if (!TryBeginOcrSession(showOverlay: false))
            return;

        // previousMode is restored on any failure. sessionCaptured becomes true only once the
        // desktop path has set IsOcrBusy; only then do the handlers unpin OCR and finally call
        // EndOcrSession.
        var previousMode = ToolbarMode;
        var sessionCaptured = false;
        var cts = CreateOcrCts();

        try
        {
            // The mode switches to OCR before the engine check, so the UI shows it while
            // verifying.
            ToolbarMode = EditorToolbarMode.Ocr;
            StatusText = Localizer.T("Ocr.StatusVerifyingLocal");

            if (OperatingSystem.IsBrowser())
            {
                // In the browser only a bootstrap runs. A negative result, such as a declined
                // install, returns to the previous mode with a message.
                var browserOk = await OllamaOcrBootstrap.EnsureAsync(
                    ConfirmInstallOllamaAsync,
                    cts.Token).ConfigureAwait(true);
                if (!browserOk)
                {
                    _ocrModePinned = false;
                    ToolbarMode = previousMode;
                    StatusText = Localizer.T("Ocr.StatusBrowserOllamaNeeded");
                    return;
                }

                _ocrModePinned = true;
                StatusText = Localizer.T("Ocr.StatusBrowserEnabled");
                return;
            }

            IsOcrBusy = true;
            sessionCaptured = true;

            // On desktop the ensure service checks the local engine and, when a download is
            // needed, asks through ConfirmInstallOllamaAsync. Its status message is shown
            // unchanged.
            var ensure = await OcrEnsureService.EnsureOllamaAsync(
                progress: null,
                onDownloadRequested: ConfirmInstallOllamaAsync,
                cancellationToken: cts.Token).ConfigureAwait(true);

            _ocrModePinned = true;
            StatusText = ensure.StatusMessage;
        }
        catch (OperationCanceledException)
        {
            // The cancelled and failing paths differ only in message: cancellation shows a fixed
            // text, other exceptions show their own message.
            if (sessionCaptured)
                _ocrModePinned = false;
            ToolbarMode = previousMode;
            StatusText = Localizer.T("Ocr.StatusCancelled");
        }
        catch (InvalidOperationException ex)
        {
            if (sessionCaptured)
                _ocrModePinned = false;
            ToolbarMode = previousMode;
            StatusText = ex.Message;
        }
        catch (Exception ex)
        {
            if (sessionCaptured)
                _ocrModePinned = false;
            ToolbarMode = previousMode;
            StatusText = ex.Message;
        }
        finally
        {
            // Releases the token source, clearing the tracked field only if it still points at
            // this one, so a newer attempt's source stays untouched.
            CompleteOcrCts(cts);
            if (sessionCaptured)
                EndOcrSession();
        }
    }

    /// <summary>
    /// Forgets the cached answer, so the next install request asks the user again.
    /// </summary>
    private void ResetOcrDownloadConsent()
    {
        _ocrDownloadConsent = null;
    }

    /// <summary>
    /// The first answer, yes or no, is cached, so later download prompts reuse it without asking
    /// again. The dialog must run on the UI thread, so calls from another thread are marshalled
    /// through the Dispatcher.
    /// </summary>
    private async Task<bool> ConfirmInstallOllamaAsync(OllamaDownloadNeed need)
    {
        if (_ocrDownloadConsent is { } cached)
            return cached;

        var consent = Dispatcher.UIThread.CheckAccess()
            ? await ConfirmInstallOllamaOnUiAsync(need).ConfigureAwait(true)
            : await Dispatcher.UIThread.InvokeAsync(() => ConfirmInstallOllamaOnUiAsync(need)).ConfigureAwait(true);

        _ocrDownloadConsent = consent;
        return consent;
    }

    /// <summary>
    /// Without an owner window, consent is false. The message wording depends on whether the
    /// runtime and model, or only the model, must be downloaded.
    /// </summary>
    private async Task<bool> ConfirmInstallOllamaOnUiAsync(OllamaDownloadNeed need)
    {
        if (DialogOwner == null) return false;

        var model = OllamaFormulaOcr.ModelName;
        var runtime = "StoneMate";
        var what = need == OllamaDownloadNeed.RuntimeAndModel
            ? Localizer.Tf("Ocr.InstallRuntimeAndModel", runtime, model)
            : Localizer.Tf("Ocr.InstallModelOnly", runtime, model);
        var message =
            Localizer.Tf("Ocr.AuthorizeBody", model, what);

        // The OCR UI stays locked while the dialog is open and is unlocked in finally even if the
        // dialog throws. The busy overlay is hidden so it does not cover the dialog.
        IsOcrUiLocked = true;
        try
        {
            return await RunWithOcrOverlayHiddenAsync(() => ConfirmDialog.ShowYesNoAsync(
                DialogOwner,
                message,
                Localizer.T("Ocr.AuthorizeTitle"),
                Localizer.T("Ocr.AuthorizeYes"),
                Localizer.T("Dialog.Cancel"),
                width: 520)).ConfigureAwait(true);
        }
        finally
        {
            IsOcrUiLocked = false;
        }
    }

    /// <summary>
    /// An active session or a running busy state blocks a new OCR attempt.
    /// </summary>
    private bool IsOcrSessionBlocked => _ocrSessionActive || IsOcrBusy;

    /// <summary>
    /// showOverlay true also raises IsOcrBusy at once. SelectOcrModeAsync passes false and raises
    /// it later, only on the desktop path.
    /// </summary>
    private bool TryBeginOcrSession(bool showOverlay)
    {
        if (BlockOcrInBrowser())
            return false;

        if (IsOcrSessionBlocked)
        {
            StatusText = Localizer.T("Msg.OCR_gi_in_corso_attendi_il_completamento");
            return false;
        }

        _ocrSessionActive = true;
        if (showOverlay)
            IsOcrBusy = true;
        return true;
    }

    private void EndOcrSession()
    {
        _ocrSessionActive = false;
        IsOcrBusy = false;
    }

    /// <summary>
    /// Only one source is tracked. A new one replaces the field without cancelling or disposing the
    /// previous one.
    /// </summary>
    private CancellationTokenSource CreateOcrCts()
    {
        var cts = new CancellationTokenSource();
        _ocrEnsureCts = cts;
        return cts;
    }

    /// <summary>
    /// Any exception from Cancel, such as a registered callback throwing or the source being
    /// disposed already, is swallowed so mode switches never fail on it.
    /// </summary>
    private void CancelOcrEnsure()
    {
        try
        {
            _ocrEnsureCts?.Cancel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A null argument is a no-op; dispose errors are swallowed.
    /// </summary>
    private void CompleteOcrCts(CancellationTokenSource? owned)
    {
        if (owned is null)
            return;
        if (ReferenceEquals(_ocrEnsureCts, owned))
            _ocrEnsureCts = null;
        try
        {
            owned.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hides the busy overlay while the action runs and, even on exception, sets it back afterwards
    /// whenever an OCR session was active at the start, whether or not the overlay was showing
    /// before.
    /// </summary>
    private async Task<T> RunWithOcrOverlayHiddenAsync<T>(Func<Task<T>> action)
    {
        var restoreOverlay = _ocrSessionActive;
        IsOcrBusy = false;
        try
        {
            return await action().ConfigureAwait(true);
        }
        finally
        {
            if (restoreOverlay)
                IsOcrBusy = true;
        }
    }

    /// <summary>
    /// Fixed, ascending font size choices for text lines.
    /// </summary>
    public IReadOnlyList<double> TextFontSizeOptions { get; } =
        [10d, 11d, 12d, 14d, 16d, 18d, 20d, 24d, 28d, 30d];

    public IReadOnlyList<string> TextFontFamilyOptions { get; } = SheetTextFontCatalog.UiOptions;

    public string ZoomPercentLabel => $"{SheetZoom.ToPercent(ZoomLevel)}%";

    public string SheetDocumentTitle => DocumentChrome.FormatDocumentTitle(_editor.Document.Metadata);

    /// <summary>
    /// The sheet title shows only when the formatted metadata title is non-empty.
    /// </summary>
    public bool ShowSheetDocumentTitle => SheetDocumentTitle.Length > 0;

    public string WindowTitle
    {
        get
        {
            // The metadata title wins. Without one, the saved path's file name without extension
            // is used, and without a path, the untitled text. For example, no title and a path
            // ending in lesson.x gives lesson. A dirty document gets a trailing " *" after the
            // application name prefix.
            var title = _editor.Document.Metadata.Title;
            var doc = string.IsNullOrWhiteSpace(title)
                ? (string.IsNullOrWhiteSpace(_documentPath)
                    ? Localizer.T("Status.UntitledDocument")
                    : Path.GetFileNameWithoutExtension(_documentPath))
                : title;
            return IsDirty ? $"StoneMate — {doc} *" : $"StoneMate — {doc}";
        }
    }
}
