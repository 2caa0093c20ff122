/*
 * Holds the bindable state of the editor toolbar and the drawing surface: the toolbar mode, the
 * active draw tool, the selected point, curve, stroke, segment, vector and label, the label and
 * status texts, and the angle wedge guides. CommunityToolkit.Mvvm generates a public property for
 * each field, and its setter raises PropertyChanged only when the new value differs. Each
 * NotifyPropertyChangedFor entry also raises PropertyChanged for a derived property, so views
 * bound to that property re-read it.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Every mode flag and the toolbar label are notified from this one field, so a new property
    /// that depends on the mode needs its own entry here or its bindings will not refresh.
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
    private EditorToolbarMode _toolbarMode = EditorToolbarMode.Text;
    [ObservableProperty] private bool _showToolbarBase;

    [ObservableProperty]
    private bool _isTextLineActive;

    [ObservableProperty] private bool _drawShowCartesianPlane;
    [ObservableProperty] private bool _drawShowAxisNumbers;
    /// <summary>
    /// Starts on Select, and each IsDraw...Tool flag is re-notified whenever the tool changes.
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
    /// Only this property itself is notified; HasDrawSelectedPoint is a separate field that nothing
    /// in this file updates from this index.
    /// </summary>
    [ObservableProperty]
    private int? _drawSelectedPointIndex;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDrawSelectedCurve))]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawPointButton))]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawCurveBesideLabel))]
    private int? _drawSelectedCurveIndex;
    /// <summary>
    /// Nothing depends on this index, so only its own property is notified.
    /// </summary>
    [ObservableProperty]
    private int? _drawSelectedStrokeIndex;

    /// <summary>
    /// Segment and vector selection both feed HasDrawSelectedEdge, so changing either one refreshes
    /// it.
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
    /// Kind and index both notify HasDrawSelectedLabel, so a change to either refreshes it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDrawSelectedLabel))]
    private ElraNex.Core.Plotting.GeometryLabelTargetKind _drawSelectedLabelKind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDrawSelectedLabel))]
    private int? _drawSelectedLabelIndex;

    [ObservableProperty]
    private string _drawSelectedPointLabel = "";

    /// <summary>
    /// This flag feeds the visibility of both delete buttons.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawPointButton))]
    [NotifyPropertyChangedFor(nameof(ShowDeleteDrawCurveBesideLabel))]
    private bool _hasDrawSelectedPoint;

    [ObservableProperty]
    private string _drawSelectedEdgeLabel = "";

    [ObservableProperty] private string _drawSelectionLabel = "";

    [ObservableProperty] private int _editorFocusNonce;

    [ObservableProperty]
    private string _drawStatus = "";

    [ObservableProperty] private IReadOnlyList<ElraNex.Core.Plotting.GeometryAngles.AngleWedge>? _drawAngleWedgeGuides;
}
