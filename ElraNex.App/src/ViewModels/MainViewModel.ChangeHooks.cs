/*
 * Reacts to changes of the view model's observable properties through the partial hooks that
 * CommunityToolkit.Mvvm calls after a generated property setter stores a new value. Most hooks
 * pass the change on: they recompute the toolbar mode, raise notifications for derived properties,
 * refresh the draw scene or label editor, or store sizes and zoom in the app settings. The
 * draw-selection hooks share the _preserveDrawStrokeSelection and _suppressDrawLabelCommit flags,
 * which the rest of the class sets around its own assignments. Some hooks assign other observable
 * properties, so one change can run a chain of hooks.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Services;
using ElraNex.App.Views;
using ElraNex.Core.Editing;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    partial void OnSelectedTemplateTopicChanged(FormulaTemplateTopic? value)
    {
        IsCustomTemplateTopicSelected = FormulaTemplateCatalog.IsCustomTopic(value?.Id);
        RefreshTemplateItems();
    }

    /// <summary>
    /// IsGraffettaIconVisible depends on both this flag and IsGraffettaOpen, so each of the two
    /// hooks raises its notification.
    /// </summary>
    partial void OnIsGraffettaEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsGraffettaIconVisible));
    }

    partial void OnIsGraffettaOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsGraffettaIconVisible));
    }

    partial void OnIsGraphPanelOpenChanged(bool value)
    {
        UpdateToolbarMode();
    }

    partial void OnIsDrawPanelOpenChanged(bool value)
    {
        // When the panel closes, the graph being edited is dropped and fullscreen is turned off
        // first, so the toolbar and undo/redo refresh below already see the closed state.
        if (!value)
        {
            _editingDrawGraph = null;
            IsDrawFullscreen = false;
        }

        UpdateToolbarMode();
        NotifyUndoRedoCommands();
    }

    partial void OnIsGraphUiFocusedChanged(bool value)
    {
        UpdateToolbarMode();
    }

    partial void OnDrawShowCartesianPlaneChanged(bool value)
    {
        RefreshIntersectionPoints();
        PublishDrawScene();
    }

    partial void OnDrawToolChanged(DrawTool value)
    {
        // Relies on the DrawTool order: every tool from Line through Vector,
        // plus Polygon, keeps the endpoint preview. Any other tool clears it. Adding a tool inside
        // that range silently makes it keep the preview.
        if (value is not (>= DrawTool.Line and <= DrawTool.Vector) and not DrawTool.Polygon)
        {
            ClearDrawEndpointPreview();
        }
    }

    partial void OnDrawSelectedPointIndexChanged(int? value)
    {
        // This flag is cleared on every change of the selected point, so its value never carries
        // over from one point to the next.
        _drawPointLabelUndoPushed = false;
        // The pattern fails for null, so only a real selection (index 0 or more) clears the stroke
        // selection; selecting nothing leaves the stroke selected. Setting the stroke index to -1
        // runs OnDrawSelectedStrokeIndexChanged whenever the value actually changes.
        if (value is >= 0 && !_preserveDrawStrokeSelection)
        {
            DrawSelectedStrokeIndex = -1;
        }

        SyncSelectedPointLabelUi();
    }

    partial void OnDrawSelectedCurveIndexChanged(int? value)
    {
        if (value is >= 0 && !_preserveDrawStrokeSelection)
        {
            DrawSelectedStrokeIndex = -1;
        }

        RefreshDrawLabelEditor();
    }

    partial void OnDrawSelectedStrokeIndexChanged(int? value)
    {
        // The three derived properties and the delete command's CanExecute depend on the stroke
        // selection, so all are refreshed here.
        OnPropertyChanged(nameof(HasDrawSelectedStroke));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
        OnPropertyChanged(nameof(DeleteKeyRemovesSelectedCurve));
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        RefreshDrawLabelEditor();
    }

    partial void OnDrawSelectedSegmentIndexChanged(int? value)
    {
        _drawEdgeLabelUndoPushed = false;
        if (value is >= 0 && !_preserveDrawStrokeSelection)
        {
            DrawSelectedStrokeIndex = -1;
        }

        SyncSelectedEdgeLabelUi();
    }

    partial void OnDrawSelectedVectorIndexChanged(int? value)
    {
        _drawEdgeLabelUndoPushed = false;
        if (value is >= 0 && !_preserveDrawStrokeSelection)
        {
            DrawSelectedStrokeIndex = -1;
        }

        SyncSelectedEdgeLabelUi();
    }

    partial void OnDrawSelectedPointLabelChanged(string value)
    {
        // The suppress flag lets other code load label text into the editor without writing it
        // back to the drawing.
        if (_suppressDrawLabelCommit)
        {
            return;
        }

        CommitDrawPointLabel(false);
    }

    partial void OnDrawSelectedEdgeLabelChanged(string value)
    {
        if (_suppressDrawLabelCommit)
        {
            return;
        }

        CommitDrawEdgeLabel(false);
    }

    partial void OnDrawSelectionLabelChanged(string value)
    {
        if (_suppressDrawLabelCommit)
        {
            return;
        }

        // Point and edge labels are forwarded to their own properties only when the text differs,
        // and that assignment runs their hooks, which do the commit. Curve and stroke labels are
        // committed directly. Any other target ignores the text.
        switch (ResolveDrawTextTarget())
        {
            case DrawTextTarget.Point
                when !string.Equals(DrawSelectedPointLabel, value, StringComparison.Ordinal):
                DrawSelectedPointLabel = value;
                break;
            case DrawTextTarget.Edge
                when !string.Equals(DrawSelectedEdgeLabel, value, StringComparison.Ordinal):
                DrawSelectedEdgeLabel = value;
                break;
            case DrawTextTarget.Curve:
                CommitDrawCurveLabel(value, false);
                break;
            case DrawTextTarget.Stroke:
                CommitDrawStrokeLabel(value, false);
                break;
        }
    }

    partial void OnIsTextLineActiveChanged(bool value)
    {
        UpdateToolbarMode();
    }

    partial void OnToolbarModeChanged(EditorToolbarMode value)
    {
        // Without touch math, a mode change leaves the popup, the keyboard and the favorite bar
        // untouched.
        if (!IsTouchMathAvailable)
        {
            return;
        }

        if (!EditorToolbarModeHelper.IsFormulaTopic(value))
        {
            IsFormulaSymbolPopupOpen = false;
        }

        // The math keyboard stays open in formula topics and in Text mode. In every other mode it
        // is hidden.
        if (!EditorToolbarModeHelper.IsFormulaTopic(value) && value != EditorToolbarMode.Text)
        {
            HideMathKeyboard(false);
        }

        OnPropertyChanged(nameof(ShowFavoriteBar));
    }

    partial void OnSelectedTextFontSizeChanged(double value)
    {
        // Font choices reach the editor only while text is being edited. A blank font family is
        // ignored.
        if (!_editor.IsEditingText)
        {
            return;
        }

        _editor.SetTextFontSizePx(value);
    }

    partial void OnSelectedTextFontFamilyChanged(string value)
    {
        if (!_editor.IsEditingText || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        _editor.SetTextFontFamily(value);
    }

    partial void OnZoomLevelChanged(double value)
    {
        AppSettingsStore.RememberSheetZoom(value);
    }

    partial void OnSidePlotPanelWidthChanged(double value)
    {
        var normalized = DisplaySettings.NormalizeSidePlotPanelWidth(value);
        // A value outside the allowed width is replaced by its normalized value. That assignment
        // runs this hook again, the difference is then zero, and only that second call stores the
        // width. For example, a width off by 0.5 is rewritten first and stored on the second call.
        if (Math.Abs(normalized - value) > 0.01)
        {
            SidePlotPanelWidth = normalized;
            return;
        }

        AppSettingsStore.RememberSidePlotPanelWidth(normalized);
    }

    partial void OnTemplatePanelWidthChanged(double value)
    {
        // Same rewrite-then-store pattern as the side plot panel width.
        var normalized = DisplaySettings.NormalizeTemplatePanelWidth(value);
        if (Math.Abs(normalized - value) > 0.01)
        {
            TemplatePanelWidth = normalized;
            return;
        }

        AppSettingsStore.RememberTemplatePanelWidth(normalized);
    }

    partial void OnIsDirtyChanged(bool value)
    {
        // Draft handling and the unload warning apply only on limited hosts. In the browser, the
        // unload warning follows the dirty flag.
        if (!AppHost.IsLimitedHost)
        {
            return;
        }

        if (AppHost.IsBrowser)
        {
            BrowserDocumentPersistence.Current?.SetUnloadWarning(value);
        }

        if (value)
        {
            QueueLimitedHostDraftSave();
            return;
        }

        // A clean document cancels any queued save and deletes the stored draft. The delete task
        // is discarded, not awaited, so the hook returns at once.
        CancelQueuedBrowserDraftSave();
        _ = ClearLimitedHostDraftAsync();
    }

    partial void OnHasLineSelectionChanged(bool value)
    {
        NotifyUndoRedoCommands();
    }

    partial void OnIsSignChartPanelOpenChanged(bool value)
    {
        // Closing the sign chart panel clears its edit target before the toolbar mode is
        // recomputed.
        if (!value)
        {
            ClearSignChartEditTarget();
        }

        UpdateToolbarMode();
    }
}
