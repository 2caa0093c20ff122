/*
 * Holds commands and state of the main view model for several features. Favourite-bar items are
 * routed by kind. Custom formula templates are added to a topic. The template panel opens and
 * closes. The sign chart (Graffetta) guide, panel and question box are driven from here. Toolbar
 * modes are chosen, draw and OCR recognition are started, and new or open document requests are
 * passed on. With CommunityToolkit.Mvvm, fields marked [ObservableProperty] become notifying
 * properties, and each [RelayCommand] method becomes a command; a trailing "Async" is dropped from
 * the command's name.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Rendering;
using ElraNex.App.Services;
using ElraNex.App.Views;
using ElraNex.Core.Editing;
using ElraNex.Core.Graffetta;
using ElraNex.Core.Mathematics;
using ElraNex.Core.Format;
using ElraNex.Core.Graphing;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Starts as Strings.SignChartNoChart. CanShowGraffettaGuide compares against that exact text,
    /// so the guide is offered only while the status still equals it.
    /// </summary>
    [ObservableProperty]
    private string _signChartStatus = Strings.SignChartNoChart;

    [ObservableProperty]
    private string _signChartEditLabel = string.Empty;


    /// <summary>
    /// The order of checks matters. Text actions run first. Math templates are handled only on a
    /// text line. Anything else must parse as an invariant-culture decimal: "2.5" becomes 2.5,
    /// while an unparsable string or null does nothing.
    /// </summary>
    [RelayCommand]
    private void InsertFavoriteBarItem(string? repr)
    {
        if (FavoriteBarPersistence.IsTextAction(repr))
        {
            // Text actions need text mode, so it is started when it is not already on.
            if (!_editor.IsEditingText)
            {
                _editor.BeginTextMode();
            }

            _editor.ExecuteTextAction(repr!);
            return;
        }

        // On a formula line a math template falls through to the number parse; unless it parses as
        // a number, nothing is inserted.
        if (IsTextLineActive && FavoriteBarPersistence.IsMathTemplate(repr))
        {
            InsertFormulaTemplate(repr);
            return;
        }

        if (!decimal.TryParse(repr, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
        {
            return;
        }

        // A number goes into a text line as text, and into a formula line as a number symbol.
        if (IsTextLineActive)
        {
            InsertNumberIntoTextLine(number);
            return;
        }

        InsertSymbol(SymbolItem.Number(number));
    }

    /// <summary>
    /// Adds the payload as a new custom template in the first free slot of the selected topic. It
    /// needs SelectedTemplateTopic to be non-null. When the topic has no free slot, nothing
    /// changes.
    /// </summary>
    [RelayCommand]
    private void AddCustomFormulaTemplate(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        CancelTemplateTopicRename();
        var newSlotId = FormulaTemplateCatalog.FindFirstNewCustomSlotId(SelectedTemplateTopic!.Id);
        if (newSlotId is null)
        {
            return;
        }

        var slot = FormulaTemplateCatalog.FindCustomSlot(SelectedTemplateTopic.Id, newSlotId);
        // When the slot is not found, an empty set is passed to the rename and swap cleanups.
        var slotIds = slot is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : [slot.LatexKey, slot.ButtonKey];

        CancelCustomTemplateRename(slotIds);
        ClearCustomTemplateSwapSelection(slotIds);
        // The undo snapshot is taken before the slot is written.
        CaptureFormulaTemplateUndoIfTracking();

        // The payload is turned into LaTeX and button text; when that fails, nothing is written or
        // saved.
        if (!FormulaTemplateExpression.TryPrepareCustomSlotWrite(payload, out var latex, out var buttonText, out _))
        {
            return;
        }

        FormulaTemplateCatalog.SetCustom(SelectedTemplateTopic, newSlotId, latex, buttonText!);
        RefreshTemplateItems();
        SaveFormulaTemplates();
        // The new item is found by an ordinal match on topic id and slot id; with no match, the
        // selection becomes null.
        SelectedTemplateItem = _templateItems.FirstOrDefault(
            item => string.Equals(item.Topic.Id, SelectedTemplateTopic.Id, StringComparison.Ordinal)
                    && string.Equals(item.CustomSlotId, newSlotId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Works only on a text line. It starts text mode if needed and takes a text undo snapshot
    /// before the action runs.
    /// </summary>
    [RelayCommand]
    private void InsertFormulaTemplate(string? repr)
    {
        if (string.IsNullOrWhiteSpace(repr) || !IsTextLineActive)
        {
            return;
        }

        if (!_editor.IsEditingText)
        {
            _editor.BeginTextMode();
        }

        CaptureTextUndoOnEditStart();
        _editor.ExecuteTextAction(repr);
    }

    [RelayCommand]
    private void ToggleTemplatePanel()
    {
        IsTemplatePanelOpen = !IsTemplatePanelOpen;
        // Items are refreshed only when the panel opens.
        if (IsTemplatePanelOpen)
        {
            RefreshTemplateItems();
        }
    }

    [RelayCommand(CanExecute = nameof(CanShowGraffettaGuide))]
    private void ShowGraffettaGuide()
    {
        // The CanExecute rule is checked again, so a call that skips CanExecute still respects it.
        if (!CanShowGraffettaGuide())
        {
            return;
        }

        // Closing before the bitmap loads and reopening afterwards makes the open flag change on
        // every call, even when the guide was already open.
        IsGraffettaGuideOpen = false;
        GraffettaGuideBitmap = SignChartGuideImage.LoadBitmap(resolveFile: true);
        IsGraffettaGuideOpen = true;
    }

    private bool CanShowGraffettaGuide()
    {
        return IsGraffettaEnabled && string.Equals(
            SignChartStatus,
            Strings.SignChartNoChart,
            StringComparison.Ordinal);
    }

    [RelayCommand]
    private void CancelGraffettaGuide()
    {
        IsGraffettaGuideOpen = false;
        ReleaseSignChartGuide();
    }

    [RelayCommand]
    private async Task ShowGraffettaIconAsync()
    {
        await IconHelpPopup.ShowForGraffettaIconAsync();
    }

    [RelayCommand]
    private async Task ToggleGraffettaAsync()
    {
        if (IsGraffettaOpen)
        {
            CloseGraffetta();
        }
        else
        {
            await OpenGraffettaAsync();
        }
    }

    [RelayCommand]
    private async Task OpenGraffettaAsync()
    {
        // The panel opens even when the feature is disabled; the chart is synced only when it is
        // enabled.
        if (!IsGraffettaOpen)
        {
            IsGraffettaOpen = true;
        }

        if (!IsGraffettaEnabled)
        {
            return;
        }

        await SyncSignChartAsync();
    }

    [RelayCommand]
    private void CloseGraffetta()
    {
        IsGraffettaOpen = false;
    }

    [RelayCommand]
    private void EnlargeGraffettaAnswer()
    {
        // Enlarging or shrinking the answer first opens a closed panel.
        if (!IsGraffettaOpen)
        {
            IsGraffettaOpen = true;
        }

        UpdateGraffettaIconLayout(isAnswerEnlarged: true);
    }

    [RelayCommand]
    private void ShrinkGraffettaAnswer()
    {
        if (!IsGraffettaOpen)
        {
            IsGraffettaOpen = true;
        }

        UpdateGraffettaIconLayout(isAnswerEnlarged: false);
    }

    /// <summary>
    /// Sends the question with the selected language tag. A CheckLogFile answer clears the answer
    /// and shows its text, or a fallback, as the error. Otherwise its messages are appended and
    /// rendered. Any exception's message becomes the error. The busy flag is cleared in every case.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAskGraffetta))]
    private async Task AskGraffettaAsync()
    {
        if (string.IsNullOrWhiteSpace(GraffettaQuestion))
        {
            return;
        }

        GraffettaIsBusy = true;
        GraffettaError = null;
        GraffettaProgress = Strings.SignChartGetting;

        try
        {
            var answer = await SchermografiaService.AskAsync(GraffettaQuestion!, SelectedLanguageTag);
            if (answer.Kind == GraffettaAnswerKind.CheckLogFile)
            {
                GraffettaAnswer = null;
                GraffettaAnswerMarkdown = null;
                GraffettaError = string.IsNullOrWhiteSpace(answer.Text)
                    ? Strings.SignChartCheckLogFile
                    : answer.Text;
                GraffettaProgress = string.Empty;
                return;
            }

            // An empty string rather than null, so each rendered message can be appended with +=.
            GraffettaAnswer = string.Empty;
            GraffettaAnswerMarkdown = null;
            await GraffettaRenderMessageQueueHelpers.AppendAndRenderAsync(
                answer.Messages,
                text => GraffettaAnswer += text,
                SetGraffettaAnswerMarkdown);
            GraffettaProgress = string.Empty;
        }
        catch (Exception ex)
        {
            GraffettaAnswerMarkdown = null;
            GraffettaError = ex.Message;
        }
        finally
        {
            GraffettaIsBusy = false;
        }
    }

    private bool CanAskGraffetta()
    {
        return !GraffettaIsBusy && !string.IsNullOrWhiteSpace(GraffettaQuestion);
    }

    [RelayCommand]
    private void SelectFormulaMode()
    {
        // Each of these selectors only sets SelectedToolbarMode to its own mode.
        SelectedToolbarMode = EditorToolbarMode.Formula;
    }

    [RelayCommand]
    private void SelectFormulaBaseMode()
    {
        SelectedToolbarMode = EditorToolbarMode.FormulaBase;
    }

    [RelayCommand]
    private void SelectFormulaGreekMode()
    {
        SelectedToolbarMode = EditorToolbarMode.FormulaGreek;
    }

    [RelayCommand]
    private void SelectFormulaLogMode()
    {
        SelectedToolbarMode = EditorToolbarMode.FormulaLog;
    }

    [RelayCommand]
    private void SelectFormulaTrigMode()
    {
        SelectedToolbarMode = EditorToolbarMode.FormulaTrig;
    }

    [RelayCommand]
    private void SelectFormulaAnalysisMode()
    {
        SelectedToolbarMode = EditorToolbarMode.FormulaAnalysis;
    }

    [RelayCommand]
    private void SelectFormulaSymbolsMode()
    {
        SelectedToolbarMode = EditorToolbarMode.FormulaSymbols;
    }

    [RelayCommand]
    private void SelectFormulaLogicMode()
    {
        SelectedToolbarMode = EditorToolbarMode.FormulaLogic;
    }

    [RelayCommand]
    private void SelectFormulaChemistryMode()
    {
        SelectedToolbarMode = EditorToolbarMode.FormulaChemistry;
    }

    [RelayCommand]
    private void SelectFormulaMatrixMode()
    {
        SelectedToolbarMode = EditorToolbarMode.FormulaMatrix;
    }

    [RelayCommand]
    private void SelectTextMode()
    {
        SelectedToolbarMode = EditorToolbarMode.Text;
    }

    [RelayCommand]
    private void SelectGraphMode()
    {
        // The first call only opens the graph panel. With the panel already open, it drops the
        // graph being edited and the sign target, then recomputes the toolbar mode.
        if (!IsGraphPanelOpen)
        {
            OpenGraphPanel();
            return;
        }

        ClearGraffettaEditingGraph();
        _editingGraph = null;
        SelectedGraphSignTarget = null;
        UpdateToolbarMode();
        StatusMessage = Strings.StatusDrawGraphLine;
    }

    [RelayCommand]
    private void EnterDrawFullscreen()
    {
        // Fullscreen is entered only from an open draw panel and always switches to draw mode.
        if (!IsDrawPanelOpen)
        {
            return;
        }

        IsDrawFullscreen = true;
        SelectDrawModeCommand.Execute(null);
    }

    [RelayCommand]
    private void ReturnDrawIntegrated()
    {
        IsDrawFullscreen = false;
    }

    [RelayCommand]
    private void SelectDrawMode()
    {
        if (!IsDrawPanelOpen)
        {
            // Opens the draw panel when it is closed, then selects draw mode.
            OpenDrawPanel();
        }

        SelectedToolbarMode = EditorToolbarMode.Draw;
    }

    [RelayCommand]
    private async Task SelectOcrModeAsync()
    {
        // Recognition runs only from the open, integrated draw panel. The selection and endpoint
        // preview are cleared before it runs, and draw mode is set.
        if (IsDrawFullscreen || !IsDrawPanelOpen)
        {
            return;
        }

        ClearDrawSelection();
        ClearDrawEndpointPreview();
        SelectedToolbarMode = EditorToolbarMode.Draw;
        await RunDrawRecognitionAsync();
    }

    [RelayCommand]
    private async Task NewDocumentAsync()
    {
        // These document commands only forward to their helpers.
        await CreateNewDocumentAsync();
    }

    [RelayCommand]
    private async Task OpenDocumentAsync()
    {
        await OpenDocumentWithPickerAsync();
    }
}
