/*
 * Declares part of the main view model's bindable state through the MVVM toolkit's source
 * generator: each [ObservableProperty] field gets a generated public property that raises change
 * notifications when its value changes. NotifyPropertyChangedFor attributes make that change also
 * notify the named dependent properties, so views bound to those properties refresh too. The state
 * covers status text, revision counters, graph and draw panel flags, draw tool selection and the
 * editor toolbar mode.
 */
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.Core.Evaluation;
using ElraNex.Core.Editing;
using ElraNex.Core.Plotting;
using ElraNex.Core.Syntax;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isCustomTemplateTopicSelected;

    /// <summary>
    /// This field and the other string fields here have no initializer, so they hold null until
    /// something assigns them.
    /// </summary>
    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    private string _latexPreview;

    [ObservableProperty]
    private int _revision;

    [ObservableProperty]
    private int _activeLineRevision;

    [ObservableProperty]
    private int _structureRevision;

    [ObservableProperty]
    private SheetUpdateKind _lastSheetUpdateKind;

    [ObservableProperty]
    private int _previousActiveLineIndex;

    [ObservableProperty]
    private int _structureLineIndex;

    [ObservableProperty]
    private bool _structureWasInsert;

    [ObservableProperty]
    private int _caretRevision;

    /// <summary>
    /// Opening or closing either the graph panel or the draw panel notifies IsSidePlotPanelOpen, so
    /// a binding to it refreshes when either flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidePlotPanelOpen))]
    private bool _isGraphPanelOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidePlotPanelOpen))]
    private bool _isDrawPanelOpen;

    [ObservableProperty]
    private bool _isGraphUiFocused;

    [ObservableProperty]
    private string _graphStatus;

    [ObservableProperty]
    private GeometryScene _drawScene;

    /// <summary>
    /// One assignment of DrawTool notifies all four per-tool flags, so tool buttons bound to them
    /// update together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDrawPointTool))]
    [NotifyPropertyChangedFor(nameof(IsDrawLineTool))]
    [NotifyPropertyChangedFor(nameof(IsDrawFreehandTool))]
    [NotifyPropertyChangedFor(nameof(IsDrawSelectMoveTool))]
    private DrawTool _drawTool;

    [ObservableProperty]
    private int? _drawSelectedPointIndex;

    /// <summary>
    /// Only the curve index notifies a derived flag; HasDrawSelectedPoint below is a separate
    /// stored field and has to be set on its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDrawSelectedCurve))]
    private int? _drawSelectedCurveIndex;

    [ObservableProperty]
    private string _drawSelectedPointLabel;

    [ObservableProperty]
    private bool _hasDrawSelectedPoint;

    [ObservableProperty]
    private int _editorFocusNonce;

    [ObservableProperty]
    private string _drawStatus;

    [ObservableProperty]
    private bool _isTextLineActive;

    /// <summary>
    /// Starts in Formula mode. Each change notifies every mode flag and ToolbarModeLabel, so a new
    /// mode flag needs its own attribute here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFormulaMode))]
    [NotifyPropertyChangedFor(nameof(IsFormulaBaseMode))]
    [NotifyPropertyChangedFor(nameof(IsFormulaGreekMode))]
    [NotifyPropertyChangedFor(nameof(IsFormulaLogMode))]
    [NotifyPropertyChangedFor(nameof(IsFormulaTrigMode))]
    [NotifyPropertyChangedFor(nameof(IsFormulaAnalysisMode))]
    [NotifyPropertyChangedFor(nameof(IsFormulaSymbolsMode))]
    [NotifyPropertyChangedFor(nameof(IsFormulaLogicMode))]
    [NotifyPropertyChangedFor(nameof(IsFormulaMatrixMode))]
    [NotifyPropertyChangedFor(nameof(IsTextMode))]
    [NotifyPropertyChangedFor(nameof(IsGraphMode))]
    [NotifyPropertyChangedFor(nameof(IsDrawMode))]
    [NotifyPropertyChangedFor(nameof(IsSignChartMode))]
    [NotifyPropertyChangedFor(nameof(IsOcrMode))]
    [NotifyPropertyChangedFor(nameof(ToolbarModeLabel))]
    private EditorToolbarMode _toolbarMode = EditorToolbarMode.Formula;

    /// <summary>
    /// Both toolbar sections start visible.
    /// </summary>
    [ObservableProperty]
    private bool _showToolbarBase = true;

    [ObservableProperty]
    private bool _showToolbarGreek = true;
}
