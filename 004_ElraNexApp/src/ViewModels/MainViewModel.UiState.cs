/*
 * Holds the main window's UI state as CommunityToolkit observable fields, whose source-generated
 * properties raise change notifications for bindings. The state covers toolbar group visibility,
 * text formatting, zoom, panels, OCR status and the sign chart editor. Some fields also notify
 * derived properties, so views bound to those values refresh too. The partial hooks at the end
 * react to topic and panel changes by refreshing templates or the toolbar mode.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Services;
using ElraNex.Core.Documents;
using ElraNex.Core.Editing;
using ElraNex.Core.Lexing;
using ElraNex.Core.Parsing;
using ElraNex.Core.Plotting;
using ElraNex.Core.Modeling;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _showToolbarLog;

    [ObservableProperty]
    private bool _showToolbarTrig;

    [ObservableProperty]
    private bool _showToolbarAnalysis;

    [ObservableProperty]
    private bool _showToolbarSymbols;

    [ObservableProperty]
    private bool _showToolbarLogic;

    [ObservableProperty]
    private bool _showToolbarMatrix;

    [ObservableProperty]
    private bool _showToolbarText;

    [ObservableProperty]
    private bool _showToolbarGraph;

    [ObservableProperty]
    private bool _showToolbarDraw;

    [ObservableProperty]
    private bool _showToolbarSignChart;

    [ObservableProperty]
    private bool _showToolbarOcr;

    [ObservableProperty]
    private bool _showToolbarModeSeparator;

    [ObservableProperty]
    private bool _isBoldActive;

    [ObservableProperty]
    private bool _isItalicActive;

    [ObservableProperty]
    private bool _isUnderlineActive;

    [ObservableProperty]
    private bool _isTitleSize;

    [ObservableProperty]
    private bool _isCenterAlign = true;

    [ObservableProperty]
    private double _selectedTextFontSize = 18;

    [ObservableProperty]
    private string _selectedTextFontFamily = "Cambria Math";

    /// <summary>
    /// Each zoom change also raises ZoomPercentLabel, so a label bound to it updates with the zoom,
    /// which starts at 100.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomPercentLabel))]
    private double _zoomLevel = 100;

    [ObservableProperty]
    private double _sidePlotPanelWidth = 320;

    [ObservableProperty]
    private bool _showPageGuides;

    /// <summary>
    /// Starts from the editor service's default spacing rather than a separate constant.
    /// </summary>
    [ObservableProperty]
    private double _formulaLineSpacing = FormulaEditorService.DefaultLineSpacing;

    /// <summary>
    /// Also raises WindowTitle, so the title is re-read whenever the dirty flag flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private bool _isDirty;

    /// <summary>
    /// Both OCR flags raise IsOcrInteractionBlocked, so whatever binds to it re-evaluates when
    /// either one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOcrInteractionBlocked))]
    private bool _isOcrBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOcrInteractionBlocked))]
    private bool _isOcrUiLocked;

    [ObservableProperty]
    private bool _hasLineSelection;

    /// <summary>
    /// Also raises IsSidePlotPanelOpen, since that value is derived in part from this panel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidePlotPanelOpen))]
    private bool _isSignChartPanelOpen;

    [ObservableProperty]
    private SignChartScene _signChartScene = SignChartScene.CreateSample();

    /// <summary>
    /// A tool change raises all three tool flags, so their toggle states stay in step with the
    /// single selected tool.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignChartAddColumnTool))]
    [NotifyPropertyChangedFor(nameof(IsSignChartSelectMoveTool))]
    [NotifyPropertyChangedFor(nameof(IsSignChartLabelTool))]
    private SignChartTool _signChartTool = SignChartTool.SelectMove;

    [ObservableProperty]
    private string _signChartStatus = "Click to select a tool.";

    [ObservableProperty]
    private string _signChartEditLabel = string.Empty;

    /// <summary>
    /// The custom-topic flag is set before the template list is rebuilt; a null topic passes a null
    /// Id.
    /// </summary>
    partial void OnSelectedTemplateTopicChanged(FormulaTemplateTopic value) {
        IsCustomTemplateTopicSelected = FormulaTemplateCatalog.IsCustomTopic(value?.Id);
        RefreshTemplateItems();
    }

    /// <summary>
    /// Opening or closing either the graph or the draw panel recomputes the toolbar mode.
    /// </summary>
    partial void OnIsGraphPanelOpenChanged(bool value) {
        UpdateToolbarMode();
    }

    partial void OnIsDrawPanelOpenChanged(bool value) {
        UpdateToolbarMode();
    }
}
