/*
 * Declares the drawing-tool enum and the state fields of the main view model. The class is
 * declared partial, so its methods can live in other files. Fields marked [ObservableProperty]
 * become public properties through the CommunityToolkit.Mvvm source generator, and those
 * properties raise PropertyChanged when set. NotifyPropertyChangedFor also raises it for the named
 * computed properties, and NotifyCanExecuteChangedFor re-queries a command's CanExecute. The
 * remaining private fields are grouped by name prefix (Graffetta, OCR, autosave, draw, drag,
 * group, sign chart). No logic runs here apart from field initializers, which run before any
 * constructor body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.Core.Editing;
using ElraNex.Core.Help;
using ElraNex.Core.Parsing;
using ElraNex.Core.Plotting;
using ElraNex.App.Services;
using Avalonia.Platform.Storage;
using ElraNex.App.Controls;
using ElraNex.Core.Model;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

/// <summary>
/// Members take implicit values from Select = 0 to Polygon = 6. Inserting or reordering a member
/// renumbers every member after it, which matters wherever a value is cast to int or stored as a
/// number.
/// </summary>
public enum DrawTool
{
    /// <summary>
    /// Select has value 0, so it is also default(DrawTool) and what an unassigned DrawTool field
    /// holds.
    /// </summary>
    Select,
    Point,
    Line,
    InfiniteLine,
    Vector,
    AreaSelect,
    Polygon
}

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// This is a field initializer, so it runs before any constructor body. ToList() copies the
    /// saved templates, so adding or removing entries here does not alter the AppSettingsStore list.
    /// </summary>
    private List<CustomFormulaTemplateEntry> _customTemplates =
        AppSettingsStore.GetCustomFormulaTemplates().ToList();

    [ObservableProperty]
    private FormulaTemplateTopic? _selectedTemplateTopic;

    [ObservableProperty]
    private bool _isTemplatePanelOpen;

    [ObservableProperty]
    private bool _isCustomTemplateTopicSelected;

    [ObservableProperty]
    private bool _hasGraffettaGuide;

    private VisualGuideTarget? _graffettaGuideTarget;
    /// <summary>
    /// This field has no initializer, so it is null until a CancellationTokenSource is assigned.
    /// Any use of it must allow for that null.
    /// </summary>
    private CancellationTokenSource? _graffettaCts;

    private bool _graffettaRuntimeReady;
    private bool _graffettaPreparing;

    [ObservableProperty]
    private bool _isGraffettaOpen;

    /// <summary>
    /// With no initializer this starts at 0.0, below GraffettaFontMin, until something assigns it.
    /// </summary>
    [ObservableProperty]
    private double _graffettaAnswerFontSize;

    /// <summary>
    /// Stepping by GraffettaFontStep from 14 reaches 28 after seven steps, giving eight sizes: 14,
    /// 16, and so on up to 28.
    /// </summary>
    private const double GraffettaFontMin = 14;
    private const double GraffettaFontMax = 28;
    private const double GraffettaFontStep = 2;

    /// <summary>
    /// Each change re-queries AskGraffettaCommand's CanExecute. GraffettaQuestion, IsGraffettaBusy
    /// and IsGraffettaEnabled all carry this attribute, so a control bound to that command
    /// refreshes its enabled state when any of the three changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskGraffettaCommand))]
    private string? _graffettaQuestion;

    [ObservableProperty]
    private string? _graffettaAskedQuestion;

    [ObservableProperty]
    private string? _graffettaAnswer;

    [ObservableProperty]
    private string? _graffettaSectionTitle;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskGraffettaCommand))]
    private bool _isGraffettaBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskGraffettaCommand))]
    private bool _isGraffettaEnabled;

    private readonly FormulaEditor _editor;
    private readonly IGraphBackend _graphBackend;
    private string? _documentPath;
    private bool _suppressDirty;
    private bool _sessionStarted;
    private string? _saveLocationHint;
    private CancellationTokenSource? _ocrEnsureCts;
    private bool _ocrSessionActive;
    /// <summary>
    /// A bool? has three states, so null stays distinct from an explicit false. It starts as null.
    /// </summary>
    private bool? _ocrDownloadConsent;
    private int _trackedActiveLineIndex;
    private int _trackedLineCount;
    private bool _trackedActiveWasFormula;
    private MathDocument? _trackedDocument;
    private bool _autoSaveRunning;
    private bool _autoSaveQueued;
    private bool _editFailedDialogOpen;
    private CancellationTokenSource? _browserDraftSaveCts;
    private bool _browserDraftSaveRunning;

    /// <summary>
    /// This gives the status bar a non-empty starting text before anything else sets it.
    /// </summary>
    [ObservableProperty]
    private string _statusText = "Ready";

    [ObservableProperty]
    private string _latexPreview = "";

    /// <summary>
    /// The generated setter raises PropertyChanged only when the new value differs from the old
    /// one. A bound view therefore reacts only when this counter actually moves, and each revision
    /// counter here starts at 0.
    /// </summary>
    [ObservableProperty]
    private int _revision;

    [ObservableProperty]
    private int _activeLineRevision;

    [ObservableProperty]
    private int _structureRevision;

    /// <summary>
    /// The explicit None sets the starting value. Setting None again later raises no notification
    /// because the value is unchanged.
    /// </summary>
    [ObservableProperty]
    private SheetUpdateKind _lastSheetUpdateKind = SheetUpdateKind.None;

    [ObservableProperty]
    private int _previousActiveLineIndex;

    [ObservableProperty]
    private int _structureLineIndex;

    [ObservableProperty]
    private bool _structureWasInsert;

    [ObservableProperty]
    private int _caretRevision;

    /// <summary>
    /// IsGraphPanelOpen, IsDrawPanelOpen and IsSignChartPanelOpen all notify IsSidePlotPanelOpen,
    /// so that computed flag is re-read when any of the three panels opens or closes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidePlotPanelOpen))]
    private bool _isGraphPanelOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidePlotPanelOpen))]
    private bool _isDrawPanelOpen;

    [ObservableProperty]
    private bool _isDrawFullscreen;

    [ObservableProperty]
    private bool _isGraphUiFocused;

    [ObservableProperty]
    private string? _graphStatus;

    [ObservableProperty]
    private GeometryScene? _drawScene;

    [ObservableProperty]
    private GeometryEndpointPreview? _drawEndpointPreview;

    [ObservableProperty]
    private GeometryAngle? _drawAngleWedgePreview;

    [ObservableProperty]
    private IReadOnlyList<GeometryAngles.AngleWedge>? _drawAngleWedgeGuides;

    [ObservableProperty]
    private bool _drawShowCartesianPlane;

    [ObservableProperty]
    private bool _drawShowAxisNumbers;

    /// <summary>
    /// The seven notified flags match the seven DrawTool members one for one. A new tool member
    /// needs its own Is...Tool property and another attribute line here, or its bound control will
    /// not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDrawSelectTool))]
    [NotifyPropertyChangedFor(nameof(IsDrawAreaSelectTool))]
    [NotifyPropertyChangedFor(nameof(IsDrawPointTool))]
    [NotifyPropertyChangedFor(nameof(IsDrawLineTool))]
    [NotifyPropertyChangedFor(nameof(IsDrawInfiniteLineTool))]
    [NotifyPropertyChangedFor(nameof(IsDrawVectorTool))]
    [NotifyPropertyChangedFor(nameof(IsDrawPolygonTool))]
    private DrawTool _drawTool = DrawTool.Select;

    /// <summary>
    /// This index has no dependent notifications. The delete-point button instead follows
    /// HasDrawSelectedPoint, which carries them.
    /// </summary>
    [ObservableProperty]
    private int? _drawSelectedPointIndex;

    /// <summary>
    /// An int? keeps null distinct from 0, the first curve. Changing it refreshes
    /// HasDrawSelectedCurve and both delete-button visibility flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDrawSelectedCurve))]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawPointButton))]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawCurveBesideLabel))]
    private int? _drawSelectedCurveIndex;

    [ObservableProperty]
    private int? _drawSelectedStrokeIndex;

    /// <summary>
    /// Both the segment index and the vector index notify HasDrawSelectedEdge, so that flag is
    /// re-read whichever kind of edge selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDrawSelectedEdge))]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawCurveBesideLabel))]
    private int? _drawSelectedSegmentIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDrawSelectedEdge))]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawCurveBesideLabel))]
    private int? _drawSelectedVectorIndex;

    /// <summary>
    /// The label kind and the label index both notify HasDrawSelectedLabel. Changing either one on
    /// its own is enough to refresh that flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDrawSelectedLabel))]
    private GeometryLabelTargetKind _drawSelectedLabelKind = GeometryLabelTargetKind.None;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDrawSelectedLabel))]
    private int? _drawSelectedLabelIndex;

    [ObservableProperty]
    private string? _drawSelectedPointLabel;

    /// <summary>
    /// Like the curve index, this notifies ShowDeleteDrawPointButton and
    /// ShowDeleteDrawCurveBesideLabel, so those flags are re-read after either input changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawPointButton))]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawCurveBesideLabel))]
    private bool _hasDrawSelectedPoint;

    [ObservableProperty]
    private string? _drawSelectedEdgeLabel;

    private bool _suppressDrawLabelCommit;
    private bool _drawPointLabelUndoPushed;
    private bool _drawEdgeLabelUndoPushed;
    private bool _drawPointLabelFocusPending;
    private bool _drawEdgeLabelFocusPending;
    private bool _drawCurveLabelUndoPushed;


    /// <summary>
    /// This initializer sets the starting target to None.
    /// </summary>
    private DrawTextTarget _preferredDrawText = DrawTextTarget.None;

    [ObservableProperty]
    private string? _drawSelectionLabel;

    private double _drawPointPressX;
    private double _drawPointPressY;
    /// <summary>
    /// A long holds the press time, so it fits 64-bit tick counters without overflow.
    /// </summary>
    private long _drawPointPressTimestamp;
    private bool _drawPointDragMoved;
    private bool _drawPointMoveUndoPushed;

    /// <summary>
    /// Unlike the const fields at the end of the class, this is a mutable field starting at 6, so
    /// it can be changed at runtime.
    /// </summary>
    private double _drawPointerHitTolerance = 6;

    [ObservableProperty]
    private int _editorFocusNonce;

    [ObservableProperty]
    private string? _drawStatus;

    [ObservableProperty]
    private bool _isTextLineActive;

    /// <summary>
    /// One change here raises notifications for eighteen computed properties: the ten IsFormula...
    /// flags, the text, graph and draw mode flags, the sign chart and OCR mode flags, side-plot
    /// scroll visibility, ShowNewColumnCommand and ToolbarModeLabel. With no initializer the field
    /// holds the EditorToolbarMode value 0 until assigned.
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
    [NotifyPropertyChangedFor(nameof(IsFormulaChemistryMode))]
    [NotifyPropertyChangedFor(nameof(IsFormulaMatrixMode))]
    [NotifyPropertyChangedFor(nameof(IsTextMode))]
    [NotifyPropertyChangedFor(nameof(IsGraphMode))]
    [NotifyPropertyChangedFor(nameof(IsDrawMode))]
    [NotifyPropertyChangedFor(nameof(IsSidePlotScrollContentVisible))]
    [NotifyPropertyChangedFor(nameof(IsSignChartMode))]
    [NotifyPropertyChangedFor(nameof(IsOcrMode))]
    [NotifyPropertyChangedFor(nameof(ShowNewColumnCommand))]
    [NotifyPropertyChangedFor(nameof(ToolbarModeLabel))]
    private EditorToolbarMode _toolbarMode;

    private bool _ocrModePinned;

    /// <summary>
    /// These lists are readonly and built from empty collection expressions. The list objects are
    /// never replaced, and only their contents can change, so any reference to them held elsewhere
    /// stays valid.
    /// </summary>
    private readonly List<GeometryScene> _drawUndoStack = [];
    private readonly List<GeometryScene> _drawRedoStack = [];
    private readonly List<GeometryPoint> _drawPoints = [];
    private readonly List<GeometrySegment> _drawSegments = [];

    private readonly List<GeometryVector> _drawVectors = [];
    private readonly List<GeometryStroke> _drawStrokes = [];
    private readonly List<GeometryFittedCurve> _drawCurves = [];
    /// <summary>
    /// Points are (X, Y) double tuples, stored by value in the list.
    /// </summary>
    private readonly List<(double X, double Y)> _drawPendingStrokePoints = [];
    /// <summary>
    /// Unlike the lists, this field is not readonly, so the whole viewport object can be replaced.
    /// </summary>
    private GraphViewport _drawViewport = new();
    private readonly List<(double X, double Y)> _hiddenIntersections = [];
    private readonly List<GeometryPoint> _parkedAxisIntersections = [];
    private bool _preserveDrawStrokeSelection;
    /// <summary>
    /// Each entry is an array of (X, Y) tuples, so one undo or redo entry can hold several
    /// coordinate pairs at once.
    /// </summary>
    private readonly List<(double X, double Y)[]> _hiddenUndo = [];
    private readonly List<(double X, double Y)[]> _hiddenRedo = [];
    private GeometryPoint? _drawPending;

    private bool _drawOpenEndpointArmed;
    private int _drawOpenEndpointFrameCount;

    private int _dragCurveIndex;
    private bool _keepSelectedCurvePoint;
    private double _dragCurveOriginX;
    private double _dragCurveOriginY;
    /// <summary>
    /// This baseline is nullable and starts as null, so it holds a value only after something
    /// assigns it.
    /// </summary>
    private GeometryFittedCurve? _dragCurveBaseline;
    private List<GeometryPoint>? _dragCurveAttachedBaseline;
    private int _dragStrokeIndex;
    private double _dragStrokeOriginX;
    private double _dragStrokeOriginY;
    private GeometryStroke? _dragStrokeBaseline;
    private int _dragEdgeSegmentIndex;
    private int _dragEdgeVectorIndex;
    private double _dragEdgeOriginX;
    private double _dragEdgeOriginY;
    private double _dragEdgeX1;
    private double _dragEdgeY1;
    private double _dragEdgeX2;
    private double _dragEdgeY2;
    private string? _dragEdgeLabel;
    private int _dragEdgePointIndex1;
    private int _dragEdgePointIndex2;
    private bool _dragEdgeMoved;
    private GeometryLabelTargetKind _dragLabelKind;
    private int _dragLabelIndex;
    private double _dragLabelGrabDx;
    private double _dragLabelGrabDy;
    private bool _dragLabelMoved;
    private bool _dragGeometrySoftSelect;
    private bool _dragGeometrySelectCommitted;
    private bool _dragGeometryMoveUndoPushed;
    private long _dragGeometryPressTimestamp;

    [ObservableProperty]
    private bool _showToolbarBase;

    [ObservableProperty]
    private bool _showToolbarGreek;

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
    private bool _showToolbarChemistry;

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
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    private bool _showLatexPreview;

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
    private bool _isCenterAlign;

    [ObservableProperty]
    private double _selectedTextFontSize;

    [ObservableProperty]
    private string? _selectedTextFontFamily;

    /// <summary>
    /// Changing the zoom also raises PropertyChanged for ZoomPercentLabel, keeping the displayed
    /// percentage in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomPercentLabel))]
    private double _zoomLevel;

    [ObservableProperty]
    private double _sidePlotPanelWidth;

    [ObservableProperty]
    private double _templatePanelWidth;

    [ObservableProperty]
    private bool _showPageGuides;

    [ObservableProperty]
    private double _formulaLineSpacing;

    /// <summary>
    /// WindowTitle is re-read on every change of this flag, so a dirty marker in the title follows
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private bool _isDirty;

    /// <summary>
    /// IsOcrBusy and IsOcrUiLocked both notify IsOcrInteractionBlocked, so that combined flag
    /// updates when either one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOcrInteractionBlocked))]
    private bool _isOcrBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOcrInteractionBlocked))]
    private bool _isOcrUiLocked;

    [ObservableProperty]
    private bool _hasLineSelection;

    private bool _lineSelectionDismissed;

    private EmbeddedGraph? _editingDrawGraph;

    private readonly List<GeometryAngle> _drawAngles = [];

    /// <summary>
    /// These collections start as empty rather than null, so reading Count or enumerating them is
    /// valid before any selection is made.
    /// </summary>
    private IReadOnlyList<int> _drawSelectedAngleIndices = [];
    private int? _drawSelectedAngleIndex;
    private IReadOnlyList<int> _drawSelectedPointIndices = [];
    private IReadOnlyList<int> _drawSelectedSegmentIndices = [];
    private IReadOnlyList<int> _drawSelectedVectorIndices = [];
    private IReadOnlyList<int> _drawSelectedCurveIndices = [];
    private IReadOnlyList<int> _drawSelectedStrokeIndices = [];

    private bool _groupDragActive;
    private bool _groupDragLockAnnounced;
    private double _groupDragOriginX;
    private double _groupDragOriginY;
    /// <summary>
    /// The group-drag baseline and index lists are nullable with no initializer, so each is null
    /// until assigned. Code that reads them must allow for null.
    /// </summary>
    private List<GeometryPoint>? _groupPointBaselines;
    private List<GeometrySegment>? _groupSegmentBaselines;
    private List<GeometryVector>? _groupVectorBaselines;
    private List<GeometryFittedCurve>? _groupCurveBaselines;
    /// <summary>
    /// The inner lists are also nullable, so one entry can be null while the outer list exists.
    /// </summary>
    private List<List<GeometryPoint>?>? _groupCurveAttachedBaselines;
    private List<GeometryStroke>? _groupStrokeBaselines;
    private List<GeometryAngle>? _groupAngleBaselines;
    private List<int>? _groupPointIndices;
    private List<int>? _groupSegmentIndices;
    private List<int>? _groupVectorIndices;
    private List<int>? _groupCurveIndices;
    private List<int>? _groupStrokeIndices;
    private List<int>? _groupAngleIndices;

    private readonly List<GeometryPolygon> _drawPolygons = [];
    private readonly List<(double X, double Y)> _drawPendingPolygonVertices = [];

    /// <summary>
    /// Switching between touch and pointer orientation refreshes eleven layout flags at once,
    /// including the math keyboard modes and ShowEditorChromeRows.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowMathKeyboardHost))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardFull))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardSystemBar))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardHandle))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private bool _isTouchOriented;

    /// <summary>
    /// Width and height carry identical notification lists. A resize that changes only one of them
    /// still refreshes IsTabletLayout, IsLandscapeLayout and the other seven layout flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabletLayout))]
    [NotifyPropertyChangedFor(nameof(IsLandscapeLayout))]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private double _viewportWidth;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabletLayout))]
    [NotifyPropertyChangedFor(nameof(IsLandscapeLayout))]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private double _viewportHeight;

    [ObservableProperty]
    private double _safeAreaBottom;

    /// <summary>
    /// MathKeyboardOpen and MathKeyboardSystemBar notify the same twelve properties, including
    /// MathKeyboardMode. A computed property that depends on both needs an attribute on each field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowMathKeyboardHost))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardFull))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardSystemBar))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardHandle))]
    [NotifyPropertyChangedFor(nameof(MathKeyboardMode))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private bool _mathKeyboardOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowMathKeyboardHost))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardFull))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardSystemBar))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardHandle))]
    [NotifyPropertyChangedFor(nameof(MathKeyboardMode))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private bool _mathKeyboardSystemBar;

    /// <summary>
    /// The handle flag refreshes only ShowMathKeyboardHost, IsMathKeyboardHandle and
    /// MathKeyboardMode. It leaves the symbol-bar and header flags alone.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMathKeyboardHost))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardHandle))]
    [NotifyPropertyChangedFor(nameof(MathKeyboardMode))]
    private bool _mathKeyboardHandleVisible;

    /// <summary>
    /// The keyboard starts on the Digits page.
    /// </summary>
    [ObservableProperty]
    private MathKeyboardPage _mathKeyboardPage = MathKeyboardPage.Digits;

    private bool _phoneTemplatePanelClosed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    private bool _isFormulaSymbolPopupOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidePlotPanelOpen))]
    private bool _isSignChartPanelOpen;

    [ObservableProperty]
    private SignChartScene? _signChartScene;

    /// <summary>
    /// The three Is...Tool flags cover the three sign-chart tools, and AddColumn is the starting
    /// tool.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignChartAddColumnTool))]
    [NotifyPropertyChangedFor(nameof(IsSignChartSelectMoveTool))]
    [NotifyPropertyChangedFor(nameof(IsSignChartLabelTool))]
    private SignChartTool _signChartTool = SignChartTool.AddColumn;

    [ObservableProperty]
    private string? _signChartStatus;

    [ObservableProperty]
    private string? _signChartEditLabel;

    private readonly List<SignChartScene> _signChartUndoStack = [];
    private EmbeddedGraph? _editingSignChartGraph;
    /// <summary>
    /// Both this string and _editingSignChartGraph are nullable and start as null.
    /// </summary>
    private string? _editingSignChartJson;
    /// <summary>
    /// An int? keeps null distinct from index 0.
    /// </summary>
    private int? _signChartDragZeroIndex;
    /// <summary>
    /// This start coordinate is a float, unlike the double coordinates used by the drawing fields.
    /// </summary>
    private float _signChartDragStartX;
    private bool _signChartDragMoved;
    private bool _signChartDragUndoPushed;
    private bool _signChartLabelFocusPending;

    /// <summary>
    /// As a const, this value is fixed at compile time and cannot be changed at runtime, unlike
    /// _drawPointerHitTolerance.
    /// </summary>
    private const double LegacyIntersectionLabelBind = 0.35;

    /// <summary>
    /// This is also a compile-time constant, so changing it affects every use within the class at
    /// once.
    /// </summary>
    private const double OnCurveTolerance = 0.12;
}
