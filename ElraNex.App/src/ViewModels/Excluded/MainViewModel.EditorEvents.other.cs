using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Converters;
using ElraNex.App.LayerAudit;
using ElraNex.App.Localization;
using ElraNex.Core.Audit;
using ElraNex.Core.Calc;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using ElraNex.App.Commands;
using ElraNex.App.Draw;
using ElraNex.App.Geogebra;
using ElraNex.Core.Group;
using ElraNex.App.Presentation;
using ElraNex.App.SignChart;
using ElraNex.Core.Presentation;
using ElraNex.Core.Style;
using ElraNex.App.Security;
using ElraNex.App.Services;
using ElraNex.Core.Anim;
using ElraNex.Core.Calendar;
using ElraNex.Core.Heights;
using ElraNex.Core.Help;
using ElraNex.Core.Music;
using ElraNex.Core.Statistics;
using ElraNex.Core.Sheet;
using ElraNex.Core.Lighting;
using ElraNex.Core.Trigonometry;
using ElraNex.Core.Geometry3d;
using ElraNex.Core.Surveying;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    [RelayCommand]
    private void DuplicateExpression()
    {
        _editor.DuplicateLine();
    }

    [RelayCommand]
    private async Task DeleteActiveLineAsync()
    {
        // deferRow: non aggiornare subito la riga nella griglia.
        // La cencellazione fisica viene fatta da FormulaEditor.ConfirmStagedDelete
        // solo quando l'utente conferma (prossima navigazione/formula/colore).
        var deleted = _editor.DeleteActiveLine(deferRow: true);
        // A null result means nothing was deleted, so no state, history or dirty flag changes.
        if (deleted is null) return;

        IsDirty = true;
        // The pending typing snapshot is cancelled before the delete is pushed, so it cannot land
        // in history after the delete entry.
        CancelFormulaTypingPush();
        await PushFormulaHistoryAsync("delete", clearRedo: true);
        // Clearing the session snapshot makes the next typing start a new history session.
        FormulaTypingSessionSnapshot = null;
        RefreshUndoRedoState();

        if (deleted.IsImage)
        {
            // Removing the image file is best effort. The line is already gone, so a failure here
            // is ignored.
            try { ImageService.TryDeleteImage(_vaultSession, deleted.ImagePath, _documentPath); }
            catch { }
        }

        if (HasAxisTools)
            await AxisToolsApplyChartsAsync();

        // Pins to the line that became active after the delete.
        ScatterFlash.Pin(_editor.Document.ActiveLineIndex);
        BumpScatterWaveform();
        BumpRollerFormulas();
        RefreshFormulaBoxState();
        OnPropertyChanged(nameof(HasAxisTools));
        OnPropertyChanged(nameof(HasSomething));
        OnPropertyChanged(nameof(StatusVisible));
        RefreshScatterProof();
        RefreshReadOutput();
        OnPropertyChanged(nameof(IsSheetDocument));
        OnPropertyChanged(nameof(ShowGraph));
        OnPropertyChanged(nameof(LessonStagesActive));
        OnPropertyChanged(nameof(SpectrumStageActive));
        OnPropertyChanged(nameof(IsHidden));
        await RefreshFormulaLivePreviewAsync(immediate: true);
    }

    [RelayCommand(CanExecute = nameof(CanMoveActiveLineUp))]
    private void MoveActiveLineUp()
    {
        _editor.MoveActiveLine(-1);
        AfterMoveCommand().AsTask().GetAwaiter().GetResult();
    }

    [RelayCommand(CanExecute = nameof(CanMoveActiveLineDown))]
    private void MoveActiveLineDown()
    {
        _editor.MoveActiveLine(1);
        AfterMoveCommand().AsTask().GetAwaiter().GetResult();
    }

    [RelayCommand]
    private void NextSlot()
    {
        _editor.NextSlot();
        RefreshUi();
    }

    [RelayCommand]
    private void PreviousSlot()
    {
        _editor.PreviousSlot();
        RefreshUi();
    }

    [RelayCommand]
    private async Task ExportWordAsync()
    {
        var win = GetMainWindow();
        if (win is null) return;

        var path = await PickExportPathAsync(win, FileExportService.ExportFileType.Docx);
        // A blank path means the picker was dismissed, so nothing is exported.
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            await ExportFormulasAsync(
                path,
                (snapshot, filePath, ct) => _fileExport.ExportDocxAsync(snapshot, filePath, ct));
            ShowToast(Localizer.Tf("Status.ExportWordDone", Path.GetFileName(path)));
        }
        catch (OperationCanceledException)
        {
            ShowToast(Localizer.T("Status.ExportCanceled"));
        }
        catch (Exception ex)
        {
            ShowToast(Localizer.Tf("Status.ExportFailed", ex.Message));
        }
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        var win = GetMainWindow();
        if (win is null) return;

        var path = await PickExportPathAsync(win, FileExportService.ExportFileType.Pdf);
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            await ExportFormulasAsync(
                path,
                (snapshot, filePath, ct) => _fileExport.ExportPdfAsync(snapshot, filePath, ct));
            ShowToast(Localizer.Tf("Status.ExportPdfDone", Path.GetFileName(path)));
        }
        catch (OperationCanceledException)
        {
            ShowToast(Localizer.T("Status.ExportCanceled"));
        }
        catch (Exception ex)
        {
            ShowToast(Localizer.Tf("Status.ExportFailed", ex.Message));
        }
    }

    /// <summary>
    /// Command availability is re-evaluated after each history move, so the undo and redo buttons
    /// follow the new stack.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndoEdit))] private void UndoEdit() { _history.Undo(); NotifyUndoRedoCommands(); }
    [RelayCommand(CanExecute = nameof(CanRedoEdit))] private void RedoEdit() { _history.Redo(); NotifyUndoRedoCommands(); }

    [RelayCommand] private void ToggleGraphPanel() => ShowGraph = !ShowGraph;
    [RelayCommand] private void SelectDrawSelectTool() => SelectDrawTool(DrawTool.Select);
    [RelayCommand] private void SelectDrawPointTool() => SelectDrawTool(DrawTool.Point);
    [RelayCommand] private void SelectDrawLineTool() => SelectDrawTool(DrawTool.Line);
    [RelayCommand] private void SelectDrawInfiniteLineTool() => SelectDrawTool(DrawTool.InfiniteLine);
    [RelayCommand] private void SelectDrawVectorTool() => SelectDrawTool(DrawTool.Vector);
    [RelayCommand] private void ApplyDrawSelectionLabel() => ApplySelectedDrawLabel();
    [RelayCommand] private void ApplyDrawPointLabel() => ApplySelectedDrawLabel();
    [RelayCommand] private void ApplyDrawEdgeLabel() => ApplySelectedDrawLabel();
    [RelayCommand] private void CancelSelectedDrawEdge() => CancelSelectedDrawCurveChange();

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedDrawCurve))]
    private void DeleteSelectedDrawCurve() => DeleteSelectedDrawCurveAsync();

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedDrawPoint))]
    private void DeleteSelectedDrawPoint() => DeleteSelectedDrawPointAsync();

    [RelayCommand] private void InsertDrawShape(string? key) => InsertDrawShapeKey(key);

    /// <summary>
    /// The drawing state refreshes even when there was nothing to undo, which keeps the command
    /// availability current.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndoDraw))] private void UndoDraw() { if (_draw.Undo()) RefreshAfterDrawingChange(); RefreshDrawingState(); }
    [RelayCommand(CanExecute = nameof(CanRedoDraw))] private void RedoDraw() { if (_draw.Redo()) RefreshAfterDrawingChange(); RefreshDrawingState(); }
    [RelayCommand(CanExecute = nameof(CanClearDraw))] private Task ClearDraw() => ClearDrawAsync();
    [RelayCommand(CanExecute = nameof(CanInsertDraw))] private void InsertDrawIntoSheet() => InsertDrawIntoCurrentSheet();
    [RelayCommand] private void EditDrawing() => EditCurrentDrawing();
    [RelayCommand] private void OpenGeoGebra() => OpenGeoGebraCurrentSource();
    [RelayCommand]
    private async Task ImportFromGeoGebraAsync()
    {
        var win = GetMainWindow();
        if (win is null)
            return;

        var file = await WindowDialogs.PickSingleFileAsync(
            win,
            Localizer.T("Geogebra.Import"),
            new FilePickerFileType("GeoGebra")
            {
                Patterns = ["*.ggb", "*.ggs", "*.geogebra"]
            });

        if (file is null)
            return;

        // Storage items with no local path are skipped, because only local files can be handed to
        // the GeoGebra opener.
        var path = file.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
            return;

        GeogebraSource = path;
        OpenGeoGebra();
    }
    [RelayCommand] private void SelectDrawAreaSelectTool() => SelectDrawTool(DrawTool.AreaSelect);
    [RelayCommand] private void SelectDrawPolygonTool() => SelectDrawTool(DrawTool.Polygon);
    [RelayCommand] private void SelectSignChartMode() => _ = EnsureSignChartSourceOnWriteAsync();
    [RelayCommand]
    private void AddSignChartColumn()
    {
        _signChart.AddColumn();
        ShowToast(Localizer.T("SignChart.ColumnAdded"));
    }
    [RelayCommand] private void SelectSignChartSelectMoveTool() => SetSignChartWriteTool(SignChartWriteTool.SelectMove);
    [RelayCommand] private void SelectSignChartLabelTool() => SetSignChartWriteTool(SignChartWriteTool.Label);
    [RelayCommand] private void AddSignChartFactor()
    {
        if (!EnsureSignChartFactorWritable(out var target))
            return;

        // Surrounding whitespace is dropped, so an input of only spaces counts as empty.
        var text = SignChartFactorInput.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            ShowSignChartMessage("SignChart.ErrFactorEmpty");
            return;
        }

        // The inputs are cleared only on success, so a rejected factor stays in the box for
        // correction.
        if (_signChart.AddFactor(text, target, doc => MainSctActions.AppendNoteOrMove(doc, SignChartFactorNoteInput)))
        {
            SignChartFactorInput = "";
            SignChartFactorNoteInput = "";
            ShowToast(Localizer.T("SignChart.FactorAdded"));
        }
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSignChartFactor))]
    private void RemoveSignChartFactor()
    {
        if (SignChartSelectedFactorIndex is not { } target)
        {
            ShowSignChartMessage("SignChart.ErrFactorRemoveNoSelection");
            return;
        }

        // A non-blank result blocks the removal and is shown to the user as the message.
        var problem = _signChart.ValidateFactorRemoval(target);
        if (!string.IsNullOrWhiteSpace(problem))
        {
            ShowSignChartMessage(problem);
            return;
        }

        if (_signChart.RemoveFactor(target))
            ShowToast(Localizer.T("SignChart.FactorRemoved"));
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSignChartSelection))]
    private void DeleteSignChartSelection() => DeleteSignChartSelectionAsync();

    [RelayCommand] private void ApplySignChartLabel() => ApplySignChartSelectionLabel();

    [RelayCommand(CanExecute = nameof(CanUndoSignChart))] private void UndoSignChart() { if (_signChart.Undo()) RefreshAfterSignChartChange(); }
    [RelayCommand(CanExecute = nameof(CanClearSignChart))] private Task ClearSignChart() => ClearSignChartAsync();
    [RelayCommand(CanExecute = nameof(CanInsertSignChart))] private void InsertSignChartIntoSheet() => InsertSignChartIntoSheetDocument();
    [RelayCommand] private void EditSignChart() => EditCurrentSignChart();

    private sealed partial record ClipboardImageResult((byte[], string)? Image, string? Problem);
}
