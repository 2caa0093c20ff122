/*
 * Renders a GeometryScene into a padded plot rectangle and turns pointer, wheel, key and
 * double-tap input into bubbling routed events. The control never edits the scene. Handlers of the
 * *Started events claim an item by writing its index back, later moves and the release report math
 * positions for that item, and pans and zooms go out as proposed viewports. Each screen-to-math
 * conversion repeats Render's viewport steps (y defaults, ExpandViewportToFill, GetPlotRect), so
 * hit tests match the drawing. Gesture state lives in fields that the press sets, moves read, and
 * the release or a capture loss clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ElraNex.Core.Plotting;
using ElraNex.App.ViewModels;

namespace ElraNex.App.Controls;

public sealed partial class GeometryDrawControl : Control
{
    /// <summary>
    /// Paddings between the control bounds and the plot area, used by ExpandViewportToFill and
    /// GetPlotRect.
    /// </summary>
    public const double PlotPadLeft = 36d;
    public const double PlotPadTop = 12d;
    public const double PlotPadRight = 12d;
    public const double PlotPadBottom = 36d;

    /// <summary>
    /// Ink passed to DrawLabelFormulaImages whenever a label is drawn or measured as a formula
    /// image, so measuring and drawing ask for the same image.
    /// </summary>
    private static readonly Color LabelInk = Color.Parse("#2F4A6E");

    /// <summary>
    /// Bold, like the typefaces built in DrawPoints, DrawStrokeLabels and DrawAnchoredLabels, so a
    /// plain-text label measured here gets the width and height it is drawn with.
    /// </summary>
    private static readonly Typeface LabelTypeface = new(
        "Segoe UI, Ubuntu, sans-serif",
        FontStyle.Normal,
        FontWeight.Bold);

    /// <summary>
    /// Returns the size a label takes when drawn: the formula image's size when
    /// DrawLabelFormulaImages yields one for this text and font size, otherwise the size of the
    /// fallback plain text. It is handed to GeometryLabelPlacement as the measuring callback and
    /// used by the label-origin code. It must make the same formula-or-text choice as the drawing
    /// methods, or hit boxes and drawn labels drift apart.
    /// </summary>
    private static (double Width, double Height) MeasureDrawnLabel(string text, double fontSizePx)
    {
        var formula = DrawLabelFormulaImages.TryGet(text, fontSizePx, LabelInk);
        if (formula is not null)
        {
            return (formula.Width, formula.Height);
        }

        // The black brush is only for measuring, since the brush does not change the measured
        // size.
        var ft = new FormattedText(
            GeometryLabelText.FallbackText(text),
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            LabelTypeface,
            fontSizePx,
            Brushes.Black);
        return (ft.Width, ft.Height);
    }

    /// <summary>
    /// The scene to draw and hit test. When it is null, drawing and coordinate conversion use
    /// GeometryScene.Empty, and the hit tests that read Scene directly report nothing.
    /// </summary>
    public static readonly StyledProperty<GeometryScene?> SceneProperty =
        AvaloniaProperty.Register<GeometryDrawControl, GeometryScene?>(nameof(Scene));

    /// <summary>
    /// The current tool, Select by default. It decides whether a press can drag labels or starts a
    /// marquee, whether an unmoved press on empty canvas becomes a PointClicked, and which cursor
    /// shows.
    /// </summary>
    public static readonly StyledProperty<DrawTool> ActiveToolProperty =
        AvaloniaProperty.Register<GeometryDrawControl, DrawTool>(nameof(ActiveTool), DrawTool.Select);

    /// <summary>
    /// Scalar selection for points. Each scalar has a matching list property, and IsIndexSelected
    /// lets a non-empty list override the scalar completely.
    /// </summary>
    public static readonly StyledProperty<int?> SelectedPointIndexProperty =
        AvaloniaProperty.Register<GeometryDrawControl, int?>(nameof(SelectedPointIndex));

    public static readonly StyledProperty<int?> SelectedCurveIndexProperty =
        AvaloniaProperty.Register<GeometryDrawControl, int?>(nameof(SelectedCurveIndex));

    public static readonly StyledProperty<int?> SelectedStrokeIndexProperty =
        AvaloniaProperty.Register<GeometryDrawControl, int?>(nameof(SelectedStrokeIndex));

    public static readonly StyledProperty<int?> SelectedSegmentIndexProperty =
        AvaloniaProperty.Register<GeometryDrawControl, int?>(nameof(SelectedSegmentIndex));

    public static readonly StyledProperty<int?> SelectedVectorIndexProperty =
        AvaloniaProperty.Register<GeometryDrawControl, int?>(nameof(SelectedVectorIndex));

    /// <summary>
    /// Together with SelectedLabelIndex this picks the label drawn with a highlight box. Kind and
    /// index must both match.
    /// </summary>
    public static readonly StyledProperty<GeometryLabelTargetKind> SelectedLabelKindProperty =
        AvaloniaProperty.Register<GeometryDrawControl, GeometryLabelTargetKind>(nameof(SelectedLabelKind));

    public static readonly StyledProperty<int?> SelectedLabelIndexProperty =
        AvaloniaProperty.Register<GeometryDrawControl, int?>(nameof(SelectedLabelIndex));

    /// <summary>
    /// Multi-selection lists. A non-empty list replaces the matching scalar when highlights are
    /// decided, and HasGroupedDrawSelection adds up the counts of these lists.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<int>?> SelectedPointIndicesProperty =
        AvaloniaProperty.Register<GeometryDrawControl, IReadOnlyList<int>?>(nameof(SelectedPointIndices));

    public static readonly StyledProperty<IReadOnlyList<int>?> SelectedCurveIndicesProperty =
        AvaloniaProperty.Register<GeometryDrawControl, IReadOnlyList<int>?>(nameof(SelectedCurveIndices));

    public static readonly StyledProperty<IReadOnlyList<int>?> SelectedStrokeIndicesProperty =
        AvaloniaProperty.Register<GeometryDrawControl, IReadOnlyList<int>?>(nameof(SelectedStrokeIndices));

    public static readonly StyledProperty<IReadOnlyList<int>?> SelectedSegmentIndicesProperty =
        AvaloniaProperty.Register<GeometryDrawControl, IReadOnlyList<int>?>(nameof(SelectedSegmentIndices));

    public static readonly StyledProperty<IReadOnlyList<int>?> SelectedVectorIndicesProperty =
        AvaloniaProperty.Register<GeometryDrawControl, IReadOnlyList<int>?>(nameof(SelectedVectorIndices));

    public static readonly StyledProperty<int?> SelectedAngleIndexProperty =
        AvaloniaProperty.Register<GeometryDrawControl, int?>(nameof(SelectedAngleIndex));

    public static readonly StyledProperty<IReadOnlyList<int>?> SelectedAngleIndicesProperty =
        AvaloniaProperty.Register<GeometryDrawControl, IReadOnlyList<int>?>(nameof(SelectedAngleIndices));

    /// <summary>
    /// Live end of an item being drawn. It is drawn only while the scene also has a PendingPoint,
    /// and DrawLiveEndpoint draws nothing when the two coincide.
    /// </summary>
    public static readonly StyledProperty<GeometryEndpointPreview?> EndpointPreviewProperty =
        AvaloniaProperty.Register<GeometryDrawControl, GeometryEndpointPreview?>(nameof(EndpointPreview));

    /// <summary>
    /// An angle shown before it is created. It is drawn dashed after the scene angles, and a wedge
    /// guide covering the same sector skips its own fill so the two shapes do not stack.
    /// </summary>
    public static readonly StyledProperty<GeometryAngle?> AnglePreviewProperty =
        AvaloniaProperty.Register<GeometryDrawControl, GeometryAngle?>(nameof(AnglePreview));

    /// <summary>
    /// Candidate angle wedges drawn as faint numbered guides. Wedges that already match an angle in
    /// the scene are left out.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<GeometryAngles.AngleWedge>?> AngleWedgeGuidesProperty =
        AvaloniaProperty.Register<GeometryDrawControl, IReadOnlyList<GeometryAngles.AngleWedge>?>(nameof(AngleWedgeGuides));

    /// <summary>
    /// Toggles the two axis lines and their x and y letters. When on, grid lines that IsOrigin
    /// reports are skipped, because the axis is drawn there.
    /// </summary>
    public static readonly StyledProperty<bool> ShowCartesianPlaneProperty =
        AvaloniaProperty.Register<GeometryDrawControl, bool>(nameof(ShowCartesianPlane));

    /// <summary>
    /// Toggles the numbers on major grid lines and the 0 at the origin.
    /// </summary>
    public static readonly StyledProperty<bool> ShowAxisNumbersProperty =
        AvaloniaProperty.Register<GeometryDrawControl, bool>(nameof(ShowAxisNumbers));

    /// <summary>
    /// Every routed event of this control bubbles, so a parent view can handle them without
    /// subscribing to the control. PointClicked carries the math position of an unmoved
    /// empty-canvas press made with a drawing tool.
    /// </summary>
    public static readonly RoutedEvent<GeometryPointClickedEventArgs> PointClickedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryPointClickedEventArgs>(
            nameof(PointClicked), RoutingStrategies.Bubble);

    /// <summary>
    /// Raised on press with PointIndex -1, or with the selected point's index when a selection is
    /// moved. A handler claims a point by writing a non-negative PointIndex back, and that index
    /// then keys PointMoving and PointMoveCompleted until release.
    /// </summary>
    public static readonly RoutedEvent<GeometryDrawPointMoveEventArgs> PointMoveStartedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawPointMoveEventArgs>(
            nameof(PointMoveStarted), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawPointMoveEventArgs> PointMovingEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawPointMoveEventArgs>(
            nameof(PointMoving), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawPointMoveEventArgs> PointMoveCompletedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawPointMoveEventArgs>(
            nameof(PointMoveCompleted), RoutingStrategies.Bubble);

    /// <summary>
    /// Label events carry kind and index. The Started args also carry the label origin, and a
    /// handler can refuse the drag by setting Kind to None or Index below zero.
    /// </summary>
    public static readonly RoutedEvent<GeometryDrawLabelMoveEventArgs> LabelMoveStartedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawLabelMoveEventArgs>(
            nameof(LabelMoveStarted), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawLabelMoveEventArgs> LabelMovingEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawLabelMoveEventArgs>(
            nameof(LabelMoving), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawLabelMoveEventArgs> LabelMoveCompletedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawLabelMoveEventArgs>(
            nameof(LabelMoveCompleted), RoutingStrategies.Bubble);

    /// <summary>
    /// Raised by a double tap on a label. It reuses the label-move args for kind, index and
    /// position.
    /// </summary>
    public static readonly RoutedEvent<GeometryDrawLabelMoveEventArgs> LabelResetRequestedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawLabelMoveEventArgs>(
            nameof(LabelResetRequested), RoutingStrategies.Bubble);

    /// <summary>
    /// Raised when a press picks an angle. Nothing is captured for it, so the release that follows
    /// is ignored.
    /// </summary>
    public static readonly RoutedEvent<GeometryDrawAngleEventArgs> AngleClickedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawAngleEventArgs>(
            nameof(AngleClicked), RoutingStrategies.Bubble);

    /// <summary>
    /// Edge events cover both segments and vectors. A handler writes SegmentIndex or VectorIndex
    /// into the Started args, and the moving and completed events send the claimed pair back.
    /// </summary>
    public static readonly RoutedEvent<GeometryDrawEdgeMoveEventArgs> EdgeMoveStartedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawEdgeMoveEventArgs>(
            nameof(EdgeMoveStarted), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawEdgeMoveEventArgs> EdgeMovingEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawEdgeMoveEventArgs>(
            nameof(EdgeMoving), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawEdgeMoveEventArgs> EdgeMoveCompletedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawEdgeMoveEventArgs>(
            nameof(EdgeMoveCompleted), RoutingStrategies.Bubble);

    /// <summary>
    /// Curve moves follow the same claim pattern, with the handler writing CurveIndex.
    /// </summary>
    public static readonly RoutedEvent<GeometryDrawCurveMoveEventArgs> CurveMoveStartedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawCurveMoveEventArgs>(
            nameof(CurveMoveStarted), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawCurveMoveEventArgs> CurveMovingEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawCurveMoveEventArgs>(
            nameof(CurveMoving), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawCurveMoveEventArgs> CurveMoveCompletedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawCurveMoveEventArgs>(
            nameof(CurveMoveCompleted), RoutingStrategies.Bubble);

    /// <summary>
    /// Stroke moves follow the same claim pattern, with the handler writing StrokeIndex.
    /// </summary>
    public static readonly RoutedEvent<GeometryDrawStrokeMoveEventArgs> StrokeMoveStartedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawStrokeMoveEventArgs>(
            nameof(StrokeMoveStarted), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawStrokeMoveEventArgs> StrokeMovingEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawStrokeMoveEventArgs>(
            nameof(StrokeMoving), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<GeometryDrawStrokeMoveEventArgs> StrokeMoveCompletedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawStrokeMoveEventArgs>(
            nameof(StrokeMoveCompleted), RoutingStrategies.Bubble);

    /// <summary>
    /// Carries a proposed viewport from a wheel zoom or a pan. The control applies nothing itself
    /// and shows the change only once Scene arrives with the new viewport.
    /// </summary>
    public static readonly RoutedEvent<GeometryDrawViewportChangedEventArgs> ViewportChangedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryDrawViewportChangedEventArgs>(
            nameof(ViewportChanged), RoutingStrategies.Bubble);

    /// <summary>
    /// Sent with the hover position while no gesture holds capture, during an empty-canvas press
    /// with a drawing tool, and forced when the pointer leaves. It reuses the point-click args.
    /// </summary>
    public static readonly RoutedEvent<GeometryPointClickedEventArgs> EndpointHoverEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryPointClickedEventArgs>(
            nameof(EndpointHover), RoutingStrategies.Bubble);

    /// <summary>
    /// Marquee and click-select results: a rectangle in math units, whether to add to the
    /// selection, and a click flag for zero-size selections.
    /// </summary>
    public static readonly RoutedEvent<GeometryAreaSelectEventArgs> AreaSelectCompletedEvent =
        RoutedEvent.Register<GeometryDrawControl, GeometryAreaSelectEventArgs>(
            nameof(AreaSelectCompleted), RoutingStrategies.Bubble);

    /// <summary>
    /// Zoom multiplier for one full wheel notch. OnPointerWheelChanged shows how it is applied.
    /// </summary>
    private const double WheelZoomFactor = 1.1;
    /// <summary>
    /// How long a touch press must wait, without moving 18 px, before its release opens the context
    /// menu instead of drawing.
    /// </summary>
    private const double TouchContextHoldMs = 500;

    /// <summary>
    /// -1 means nothing of that kind is being dragged. A label drag counts as active only when the
    /// kind is not None and the index is 0 or more.
    /// </summary>
    private int _dragPointIndex = -1;
    private int _dragCurveIndex = -1;
    private int _dragSegmentIndex = -1;
    private int _dragVectorIndex = -1;
    private int _dragStrokeIndex = -1;
    private GeometryLabelTargetKind _dragLabelKind = GeometryLabelTargetKind.None;
    private int _dragLabelIndex = -1;
    /// <summary>
    /// Index of a curve or stroke drawn with an extra translucent halo while pressed, or -1 for
    /// none. It is set at press time and cleared on release or capture loss.
    /// </summary>
    private int _pressHighlightCurveIndex = -1;
    private int _pressHighlightStrokeIndex = -1;
    /// <summary>
    /// True while a marquee is drawn with the area-select tool. Its screen corners feed
    /// DrawAreaSelectRectangle, and its math corners feed AreaSelectCompleted.
    /// </summary>
    private bool _areaSelectActive;
    /// <summary>
    /// Shift state at press time. The touch flag below is set when a touch press starts a marquee
    /// while something is already selected.
    /// </summary>
    private bool _areaSelectAddToSelection;
    private bool _areaSelectTouchExtend;
    private Point _areaSelectStartScreen;
    private Point _areaSelectEndScreen;
    private double _areaSelectStartMathX;
    private double _areaSelectStartMathY;
    private double _areaSelectEndMathX;
    private double _areaSelectEndMathY;
    /// <summary>
    /// Empty-canvas press state. _panActive lasts from press to release, _panMoved is set once
    /// movement passes the pan threshold, and _pendingEmptyToolClick marks that an unmoved release
    /// becomes a PointClicked.
    /// </summary>
    private bool _panActive;
    private bool _panMoved;
    private bool _pendingEmptyToolClick;
    /// <summary>
    /// Viewport at pan start. Pan positions are converted against this fixed viewport, not the
    /// scene's updated one, so each move is measured from the same reference.
    /// </summary>
    private GraphViewport _panOriginViewport = new(-10, 10, -10, 10);
    private double _panStartMathX;
    private double _panStartMathY;
    private Point _panStartScreen;
    /// <summary>
    /// The pointer captured for the current gesture, or null when no gesture runs. Move and release
    /// events from any other pointer are ignored.
    /// </summary>
    private IPointer? _capturePointer;
    /// <summary>
    /// Last in-plot math position of the gesture. A release outside the plot cannot be converted
    /// and uses this position.
    /// </summary>
    private double _lastDragMathX;
    private double _lastDragMathY;
    /// <summary>
    /// Hit tolerance from the last successful conversion. A release outside the plot reuses it.
    /// </summary>
    private double _lastHitTolerance = 0.5;
    private bool _hasLastDragMath;
    /// <summary>
    /// Cursor state: whether the pointer is over something selectable, and whether it is inside the
    /// plot. Both are cleared on exit and recomputed by UpdateHoverCursor.
    /// </summary>
    private bool _hoverOverSelectable;
    private bool _pointerInPlot;
    private bool _endpointHovering;
    /// <summary>
    /// Touch hold state. Pending lasts from press until release, enough movement or capture loss,
    /// and Armed is set once the timer fires. The press position and modifiers are kept so the
    /// gesture can later start where the finger went down.
    /// </summary>
    private DispatcherTimer? _touchHoldTimer;
    private IPointer? _touchHoldPointer;
    private Point _touchHoldScreen;
    private KeyModifiers _touchHoldModifiers;
    private bool _touchHoldPending;
    private bool _touchHoldArmed;
    /// <summary>
    /// Set through SetDrawMenuBlocksGestures. While it is true, left presses are swallowed.
    /// </summary>
    private bool _drawMenuBlocksGestures;
    /// <summary>
    /// Position of an armed hold, read once by TryConsumeTouchContextPoint.
    /// </summary>
    private Point? _touchContextPoint;

    /// <summary>
    /// Shared cursors. GrabbingCursor is the DragMove cursor, the same shape UpdateCursor shows
    /// during a pan.
    /// </summary>
    private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor GrabbingCursor = new(StandardCursorType.DragMove);
    /// <summary>
    /// Created lazily by PencilCursor and then shared by all instances.
    /// </summary>
    private static Cursor? _pencilCursor;

    /// <summary>
    /// Screen radius for point hits. GeometryDrawTouchRules gets true only on a limited host that
    /// is touch-oriented. TryGetMathPoint turns this radius into the math tolerance every hit test
    /// uses.
    /// </summary>
    private double EffectivePointHitRadiusPx =>
        GeometryDrawTouchRules.PointHitRadiusPx(
            AppHost.IsLimitedHost && AppHost.IsTouchOriented);

    /// <summary>
    /// Sets up, for every instance, the render invalidation and cursor resets that follow property
    /// changes.
    /// </summary>
    static GeometryDrawControl()
    {
        // A change to any of these properties schedules a new Render, because the control keeps no
        // cached drawing of its own.
        AffectsRender<GeometryDrawControl>(
            SceneProperty,
            SelectedPointIndexProperty,
            SelectedCurveIndexProperty,
            SelectedStrokeIndexProperty,
            SelectedSegmentIndexProperty,
            SelectedVectorIndexProperty,
            SelectedLabelKindProperty,
            SelectedLabelIndexProperty,
            SelectedPointIndicesProperty,
            SelectedCurveIndicesProperty,
            SelectedStrokeIndicesProperty,
            SelectedSegmentIndicesProperty,
            SelectedVectorIndicesProperty,
            SelectedAngleIndexProperty,
            SelectedAngleIndicesProperty,
            ActiveToolProperty,
            EndpointPreviewProperty,
            AnglePreviewProperty,
            AngleWedgeGuidesProperty,
            ShowCartesianPlaneProperty,
            ShowAxisNumbersProperty);

        // A tool change clears the hover flag. What counts as selectable depends on the tool
        // (labels only with the select tool), so the cursor is recomputed.
        ActiveToolProperty.Changed.AddClassHandler<GeometryDrawControl>(static (c, _) =>
        {
            c._hoverOverSelectable = false;
            c.UpdateCursor();
        });

        // A new scene can move or remove what was under the pointer, so a stale hand cursor is
        // dropped. When the flag is already clear nothing happens, which avoids a cursor update on
        // every scene change.
        SceneProperty.Changed.AddClassHandler<GeometryDrawControl>(static (c, _) =>
        {
            if (!c._hoverOverSelectable)
            {
                return;
            }

            c._hoverOverSelectable = false;
            c.UpdateCursor();
        });
    }

    /// <summary>
    /// Focusable lets the control receive the Escape key that cancels a marquee.
    /// </summary>
    public GeometryDrawControl()
    {
        Focusable = true;
        UpdateCursor();
    }

    /// <summary>
    /// Escape acts only during a marquee. It drops the rectangle without raising
    /// AreaSelectCompleted, releases capture and marks the key handled. Other keys, and Escape
    /// outside a marquee, pass on untouched.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape || !_areaSelectActive)
        {
            return;
        }

        CancelAreaSelectMarquee(invalidate: true);
        EndPointerCapture();
        UpdateCursor();
        e.Handled = true;
    }

    public GeometryScene? Scene { get => GetValue(SceneProperty); set => SetValue(SceneProperty, value); }

    public DrawTool ActiveTool { get => GetValue(ActiveToolProperty); set => SetValue(ActiveToolProperty, value); }

    public int? SelectedPointIndex { get => GetValue(SelectedPointIndexProperty); set => SetValue(SelectedPointIndexProperty, value); }

    public int? SelectedCurveIndex { get => GetValue(SelectedCurveIndexProperty); set => SetValue(SelectedCurveIndexProperty, value); }

    public int? SelectedStrokeIndex { get => GetValue(SelectedStrokeIndexProperty); set => SetValue(SelectedStrokeIndexProperty, value); }

    public int? SelectedSegmentIndex { get => GetValue(SelectedSegmentIndexProperty); set => SetValue(SelectedSegmentIndexProperty, value); }

    public int? SelectedVectorIndex { get => GetValue(SelectedVectorIndexProperty); set => SetValue(SelectedVectorIndexProperty, value); }

    public GeometryLabelTargetKind SelectedLabelKind { get => GetValue(SelectedLabelKindProperty); set => SetValue(SelectedLabelKindProperty, value); }

    public int? SelectedLabelIndex { get => GetValue(SelectedLabelIndexProperty); set => SetValue(SelectedLabelIndexProperty, value); }

    public IReadOnlyList<int>? SelectedPointIndices
    {
        get => GetValue(SelectedPointIndicesProperty);
        set => SetValue(SelectedPointIndicesProperty, value);
    }

    public IReadOnlyList<int>? SelectedCurveIndices
    {
        get => GetValue(SelectedCurveIndicesProperty);
        set => SetValue(SelectedCurveIndicesProperty, value);
    }

    public IReadOnlyList<int>? SelectedStrokeIndices
    {
        get => GetValue(SelectedStrokeIndicesProperty);
        set => SetValue(SelectedStrokeIndicesProperty, value);
    }

    public IReadOnlyList<int>? SelectedSegmentIndices
    {
        get => GetValue(SelectedSegmentIndicesProperty);
        set => SetValue(SelectedSegmentIndicesProperty, value);
    }

    public IReadOnlyList<int>? SelectedVectorIndices
    {
        get => GetValue(SelectedVectorIndicesProperty);
        set => SetValue(SelectedVectorIndicesProperty, value);
    }

    public int? SelectedAngleIndex { get => GetValue(SelectedAngleIndexProperty); set => SetValue(SelectedAngleIndexProperty, value); }

    public IReadOnlyList<int>? SelectedAngleIndices
    {
        get => GetValue(SelectedAngleIndicesProperty);
        set => SetValue(SelectedAngleIndicesProperty, value);
    }

    public GeometryEndpointPreview? EndpointPreview
    {
        get => GetValue(EndpointPreviewProperty);
        set => SetValue(EndpointPreviewProperty, value);
    }

    public GeometryAngle? AnglePreview
    {
        get => GetValue(AnglePreviewProperty);
        set => SetValue(AnglePreviewProperty, value);
    }

    public IReadOnlyList<GeometryAngles.AngleWedge>? AngleWedgeGuides
    {
        get => GetValue(AngleWedgeGuidesProperty);
        set => SetValue(AngleWedgeGuidesProperty, value);
    }

    public bool ShowCartesianPlane
    {
        get => GetValue(ShowCartesianPlaneProperty);
        set => SetValue(ShowCartesianPlaneProperty, value);
    }

    public bool ShowAxisNumbers
    {
        get => GetValue(ShowAxisNumbersProperty);
        set => SetValue(ShowAxisNumbersProperty, value);
    }

    /// <summary>
    /// These wrappers only attach handlers to the routed events above. Raising happens in the
    /// pointer and double-tap methods.
    /// </summary>
    public event EventHandler<GeometryPointClickedEventArgs> PointClicked
    {
        add => AddHandler(PointClickedEvent, value);
        remove => RemoveHandler(PointClickedEvent, value);
    }

    public event EventHandler<GeometryPointClickedEventArgs> EndpointHover
    {
        add => AddHandler(EndpointHoverEvent, value);
        remove => RemoveHandler(EndpointHoverEvent, value);
    }

    public event EventHandler<GeometryAreaSelectEventArgs> AreaSelectCompleted
    {
        add => AddHandler(AreaSelectCompletedEvent, value);
        remove => RemoveHandler(AreaSelectCompletedEvent, value);
    }

    public event EventHandler<GeometryDrawPointMoveEventArgs> PointMoveStarted
    {
        add => AddHandler(PointMoveStartedEvent, value);
        remove => RemoveHandler(PointMoveStartedEvent, value);
    }

    public event EventHandler<GeometryDrawPointMoveEventArgs> PointMoving
    {
        add => AddHandler(PointMovingEvent, value);
        remove => RemoveHandler(PointMovingEvent, value);
    }

    public event EventHandler<GeometryDrawPointMoveEventArgs> PointMoveCompleted
    {
        add => AddHandler(PointMoveCompletedEvent, value);
        remove => RemoveHandler(PointMoveCompletedEvent, value);
    }

    public event EventHandler<GeometryDrawLabelMoveEventArgs> LabelMoveStarted
    {
        add => AddHandler(LabelMoveStartedEvent, value);
        remove => RemoveHandler(LabelMoveStartedEvent, value);
    }

    public event EventHandler<GeometryDrawLabelMoveEventArgs> LabelMoving
    {
        add => AddHandler(LabelMovingEvent, value);
        remove => RemoveHandler(LabelMovingEvent, value);
    }

    public event EventHandler<GeometryDrawLabelMoveEventArgs> LabelMoveCompleted
    {
        add => AddHandler(LabelMoveCompletedEvent, value);
        remove => RemoveHandler(LabelMoveCompletedEvent, value);
    }

    public event EventHandler<GeometryDrawLabelMoveEventArgs> LabelResetRequested
    {
        add => AddHandler(LabelResetRequestedEvent, value);
        remove => RemoveHandler(LabelResetRequestedEvent, value);
    }

    public event EventHandler<GeometryDrawAngleEventArgs> AngleClicked
    {
        add => AddHandler(AngleClickedEvent, value);
        remove => RemoveHandler(AngleClickedEvent, value);
    }

    public event EventHandler<GeometryDrawEdgeMoveEventArgs> EdgeMoveStarted
    {
        add => AddHandler(EdgeMoveStartedEvent, value);
        remove => RemoveHandler(EdgeMoveStartedEvent, value);
    }

    public event EventHandler<GeometryDrawEdgeMoveEventArgs> EdgeMoving
    {
        add => AddHandler(EdgeMovingEvent, value);
        remove => RemoveHandler(EdgeMovingEvent, value);
    }

    public event EventHandler<GeometryDrawEdgeMoveEventArgs> EdgeMoveCompleted
    {
        add => AddHandler(EdgeMoveCompletedEvent, value);
        remove => RemoveHandler(EdgeMoveCompletedEvent, value);
    }

    public event EventHandler<GeometryDrawCurveMoveEventArgs> CurveMoveStarted
    {
        add => AddHandler(CurveMoveStartedEvent, value);
        remove => RemoveHandler(CurveMoveStartedEvent, value);
    }

    public event EventHandler<GeometryDrawCurveMoveEventArgs> CurveMoving
    {
        add => AddHandler(CurveMovingEvent, value);
        remove => RemoveHandler(CurveMovingEvent, value);
    }

    public event EventHandler<GeometryDrawCurveMoveEventArgs> CurveMoveCompleted
    {
        add => AddHandler(CurveMoveCompletedEvent, value);
        remove => RemoveHandler(CurveMoveCompletedEvent, value);
    }

    public event EventHandler<GeometryDrawStrokeMoveEventArgs> StrokeMoveStarted
    {
        add => AddHandler(StrokeMoveStartedEvent, value);
        remove => RemoveHandler(StrokeMoveStartedEvent, value);
    }

    public event EventHandler<GeometryDrawStrokeMoveEventArgs> StrokeMoving
    {
        add => AddHandler(StrokeMovingEvent, value);
        remove => RemoveHandler(StrokeMovingEvent, value);
    }

    public event EventHandler<GeometryDrawStrokeMoveEventArgs> StrokeMoveCompleted
    {
        add => AddHandler(StrokeMoveCompletedEvent, value);
        remove => RemoveHandler(StrokeMoveCompletedEvent, value);
    }

    public event EventHandler<GeometryDrawViewportChangedEventArgs> ViewportChanged
    {
        add => AddHandler(ViewportChangedEvent, value);
        remove => RemoveHandler(ViewportChangedEvent, value);
    }

    /// <summary>
    /// Draws back to front, so later layers cover earlier ones: grid and axes, curves, strokes, the
    /// pending stroke, polygon fills, segments, angles and guides, points, the pending point,
    /// vectors, edge labels, curve and stroke labels, padlocks, the live endpoint, the marquee and
    /// last the border. A control under 8 px in either direction draws nothing at all.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        if (bounds.Width < 8 || bounds.Height < 8)
        {
            return;
        }

        context.FillRectangle(new SolidColorBrush(Color.Parse("#FAFBFC")), bounds);

        // A null scene draws as GeometryScene.Empty, and a missing y range defaults to -10..10,
        // the same defaults every conversion method uses.
        var scene = Scene ?? GeometryScene.Empty;
        var (xMin, xMax, yMin, yMax) = (scene.Viewport.XMin, scene.Viewport.XMax, scene.Viewport.YMin ?? -10d, scene.Viewport.YMax ?? 10d);
        // An empty or inverted range leaves only the background, since the mapping would divide by
        // zero or flip.
        if (xMax <= xMin || yMax <= yMin)
        {
            return;
        }

        // The widened range and the fitted plot rectangle go to every draw call below. The
        // conversion methods recompute both in the same way from the bounds, so a change here must
        // be copied there.
        ExpandViewportToFill(bounds, ref xMin, ref xMax, ref yMin, ref yMax);
        var plot = GetPlotRect(bounds, xMin, xMax, yMin, yMax);
        DrawGridAndAxes(
            context,
            plot,
            xMin,
            xMax,
            yMin,
            yMax,
            ShowAxisNumbers,
            ShowCartesianPlane);
        DrawFittedCurves(
            context,
            plot,
            scene.Curves,
            xMin,
            xMax,
            yMin,
            yMax,
            SelectedCurveIndex,
            SelectedCurveIndices,
            _pressHighlightCurveIndex);
        DrawStrokes(
            context,
            plot,
            scene.Strokes,
            xMin,
            xMax,
            yMin,
            yMax,
            SelectedStrokeIndex,
            SelectedStrokeIndices,
            _pressHighlightStrokeIndex);
        // A stroke still being drawn uses a fixed pen and ignores selection.
        if (scene.PendingStroke is { } pendingStroke)
        {
            DrawStroke(context, plot, pendingStroke, xMin, xMax, yMin, yMax);
        }

        DrawPolygons(context, plot, scene.Polygons, xMin, xMax, yMin, yMax);
        DrawSegments(
            context,
            plot,
            scene,
            xMin,
            xMax,
            yMin,
            yMax,
            SelectedSegmentIndex,
            SelectedSegmentIndices);
        DrawAngles(
            context,
            plot,
            scene,
            xMin,
            xMax,
            yMin,
            yMax,
            SelectedAngleIndex,
            SelectedAngleIndices);
        // Guides come before the preview, so the dashed preview lies on top of them.
        DrawAngleWedgeGuides(context, plot, scene, AngleWedgeGuides, AnglePreview, xMin, xMax, yMin, yMax);
        if (AnglePreview is { } anglePreview)
        {
            DrawAnglePreview(context, plot, anglePreview, xMin, xMax, yMin, yMax);
        }

        // Points come after segments and angles so dots stay visible on lines. Labels come later,
        // so text sits on top of all shapes.
        DrawPoints(
            context,
            plot,
            scene,
            xMin,
            xMax,
            yMin,
            yMax,
            SelectedPointIndex,
            SelectedPointIndices,
            SelectedLabelKind,
            SelectedLabelIndex);
        if (scene.PendingPoint is { } pending)
        {
            DrawPending(context, plot, pending, xMin, xMax, yMin, yMax);
        }

        DrawVectors(
            context,
            plot,
            scene.Vectors,
            xMin,
            xMax,
            yMin,
            yMax,
            SelectedVectorIndex,
            SelectedVectorIndices);
        DrawStrokeLabels(
            context,
            plot,
            scene,
            xMin,
            xMax,
            yMin,
            yMax,
            SelectedLabelKind,
            SelectedLabelIndex);
        DrawAnchoredLabels(
            context,
            plot,
            scene,
            xMin,
            xMax,
            yMin,
            yMax,
            SelectedLabelKind,
            SelectedLabelIndex);
        DrawLockIndicators(context, plot, scene, xMin, xMax, yMin, yMax);
        // Drawn only while both a pending start point and a live end exist.
        if (scene.PendingPoint is { } pendingLive && EndpointPreview is { } liveEnd)
        {
            DrawLiveEndpoint(context, plot, pendingLive, liveEnd, xMin, xMax, yMin, yMax);
        }

        // The marquee uses screen corners, not math, so it follows the pointer even outside the
        // plot.
        if (_areaSelectActive)
        {
            DrawAreaSelectRectangle(context);
        }

        context.DrawRectangle(
            null,
            new Pen(new SolidColorBrush(Color.Parse("#D5DDE5")), 1),
            bounds);
    }

    /// <summary>
    /// Only left-button presses start anything. A blocking draw menu swallows them, and touch-like
    /// pointers on hosts that use a hold for context menus start a hold first. Every other press
    /// goes to StartDrawPointer. Handled is set when the press is blocked, starts a hold or is
    /// taken by StartDrawPointer.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (_drawMenuBlocksGestures)
        {
            e.Handled = true;
            return;
        }

        if (IsTouchContextPointer(e))
        {
            BeginTouchContextHold(e);
            e.Handled = true;
            return;
        }

        if (StartDrawPointer(
                e.Pointer,
                e.GetPosition(this),
                e.KeyModifiers))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Decides what a press grabs, in this order: the move of an already selected item (area-select
    /// tool), the marquee, a label (select tool), an angle, a point, a segment or vector, a curve,
    /// then a stroke. If nothing is grabbed, the press becomes a pan. The control does not decide
    /// which point, edge, curve or stroke is hit. It raises a *Started event with index -1, and a
    /// handler claims the item by writing an index back into the args. Returns false only when the
    /// press is outside the plot. Every other press is taken and captured.
    /// </summary>
    private bool StartDrawPointer(
        IPointer pointer,
        Point screen,
        KeyModifiers modifiers = KeyModifiers.None)
    {

        // Presses outside the plot rectangle are not taken, so the caller leaves the event
        // unhandled.
        if (!TryGetMathPoint(screen, out var mathX, out var mathY, out var hitTolerance))
        {
            return false;
        }

        // Clears leftovers from an earlier gesture so the checks below start from nothing grabbed.
        // A marquee still marked active is cleared without a redraw request.
        _dragPointIndex = -1;
        _dragCurveIndex = -1;
        _dragSegmentIndex = -1;
        _dragVectorIndex = -1;
        _dragStrokeIndex = -1;
        _dragLabelKind = GeometryLabelTargetKind.None;
        _dragLabelIndex = -1;
        _pressHighlightCurveIndex = -1;
        _pressHighlightStrokeIndex = -1;
        CancelAreaSelectMarquee(invalidate: false);

        // With the area-select tool, a press on an already selected item moves it. Any other press
        // starts a marquee anchored at this point.
        if (ActiveTool == DrawTool.AreaSelect)
        {
            if (TryStartMoveOnSelectedGeometry(pointer, screen, mathX, mathY, hitTolerance))
            {
                return true;
            }

            _areaSelectActive = true;
            _areaSelectAddToSelection = modifiers.HasFlag(KeyModifiers.Shift);
            // A touch marquee started while something is selected may add to that selection.
            // ShouldAddAreaSelectToSelection makes the final choice at release.
            _areaSelectTouchExtend = IsTouchPointerForDrawGestures(pointer) && HasAnyGeometrySelection();
            _areaSelectStartScreen = screen;
            _areaSelectEndScreen = screen;
            _areaSelectStartMathX = mathX;
            _areaSelectStartMathY = mathY;
            _areaSelectEndMathX = mathX;
            _areaSelectEndMathY = mathY;
            RememberDragMath(mathX, mathY);
            _capturePointer = pointer;
            pointer.Capture(this);
            UpdateCursor();
            InvalidateVisual();
            return true;
        }

        // Label dragging is only offered with the select tool. A hit of kind None is no label.
        if (ActiveTool == DrawTool.Select
            && TryHitTestLabel(screen, out var labelKind, out var labelIndex, out var distLabel)
            && labelKind != GeometryLabelTargetKind.None)
        {
            // When a point lies within tolerance, PreferFirstWhenCloser compares its pixel
            // distance with the label's and can give the press to the point instead.
            var pointFirst = false;
            if (TryMeasureNearestPointDistancePx(screen, out var distPt))
            {
                pointFirst = GeometryDrawHitRules.PreferFirstWhenCloser(distPt, distLabel);
            }

            // The label origin is resolved in math units, so handlers get the label's current
            // position next to the press position.
            if (!pointFirst
                && TryResolveLabelOriginMath(labelKind, labelIndex, out var originMathX, out var originMathY))
            {
                var started = new GeometryDrawLabelMoveEventArgs(
                    LabelMoveStartedEvent,
                    this,
                    labelKind,
                    labelIndex,
                    mathX,
                    mathY)
                {
                    LabelOriginX = originMathX,
                    LabelOriginY = originMathY
                };
                RaiseEvent(started);
                // A handler can refuse the label drag by setting Kind back to None or Index below
                // 0. The press then falls through to angle and point handling.
                if (started.Kind != GeometryLabelTargetKind.None && started.Index >= 0)
                {
                    _dragLabelKind = started.Kind;
                    _dragLabelIndex = started.Index;
                    RememberDragMath(mathX, mathY);
                    _capturePointer = pointer;
                    pointer.Capture(this);
                    UpdateCursor();
                    return true;
                }
            }
        }

        // An angle arc under the pointer wins only when PreferAngleOverPoint favours it over the
        // nearest point and, if an edge is also hit, PreferAngleOverEdge favours it over that
        // edge. An angle that loses here is kept as a fallback below.
        var angleIndex = HitTestAngleIndex(screen, out var angleDist);
        if (angleIndex >= 0)
        {
            // The point distance stays positive infinity when no point is within tolerance. The
            // edge distance is used only when an edge was hit.
            TryMeasureNearestPointDistanceMath(screen, out var pointDist, out _);
            var hitEdge = TryMeasureNearestEdgeDistanceMath(
                screen,
                out var edgeDist,
                out _,
                out _);

            if (GeometryDrawHitRules.PreferAngleOverPoint(angleDist, pointDist, hitTolerance)
                && (!hitEdge || GeometryDrawHitRules.PreferAngleOverEdge(angleDist, edgeDist)))
            {
                RaiseEvent(new GeometryDrawAngleEventArgs(AngleClickedEvent, this, angleIndex));
                return true;
            }
        }

        // The control does not search for the point. It raises the event with index -1, and the
        // handler writes back the index of the point it chose.
        var args = new GeometryDrawPointMoveEventArgs(
            PointMoveStartedEvent,
            this,
            -1,
            mathX,
            mathY,
            hitTolerance);
        RaiseEvent(args);
        _dragPointIndex = args.PointIndex;

        // Edges are asked for only when no point was claimed, so one press cannot grab both a
        // point and an edge.
        if (_dragPointIndex < 0)
        {
            var edgeArgs = new GeometryDrawEdgeMoveEventArgs(
                EdgeMoveStartedEvent,
                this,
                mathX,
                mathY,
                hitTolerance);
            RaiseEvent(edgeArgs);
            _dragSegmentIndex = edgeArgs.SegmentIndex;
            _dragVectorIndex = edgeArgs.VectorIndex;
        }

        // With no point or edge claimed, an angle that lost the earlier comparison is picked
        // before curves and strokes are asked.
        if (_dragPointIndex < 0 && _dragSegmentIndex < 0 && _dragVectorIndex < 0)
        {
            if (angleIndex >= 0)
            {
                RaiseEvent(new GeometryDrawAngleEventArgs(AngleClickedEvent, this, angleIndex));
                return true;
            }

            var curveArgs = new GeometryDrawCurveMoveEventArgs(
                CurveMoveStartedEvent,
                this,
                -1,
                mathX,
                mathY,
                hitTolerance);
            RaiseEvent(curveArgs);
            _dragCurveIndex = curveArgs.CurveIndex;

            // Strokes are asked for only when no curve was claimed.
            if (_dragCurveIndex < 0)
            {
                var strokeArgs = new GeometryDrawStrokeMoveEventArgs(
                    StrokeMoveStartedEvent,
                    this,
                    -1,
                    mathX,
                    mathY,
                    hitTolerance);
                RaiseEvent(strokeArgs);
                _dragStrokeIndex = strokeArgs.StrokeIndex;
            }
        }

        // A pressed curve gets its halo at once, and so does a closed curve whose centre handle
        // was grabbed. A pressed stroke gets one too.
        _pressHighlightCurveIndex = ResolvePressCurveHighlight();
        _pressHighlightStrokeIndex = _dragStrokeIndex;

        // Anything claimed becomes a captured drag. A redraw is requested only when a press halo
        // appeared.
        if (_dragPointIndex >= 0 || _dragCurveIndex >= 0 || _dragStrokeIndex >= 0
            || _dragSegmentIndex >= 0 || _dragVectorIndex >= 0)
        {
            RememberDragMath(mathX, mathY);
            _capturePointer = pointer;
            pointer.Capture(this);
            UpdateCursor();
            if (_pressHighlightCurveIndex >= 0 || _pressHighlightStrokeIndex >= 0)
            {
                InvalidateVisual();
            }

            return true;
        }

        // Nothing was claimed, so the press becomes a pan. With a drawing tool it can still turn
        // into a PointClicked if it is released without passing the pan threshold.
        BeginPan(screen, mathX, mathY);
        _pendingEmptyToolClick = ActiveTool is DrawTool.Vector or DrawTool.Line
            or DrawTool.InfiniteLine or DrawTool.Point or DrawTool.Polygon;
        _capturePointer = pointer;
        pointer.Capture(this);
        return true;
    }

    /// <summary>
    /// Turns the vertical wheel delta into a zoom around the math point under the pointer and
    /// raises ViewportChanged. Ctrl+wheel, zero deltas and positions outside the plot are left
    /// unhandled, so ancestors still see them.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        if (Math.Abs(e.Delta.Y) < 1e-9)
        {
            return;
        }

        if (!TryGetMathPoint(e.GetPosition(this), out var mathX, out var mathY, out _))
        {
            return;
        }

        var scene = Scene ?? GeometryScene.Empty;
        // A positive delta gives 1/1.1, about 0.909, and a negative delta gives 1.1. What the
        // factor does to the range is decided by GraphViewportNavigation.ZoomAt.
        var zoomStep = e.Delta.Y > 0 ? 1 / WheelZoomFactor : WheelZoomFactor;
        const double maxNotches = 3;
        // A fractional delta, as from a touchpad, raises the step to that power: a delta of 0.5
        // gives (1/1.1)^0.5, about 0.953. A delta of one or more applies exactly one step.
        var notches = Math.Min(maxNotches, Math.Abs(e.Delta.Y));
        if (notches < 1)
        {
            zoomStep = Math.Pow(zoomStep, notches);
        }

        var next = GraphViewportNavigation.ZoomAt(scene.Viewport, mathX, mathY, zoomStep);
        RaiseEvent(new GeometryDrawViewportChangedEventArgs(ViewportChangedEvent, this, next));
        e.Handled = true;
    }

    /// <summary>
    /// Order matters. A pending touch hold is settled first, then hover when nothing is captured,
    /// then the captured gesture in this priority: pan, marquee, label, edge, curve, stroke, point.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (_touchHoldPending && ReferenceEquals(_touchHoldPointer, e.Pointer))
        {
            var pos = e.GetPosition(this);
            // Moving 18 px or more before release (compared squared, against 324) cancels the
            // hold, even after the timer armed it, and starts a normal gesture at the press
            // position. Smaller jitter is swallowed. The event then falls through, so a promoted
            // pan or drag gets its first update from this same move.
            const double cancelSq = 18 * 18;
            var dx = pos.X - _touchHoldScreen.X;
            var dy = pos.Y - _touchHoldScreen.Y;
            if (dx * dx + dy * dy >= cancelSq)
            {
                StopTouchHoldTimer();
                _touchHoldPending = false;
                _touchHoldArmed = false;
                var pending = e.Pointer;
                _touchHoldPointer = null;
                PromoteTouchHold(pending);
            }
            else
            {
                e.Handled = true;
                return;
            }
        }

        // With no capture, a move only updates the hover cursor and the endpoint hover.
        if (_capturePointer is null)
        {
            var hoverPos = e.GetPosition(this);
            UpdateHoverCursor(hoverPos);
            RaiseEndpointHover(hoverPos);
            return;
        }

        if (!ReferenceEquals(_capturePointer, e.Pointer))
        {
            return;
        }

        if (_panActive)
        {
            var screen = e.GetPosition(this);
            UpdatePan(screen);
            // During an empty-canvas press with a drawing tool, the hover event keeps following
            // the pointer while the pan runs.
            if (_pendingEmptyToolClick)
            {
                RaiseEndpointHover(screen);
            }

            e.Handled = true;
            return;
        }

        if (_areaSelectActive)
        {
            TrackAreaSelectPointer(e.GetPosition(this));
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Outside the plot the drag pauses, and the last in-plot position stays remembered for the
        // release.
        if (!TryGetMathPoint(e.GetPosition(this), out var mathX, out var mathY, out var hitTolerance))
        {
            return;
        }

        _lastHitTolerance = hitTolerance;
        RememberDragMath(mathX, mathY);

        if (_dragLabelKind != GeometryLabelTargetKind.None && _dragLabelIndex >= 0)
        {
            RaiseEvent(new GeometryDrawLabelMoveEventArgs(
                LabelMovingEvent,
                this,
                _dragLabelKind,
                _dragLabelIndex,
                mathX,
                mathY));
            e.Handled = true;
            return;
        }

        if (_dragSegmentIndex >= 0 || _dragVectorIndex >= 0)
        {
            // Moving events pass 0 as tolerance. Only the Started events carry the press
            // tolerance.
            RaiseEvent(new GeometryDrawEdgeMoveEventArgs(
                EdgeMovingEvent,
                this,
                mathX,
                mathY,
                0)
            {
                SegmentIndex = _dragSegmentIndex,
                VectorIndex = _dragVectorIndex
            });
            e.Handled = true;
            return;
        }

        if (_dragCurveIndex >= 0)
        {
            RaiseEvent(new GeometryDrawCurveMoveEventArgs(
                CurveMovingEvent,
                this,
                _dragCurveIndex,
                mathX,
                mathY,
                0));
            e.Handled = true;
            return;
        }

        if (_dragStrokeIndex >= 0)
        {
            RaiseEvent(new GeometryDrawStrokeMoveEventArgs(
                StrokeMovingEvent,
                this,
                _dragStrokeIndex,
                mathX,
                mathY,
                0));
            e.Handled = true;
            return;
        }

        if (_dragPointIndex < 0)
        {
            return;
        }

        RaiseEvent(new GeometryDrawPointMoveEventArgs(
            PointMovingEvent,
            this,
            _dragPointIndex,
            mathX,
            mathY,
            0));
        e.Handled = true;
    }

    /// <summary>
    /// While a gesture holds capture, leaving the control changes nothing. Otherwise the hover
    /// flags are cleared and the endpoint hover is forced with the exit position.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_capturePointer is not null)
        {
            return;
        }

        _pointerInPlot = false;
        _hoverOverSelectable = false;
        UpdateCursor();
        RaiseEndpointHover(e.GetPosition(this), force: true);
    }

    /// <summary>
    /// Settles a pending touch hold first, then ends the captured gesture for the same pointer.
    /// Pan, marquee, label, edge, curve, stroke and point each raise their completion, release
    /// capture and refresh the hover cursor.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_touchHoldPending && ReferenceEquals(_touchHoldPointer, e.Pointer))
        {
            var armed = _touchHoldArmed;
            StopTouchHoldTimer();
            _touchHoldPending = false;
            _touchHoldArmed = false;
            var touchPointer = e.Pointer;
            var touchScreen = _touchHoldScreen;
            _touchHoldPointer = null;
            // An armed hold becomes a context request. Capture is released, the press position is
            // stored for TryConsumeTouchContextPoint, and the opening is posted at input priority
            // so this release finishes first.
            if (armed)
            {
                touchPointer.Capture(null);
                _touchContextPoint = touchScreen;
                e.Handled = true;
                GeometryScreenshotDiagnostics.LogTouchContextArmed(touchScreen, posted: true);
                Dispatcher.UIThread.Post(OpenArmedTouchContextMenu, DispatcherPriority.Input);
                return;
            }

            // A short tap replays the press at its first position. That press captures this
            // pointer, so the code below ends the gesture at once, and a tap on empty canvas with
            // a drawing tool yields PointClicked. A press outside the plot is not taken, so
            // capture is released.
            if (!StartDrawPointer(
                    touchPointer,
                    touchScreen,
                    _touchHoldModifiers))
            {
                touchPointer.Capture(null);
            }
        }

        if (_capturePointer is null || !ReferenceEquals(_capturePointer, e.Pointer))
        {
            return;
        }

        // Outside the plot the conversion fails. The tolerance from the last in-plot event is
        // used, and each branch below falls back to the remembered math position.
        var completed = TryGetMathPoint(e.GetPosition(this), out var mathX, out var mathY, out var hitTolerance);
        if (completed)
        {
            _lastHitTolerance = hitTolerance;
        }
        else
        {
            hitTolerance = _lastHitTolerance;
        }

        if (_panActive)
        {
            // These values are copied because EndPan and EndPointerCapture reset them.
            var panWasMoved = _panMoved;
            var shouldClick = _pendingEmptyToolClick;
            var startMathX = _panStartMathX;
            var startMathY = _panStartMathY;
            _pendingEmptyToolClick = false;
            EndPan();
            EndPointerCapture();
            ClearPressCurveHighlight();

            // An unmoved press with a drawing tool is a click at the press position. An unmoved
            // press with the select tool, while more than one item is grouped, reports a zero-size
            // click-select at the release position.
            if (!panWasMoved && shouldClick)
            {
                RaiseEvent(new GeometryPointClickedEventArgs(
                    PointClickedEvent,
                    this,
                    startMathX,
                    startMathY));
            }
            else if (!panWasMoved && ActiveTool == DrawTool.Select && HasGroupedDrawSelection())
            {
                RaiseEvent(new GeometryAreaSelectEventArgs(
                    AreaSelectCompletedEvent,
                    this,
                    mathX,
                    mathY,
                    mathX,
                    mathY,
                    addToSelection: false,
                    isClickSelect: true));
            }

            UpdateHoverCursor(e.GetPosition(this));
            e.Handled = true;
            return;
        }

        if (_areaSelectActive)
        {
            TrackAreaSelectPointer(e.GetPosition(this));
            CompleteAreaSelectMarquee();
            EndPointerCapture();
            UpdateHoverCursor(e.GetPosition(this));
            e.Handled = true;
            return;
        }

        if (_dragLabelKind != GeometryLabelTargetKind.None && _dragLabelIndex >= 0)
        {
            // The move ends where the pointer last was inside the plot.
            if (!completed && _hasLastDragMath)
            {
                mathX = _lastDragMathX;
                mathY = _lastDragMathY;
            }

            RaiseEvent(new GeometryDrawLabelMoveEventArgs(
                LabelMoveCompletedEvent,
                this,
                _dragLabelKind,
                _dragLabelIndex,
                mathX,
                mathY));
            EndPointerCapture();
            _dragLabelKind = GeometryLabelTargetKind.None;
            _dragLabelIndex = -1;
            UpdateHoverCursor(e.GetPosition(this));
            e.Handled = true;
            return;
        }

        if (_dragSegmentIndex >= 0 || _dragVectorIndex >= 0)
        {
            if (!completed && _hasLastDragMath)
            {
                mathX = _lastDragMathX;
                mathY = _lastDragMathY;
            }

            RaiseEvent(new GeometryDrawEdgeMoveEventArgs(
                EdgeMoveCompletedEvent,
                this,
                mathX,
                mathY,
                0)
            {
                SegmentIndex = _dragSegmentIndex,
                VectorIndex = _dragVectorIndex
            });
            EndPointerCapture();
            _dragSegmentIndex = -1;
            _dragVectorIndex = -1;
            UpdateHoverCursor(e.GetPosition(this));
            e.Handled = true;
            return;
        }

        if (_dragCurveIndex >= 0)
        {
            if (!completed && _hasLastDragMath)
            {
                mathX = _lastDragMathX;
                mathY = _lastDragMathY;
            }

            RaiseEvent(new GeometryDrawCurveMoveEventArgs(
                CurveMoveCompletedEvent,
                this,
                _dragCurveIndex,
                mathX,
                mathY,
                0));
            EndPointerCapture();
            _dragCurveIndex = -1;
            ClearPressCurveHighlight();
            UpdateHoverCursor(e.GetPosition(this));
            e.Handled = true;
            return;
        }

        if (_dragStrokeIndex >= 0)
        {
            if (!completed && _hasLastDragMath)
            {
                mathX = _lastDragMathX;
                mathY = _lastDragMathY;
            }

            RaiseEvent(new GeometryDrawStrokeMoveEventArgs(
                StrokeMoveCompletedEvent,
                this,
                _dragStrokeIndex,
                mathX,
                mathY,
                0));
            EndPointerCapture();
            _dragStrokeIndex = -1;
            ClearPressCurveHighlight();
            UpdateHoverCursor(e.GetPosition(this));
            e.Handled = true;
            return;
        }

        if (_dragPointIndex < 0)
        {
            return;
        }

        // The completed event needs a position. When neither the release nor an earlier event gave
        // one, it is not raised, but capture is still ended.
        if (!completed && _hasLastDragMath)
        {
            mathX = _lastDragMathX;
            mathY = _lastDragMathY;
            completed = true;
        }

        if (completed)
        {
            RaiseEvent(new GeometryDrawPointMoveEventArgs(
                PointMoveCompletedEvent,
                this,
                _dragPointIndex,
                mathX,
                mathY,
                hitTolerance));
        }

        EndPointerCapture();
        _dragPointIndex = -1;
        ClearPressCurveHighlight();
        UpdateHoverCursor(e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// Handles capture taken away without a release. A hold waiting for this pointer is dropped
    /// first.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);

        if (_touchHoldPending && ReferenceEquals(_touchHoldPointer, e.Pointer))
        {
            StopTouchHoldTimer();
            _touchHoldPending = false;
            _touchHoldArmed = false;
            _touchHoldPointer = null;
        }

        // An unmoved empty-canvas press with a drawing tool still counts as a click when capture
        // is lost, so the tap is not dropped.
        if (_panActive && _pendingEmptyToolClick && !_panMoved && ReferenceEquals(_capturePointer, e.Pointer))
        {
            var startMathX = _panStartMathX;
            var startMathY = _panStartMathY;
            _pendingEmptyToolClick = false;
            _panActive = false;
            _capturePointer = null;
            _hasLastDragMath = false;
            RaiseEvent(new GeometryPointClickedEventArgs(
                PointClickedEvent,
                this,
                startMathX,
                startMathY));
            UpdateCursor();
        }
        else if (_capturePointer is not null && ReferenceEquals(_capturePointer, e.Pointer))
        {
            // Any other gesture that loses capture ends here, so later hover moves do not keep
            // acting on it. Capture is already gone, so it is not released again.
            _capturePointer = null;
            _hasLastDragMath = false;
            _panActive = false;
            _panMoved = false;
            _pendingEmptyToolClick = false;
            _dragPointIndex = -1;
            _dragCurveIndex = -1;
            _dragSegmentIndex = -1;
            _dragVectorIndex = -1;
            _dragStrokeIndex = -1;
            _dragLabelKind = GeometryLabelTargetKind.None;
            _dragLabelIndex = -1;
            CancelAreaSelectMarquee(invalidate: true);
            ClearPressCurveHighlight();
            UpdateCursor();
        }
    }

    /// <summary>
    /// The hold timer and any stored context point must not outlive the control's place in the
    /// tree.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        CancelTouchContextHold();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Stops the timer, releases capture only while a hold is still pending, and forgets any stored
    /// context point.
    /// </summary>
    public void CancelTouchContextHold()
    {
        StopTouchHoldTimer();
        if (_touchHoldPending)
        {
            _touchHoldPointer?.Capture(null);
        }

        _touchHoldPending = false;
        _touchHoldArmed = false;
        _touchHoldPointer = null;
        _touchContextPoint = null;
    }

    /// <summary>
    /// Blocking also cancels a hold in progress, so the menu does not get a second context request.
    /// </summary>
    internal void SetDrawMenuBlocksGestures(bool blocked)
    {
        _drawMenuBlocksGestures = blocked;
        if (blocked)
        {
            CancelTouchContextHold();
        }
    }

    /// <summary>
    /// Reads the armed hold position once. Later calls return false until another hold arms.
    /// </summary>
    internal bool TryConsumeTouchContextPoint(out Point point)
    {
        if (_touchContextPoint is { } p)
        {
            point = p;
            _touchContextPoint = null;
            return true;
        }

        point = default;
        return false;
    }

    /// <summary>
    /// Decides whether a press takes the hold-for-context-menu path. GeometryDrawTouchRules decides
    /// from the limited-host flag, whether the pointer is touch or pen, and whether Android mouse
    /// input counts as sheet touch.
    /// </summary>
    private static bool IsTouchContextPointer(PointerEventArgs e) =>
        GeometryDrawTouchRules.UsesHoldForContextMenu(
            AppHost.IsLimitedHost,
            e.Pointer.Type is PointerType.Touch or PointerType.Pen,
            AppHost.IsAndroid && AppHost.TreatAndroidMouseAsSheetTouch && e.Pointer.Type == PointerType.Mouse);

    /// <summary>
    /// Counts as touch for drawing gestures only on limited hosts. It decides whether a touch
    /// marquee may extend the selection.
    /// </summary>
    private static bool IsTouchPointerForDrawGestures(IPointer pointer) =>
        AppHost.IsLimitedHost
        && (pointer.Type is PointerType.Touch or PointerType.Pen
            || AppHost.IsSheetTouchPointer(pointer.Type));

    /// <summary>
    /// Any earlier hold is cancelled first. Capturing the pointer keeps its move and release events
    /// coming here while the decision is pending.
    /// </summary>
    private void BeginTouchContextHold(PointerPressedEventArgs e)
    {
        CancelTouchContextHold();
        _touchHoldPointer = e.Pointer;
        _touchHoldScreen = e.GetPosition(this);
        _touchHoldModifiers = e.KeyModifiers;
        _touchHoldPending = true;
        _touchHoldArmed = false;
        e.Pointer.Capture(this);
        _touchHoldTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TouchContextHoldMs) };
        _touchHoldTimer.Tick += OnTouchHoldTick;
        _touchHoldTimer.Start();
    }

    /// <summary>
    /// The tick only arms the hold. The menu opens on release, so the finger can still move away to
    /// cancel.
    /// </summary>
    private void OnTouchHoldTick(object? sender, EventArgs e)
    {
        if (!_touchHoldPending || _touchHoldPointer is null)
        {
            StopTouchHoldTimer();
            return;
        }

        StopTouchHoldTimer();
        _touchHoldArmed = true;
    }

    /// <summary>
    /// Runs after the posted release. If the control was detached or the stored point was cleared
    /// meanwhile, nothing opens. The ContextRequested event lets its handler read the point through
    /// TryConsumeTouchContextPoint.
    /// </summary>
    private void OpenArmedTouchContextMenu()
    {
        if (VisualRoot is null || _touchContextPoint is null)
        {
            _touchContextPoint = null;
            return;
        }

        RaiseEvent(new ContextRequestedEventArgs());
    }

    /// <summary>
    /// The gesture starts where the finger first went down, not where it is now, so the first part
    /// of a drag or pan is not lost.
    /// </summary>
    private void PromoteTouchHold(IPointer pointer)
    {
        var screen = _touchHoldScreen;
        var modifiers = _touchHoldModifiers;
        if (!StartDrawPointer(pointer, screen, modifiers))
        {
            pointer.Capture(null);
        }
    }

    /// <summary>
    /// Unhooking Tick keeps a stopped timer from calling back into this control.
    /// </summary>
    private void StopTouchHoldTimer()
    {
        if (_touchHoldTimer is null)
        {
            return;
        }

        _touchHoldTimer.Stop();
        _touchHoldTimer.Tick -= OnTouchHoldTick;
        _touchHoldTimer = null;
    }

    /// <summary>
    /// A redraw is requested only when a halo was actually shown.
    /// </summary>
    private void ClearPressCurveHighlight()
    {
        if (_pressHighlightCurveIndex < 0 && _pressHighlightStrokeIndex < 0)
        {
            return;
        }

        _pressHighlightCurveIndex = -1;
        _pressHighlightStrokeIndex = -1;
        InvalidateVisual();
    }

    /// <summary>
    /// Gives the curve index to halo for the current press. That is the dragged curve, or, for a
    /// dragged point that is a curve control with role CurveCenter, the first closed curve whose Id
    /// equals its AttachedCurveId. Every other case, including a point index past the scene's point
    /// count, gives -1.
    /// </summary>
    private int ResolvePressCurveHighlight()
    {
        if (_dragCurveIndex >= 0)
        {
            return _dragCurveIndex;
        }

        if (_dragPointIndex < 0)
        {
            return -1;
        }

        var scene = Scene;
        if (scene is null || _dragPointIndex >= scene.Points.Count)
        {
            return -1;
        }

        var point = scene.Points[_dragPointIndex];
        if (!point.IsCurveControl
            || point.AttachedCurveId is not { } id
            || point.Role != GeometryPointRole.CurveCenter)
        {
            return -1;
        }

        for (var i = 0; i < scene.Curves.Count; i++)
        {
            var curve = scene.Curves[i];
            if (curve.Id == id && curve.IsClosed)
            {
                return i;
            }
        }

        return -1;
    }

    private void RememberDragMath(double mathX, double mathY)
    {
        _lastDragMathX = mathX;
        _lastDragMathY = mathY;
        _hasLastDragMath = true;
    }

    /// <summary>
    /// Ends any capture-based gesture. It releases capture, forgets the drag position, clears the
    /// pan and pending-click flags and refreshes the cursor. Callers clear their own drag indices.
    /// </summary>
    private void EndPointerCapture()
    {
        _capturePointer?.Capture(null);
        _capturePointer = null;
        _hasLastDragMath = false;
        _panActive = false;
        _panMoved = false;
        _pendingEmptyToolClick = false;
        UpdateCursor();
    }

    /// <summary>
    /// Records the press in math units and the viewport at that moment. No event is raised until
    /// the pointer passes the threshold.
    /// </summary>
    private void BeginPan(Point screen, double mathX, double mathY)
    {
        var scene = Scene ?? GeometryScene.Empty;
        _panActive = true;
        _panMoved = false;
        _panOriginViewport = scene.Viewport;
        _panStartMathX = mathX;
        _panStartMathY = mathY;
        _panStartScreen = screen;
        RememberDragMath(mathX, mathY);
    }

    /// <summary>
    /// Moves are ignored until IsEmptyCanvasPan accepts the screen offset from the press, so small
    /// jitter keeps a pending click alive.
    /// </summary>
    private void UpdatePan(Point screen)
    {
        if (!_panMoved)
        {
            var dx = screen.X - _panStartScreen.X;
            var dy = screen.Y - _panStartScreen.Y;
            if (!GeometryDrawHitRules.IsEmptyCanvasPan(dx, dy))
            {
                return;
            }

            _panMoved = true;
            Cursor = GrabbingCursor;
        }

        // The current position is converted in the pan-start viewport and clamped to the plot
        // edge, so the pan keeps working while the pointer is outside the plot.
        if (!TryUnproject(screen, _panOriginViewport, out var mathX, out var mathY))
        {
            return;
        }

        // The delta is start minus current. For a press at math x = 2 and a pointer now at x = 1
        // in the pan-start viewport, the delta is +1, and PanBy shifts the pan-start viewport by
        // (+1, 0). Every event is computed from that same viewport, so deltas do not pile up.
        var deltaMathX = _panStartMathX - mathX;
        var deltaMathY = _panStartMathY - mathY;
        var pannedViewport = GraphViewportNavigation.PanBy(
            _panOriginViewport,
            deltaMathX,
            deltaMathY);
        RaiseEvent(new GeometryDrawViewportChangedEventArgs(ViewportChangedEvent, this, pannedViewport));
    }

    private void EndPan()
    {
        _panActive = false;
        _panMoved = false;
    }

    /// <summary>
    /// Converts the position and checks again whether something selectable is near. The cursor is
    /// updated only on entering or leaving the plot, or when the selectable state flips.
    /// </summary>
    private void UpdateHoverCursor(Point pos)
    {
        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out var hitTolerance))
        {
            if (_pointerInPlot || _hoverOverSelectable)
            {
                _pointerInPlot = false;
                _hoverOverSelectable = false;
                UpdateCursor();
            }

            return;
        }

        var hadPointer = _pointerInPlot;
        _pointerInPlot = true;
        var overSelectable = IsSelectableNear(mathX, mathY, hitTolerance);
        if (hadPointer && overSelectable == _hoverOverSelectable)
        {
            return;
        }

        _hoverOverSelectable = overSelectable;
        UpdateCursor();
    }

    private static Cursor PencilCursor => _pencilCursor ??= CreatePencilCursor();

    /// <summary>
    /// Fills a shape into a 24 x 24 bitmap at 96 DPI and makes it a cursor with its hotspot at
    /// pixel (4, 20).
    /// </summary>
    private static Cursor CreatePencilCursor()
    {
        using var bitmap = new RenderTargetBitmap(new PixelSize(24, 24), new Vector(96, 96));
        using (var ctx = bitmap.CreateDrawingContext())
        {
            ctx.DrawGeometry(
                new SolidColorBrush(Color.Parse("#2F4A6E")),
                null,
                Geometry.Parse("M4,20 L5.23,15.23 L15.23,5.23 L17.73,2.73 L21.27,6.27 L18.77,8.77 L8.77,18.77 Z"));
        }

        return new Cursor(bitmap, new PixelPoint(4, 20));
    }

    /// <summary>
    /// True only while a captured gesture drags an element. A pan or marquee alone does not count.
    /// </summary>
    private bool IsDraggingElement =>
        _capturePointer is not null
        && (_dragPointIndex >= 0
            || _dragCurveIndex >= 0
            || _dragStrokeIndex >= 0
            || _dragSegmentIndex >= 0
            || _dragVectorIndex >= 0
            || (_dragLabelKind != GeometryLabelTargetKind.None && _dragLabelIndex >= 0));

    /// <summary>
    /// Priority: a pan shows the move cursor. Select and area-select tools show grabbing while
    /// dragging or drawing a marquee, a hand over selectable geometry, and an arrow otherwise.
    /// Other tools show a hand over selectable geometry first, then the pencil for drawing tools,
    /// then the move cursor inside the plot (a press there pans) and an arrow outside.
    /// </summary>
    private void UpdateCursor()
    {
        if (_panActive)
        {
            Cursor = new Cursor(StandardCursorType.DragMove);
            return;
        }

        if (ActiveTool == DrawTool.Select || ActiveTool == DrawTool.AreaSelect)
        {
            Cursor = IsDraggingElement || _areaSelectActive
                ? GrabbingCursor
                : _hoverOverSelectable ? HandCursor : ArrowCursor;
            return;
        }

        if (_hoverOverSelectable)
        {
            Cursor = new Cursor(StandardCursorType.Hand);
            return;
        }

        if (ActiveTool is DrawTool.Vector or DrawTool.Line
            or DrawTool.InfiniteLine or DrawTool.Point or DrawTool.Polygon)
        {
            Cursor = PencilCursor;
            return;
        }

        if (_pointerInPlot)
        {
            Cursor = new Cursor(StandardCursorType.DragMove);
            return;
        }

        Cursor = new Cursor(StandardCursorType.Arrow);
    }

    /// <summary>
    /// Works like TryGetMathPoint, but against a given viewport, and clamps positions outside the
    /// plot to its edge instead of failing. It fails only when the viewport range is empty or
    /// inverted.
    /// </summary>
    private bool TryUnproject(Point pos, GraphViewport viewport, out double mathX, out double mathY)
    {
        mathX = 0;
        mathY = 0;

        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        var xMin = viewport.XMin;
        var xMax = viewport.XMax;
        var yMin = viewport.YMin ?? -10d;
        var yMax = viewport.YMax ?? 10d;
        if (xMax <= xMin || yMax <= yMin)
        {
            return false;
        }

        ExpandViewportToFill(bounds, ref xMin, ref xMax, ref yMin, ref yMax);
        var plot = GetPlotRect(bounds, xMin, xMax, yMin, yMax);
        if (!plot.Contains(pos))
        {
            pos = new Point(
                Math.Clamp(pos.X, plot.Left, plot.Right),
                Math.Clamp(pos.Y, plot.Top, plot.Bottom));
        }

        // Screen y grows downward, so y is measured down from yMax. For a plot 400 px tall over y
        // -10..10, a point 100 px below its top gives 10 - 0.25 x 20 = 5.
        mathX = xMin + (pos.X - plot.Left) / plot.Width * (xMax - xMin);
        mathY = yMax - (pos.Y - plot.Top) / plot.Height * (yMax - yMin);
        return true;
    }

    /// <summary>
    /// Used for the hover cursor and HitTestGeometry. Label hits count only with the select tool,
    /// matching where label drags can start. Curves and strokes get 1.2 times the tolerance. For
    /// example, 0.6 becomes 0.72.
    /// </summary>
    private bool IsSelectableNear(double mathX, double mathY, double hitTolerancePlot)
    {
        var scene = Scene;
        if (scene is null || scene.IsEmpty)
        {
            return false;
        }

        // Label hits are tested in screen pixels, so the math position is mapped back to the
        // screen before asking GeometryLabelPlacement.
        var labelIndex = 0;
        if (ActiveTool == DrawTool.Select
            && TryGetPlotMetrics(out var plot, out var xMin, out var xMax, out var yMin, out var yMax)
            && GeometryLabelPlacement.HitTest(
                scene,
                GeometryLabelPlacement.MapX(mathX, plot.Left, plot.Width, xMin, xMax),
                GeometryLabelPlacement.MapY(mathY, plot.Top, plot.Height, yMin, yMax),
                plot.Left,
                plot.Top,
                plot.Width,
                plot.Height,
                xMin,
                xMax,
                yMin,
                yMax,
                out labelIndex,
                MeasureDrawnLabel)
            != GeometryLabelTargetKind.None)
        {
            return true;
        }

        // A non-positive tolerance falls back to 0.5 math units.
        var tolerance = hitTolerancePlot > 0 ? hitTolerancePlot : 0.5;
        var strokeHitTolerance = tolerance * 1.2;

        // The first hit of any kind returns true, so the order of the loops only affects speed.
        foreach (var point in scene.Points)
        {
            var dx = point.X - mathX;
            var dy = point.Y - mathY;
            if (dx * dx + dy * dy <= tolerance * tolerance)
            {
                return true;
            }
        }

        // Infinite segments are tested with their through points, as in drawing.
        foreach (var segment in scene.Segments)
        {
            if (GeometryArrowHead.DistanceToEdge(
                    mathX,
                    mathY,
                    segment,
                    InfiniteThrough(scene, segment)) <= tolerance)
            {
                return true;
            }
        }

        foreach (var vector in scene.Vectors)
        {
            if (GeometryArrowHead.DistanceToSegment(
                    mathX,
                    mathY,
                    vector.X1,
                    vector.Y1,
                    vector.X2,
                    vector.Y2) <= tolerance)
            {
                return true;
            }
        }

        foreach (var curve in scene.Curves)
        {
            if (curve.DistanceTo(mathX, mathY) <= strokeHitTolerance)
            {
                return true;
            }
        }

        foreach (var stroke in scene.Strokes)
        {
            if (stroke.DistanceTo(mathX, mathY) <= strokeHitTolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a screen position inside the plot to math coordinates and turns the point hit radius
    /// into a math tolerance. Positions outside the plot, and empty or inverted viewports, return
    /// false with (0, 0) and 0.5.
    /// </summary>
    public bool TryGetMathPoint(Point pos, out double mathX, out double mathY, out double hitTolerancePlot)
    {
        mathX = 0;
        mathY = 0;
        hitTolerancePlot = 0.5;

        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        var scene = Scene ?? GeometryScene.Empty;
        var (xMin, xMax, yMin, yMax) = (scene.Viewport.XMin, scene.Viewport.XMax, scene.Viewport.YMin ?? -10d, scene.Viewport.YMax ?? 10d);
        if (xMax <= xMin || yMax <= yMin)
        {
            return false;
        }

        ExpandViewportToFill(bounds, ref xMin, ref xMax, ref yMin, ref yMax);
        var plot = GetPlotRect(bounds, xMin, xMax, yMin, yMax);
        if (!plot.Contains(pos))
        {
            return false;
        }

        mathX = xMin + (pos.X - plot.Left) / plot.Width * (xMax - xMin);
        mathY = yMax - (pos.Y - plot.Top) / plot.Height * (yMax - yMin);
        // The pixel radius becomes math units on each axis, and the larger value is kept. On a 400
        // px wide plot over 20 units, one pixel is 0.05 units, so a 12 px radius becomes 0.6.
        var hitRadius = EffectivePointHitRadiusPx;
        var tolX = hitRadius / plot.Width * (xMax - xMin);
        var tolY = hitRadius / plot.Height * (yMax - yMin);
        hitTolerancePlot = Math.Max(tolX, tolY);
        return true;
    }

    /// <summary>
    /// Widens the viewport range in place to fit the inner area left after the paddings.
    /// </summary>
    private static void ExpandViewportToFill(
        Rect bounds,
        ref double xMin,
        ref double xMax,
        ref double yMin,
        ref double yMax)
    {
        // Same paddings as GetPlotRect. The span widened here has to be fitted into the same inner
        // area later.
        CartesianEqualAspect.ExpandToFill(
            bounds.Width - PlotPadLeft - PlotPadRight,
            bounds.Height - PlotPadTop - PlotPadBottom,
            ref xMin,
            ref xMax,
            ref yMin,
            ref yMax);
    }

    /// <summary>
    /// Fits the range into the padded inner area. Math.Max(1, ...) keeps the size positive on very
    /// small controls.
    /// </summary>
    private static Rect GetPlotRect(
        Rect bounds,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        CartesianEqualAspect.Fit(
            PlotPadLeft,
            PlotPadTop,
            Math.Max(1, bounds.Width - PlotPadLeft - PlotPadRight),
            Math.Max(1, bounds.Height - PlotPadTop - PlotPadBottom),
            xMin,
            xMax,
            yMin,
            yMax,
            out var plotLeft,
            out var plotTop,
            out var plotWidth,
            out var plotHeight);
        return new Rect(plotLeft, plotTop, plotWidth, plotHeight);
    }

    /// <summary>
    /// Returns the closest segment within tolerance, or -1. It also returns -1 when a point is
    /// within tolerance, when any vector is strictly closer than that segment (with no tolerance
    /// check on the vector), or when a curve or stroke within 1.2 times the tolerance is strictly
    /// closer. With tolerance 0.5 and the best segment at 0.3, a curve at 0.2 gives -1 and a curve
    /// at 0.4 gives the segment.
    /// </summary>
    public int HitTestSegment(Point pos)
    {
        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out var hitTolerance))
        {
            return -1;
        }

        var scene = Scene;
        if (scene is null || scene.Segments.Count == 0)
        {
            return -1;
        }

        var tolerance = hitTolerance > 0 ? hitTolerance : 0.5;
        foreach (var point in scene.Points)
        {
            var dx = point.X - mathX;
            var dy = point.Y - mathY;
            if (dx * dx + dy * dy <= tolerance * tolerance)
            {
                return -1;
            }
        }

        // A strict comparison keeps the lower index when two segments are equally close.
        var bestIndex = -1;
        var bestDist = double.MaxValue;

        for (var i = 0; i < scene.Segments.Count; i++)
        {
            var segment = scene.Segments[i];
            var dist = GeometryArrowHead.DistanceToEdge(
                mathX,
                mathY,
                segment,
                InfiniteThrough(scene, segment));
            if (dist <= tolerance && dist < bestDist)
            {
                bestDist = dist;
                bestIndex = i;
            }
        }

        if (bestIndex < 0)
        {
            return -1;
        }

        foreach (var vector in scene.Vectors)
        {
            var vecDist = GeometryArrowHead.DistanceToSegment(
                mathX,
                mathY,
                vector.X1,
                vector.Y1,
                vector.X2,
                vector.Y2);
            if (vecDist < bestDist)
            {
                return -1;
            }
        }

        var strokeHitTolerance = tolerance * 1.2;
        foreach (var curve in scene.Curves)
        {
            var curveDist = curve.DistanceTo(mathX, mathY);
            if (curveDist <= strokeHitTolerance && curveDist < bestDist)
            {
                return -1;
            }
        }

        foreach (var stroke in scene.Strokes)
        {
            var strokeDist = stroke.DistanceTo(mathX, mathY);
            if (strokeDist <= strokeHitTolerance && strokeDist < bestDist)
            {
                return -1;
            }
        }

        return bestIndex;
    }

    /// <summary>Hit-test segment, vector, or point label (editable text).</summary>
    public GeometryLabelTargetKind HitTestLabel(Point pos, out int index) =>
        HitTestLabel(pos, out index, out _);

    /// <summary>
    /// Hit tests point, segment, vector, curve and stroke labels. A result of kind None means
    /// nothing was hit, with index -1 and an infinite distance.
    /// </summary>
    public GeometryLabelTargetKind HitTestLabel(Point pos, out int index, out double distancePlotPx)
    {
        index = -1;
        distancePlotPx = double.PositiveInfinity;
        return TryHitTestLabel(pos, out var kind, out index, out distancePlotPx)
            ? kind
            : GeometryLabelTargetKind.None;
    }

    private bool TryHitTestLabel(Point pos, out GeometryLabelTargetKind kind, out int index) =>
        TryHitTestLabel(pos, out kind, out index, out _);

    /// <summary>
    /// Asks GeometryLabelPlacement for the label under a screen position, measuring with
    /// MeasureDrawnLabel. Without a scene or usable plot metrics it returns false with kind None,
    /// index -1 and infinite distance.
    /// </summary>
    private bool TryHitTestLabel(
        Point pos,
        out GeometryLabelTargetKind kind,
        out int index,
        out double distancePlotPx)
    {
        kind = GeometryLabelTargetKind.None;
        index = -1;
        distancePlotPx = double.PositiveInfinity;
        var scene = Scene;
        if (scene is null || !TryGetPlotMetrics(
            out var plot,
            out var xMin,
            out var xMax,
            out var yMin,
            out var yMax))
        {
            return false;
        }

        kind = GeometryLabelPlacement.HitTest(
            scene,
            pos.X,
            pos.Y,
            plot.Left,
            plot.Top,
            plot.Width,
            plot.Height,
            xMin,
            xMax,
            yMin,
            yMax,
            out index,
            out distancePlotPx,
            MeasureDrawnLabel);
        return kind != GeometryLabelTargetKind.None;
    }

    /// <summary>
    /// Pixel distance from the position to the nearest point within the math tolerance. Points
    /// outside the tolerance are ignored even when they are closest, and false means none
    /// qualifies. Callers use it to let points win over labels.
    /// </summary>
    public bool TryMeasureNearestPointDistancePx(Point pos, out double distancePlotPx)
    {
        distancePlotPx = double.PositiveInfinity;
        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out var hitTolerance))
        {
            return false;
        }

        var scene = Scene;
        if (scene is null || !TryGetPlotMetrics(
                out var plot,
                out var xMin,
                out var xMax,
                out var yMin,
                out var yMax))
        {
            return false;
        }

        var tolerance = hitTolerance > 0 ? hitTolerance : 0.5;
        var best = double.PositiveInfinity;
        for (var i = 0; i < scene.Points.Count; i++)
        {
            var point = scene.Points[i];
            var mathDx = point.X - mathX;
            var mathDy = point.Y - mathY;
            if (Math.Sqrt(mathDx * mathDx + mathDy * mathDy) > tolerance)
            {
                continue;
            }

            // Measured in screen pixels, so it compares directly with the label hit distance.
            var px = GeometryLabelPlacement.MapX(point.X, plot.Left, plot.Width, xMin, xMax);
            var py = GeometryLabelPlacement.MapY(point.Y, plot.Top, plot.Height, yMin, yMax);
            var dx = pos.X - px;
            var dy = pos.Y - py;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist < best)
            {
                best = dist;
            }
        }

        if (!double.IsFinite(best))
        {
            return false;
        }

        distancePlotPx = best;
        return true;
    }

    /// <summary>
    /// Finds where a label sits now, in math units. That is the top-left of a point label, the
    /// resolved origin of a curve or stroke label, or the centre of a segment or vector label.
    /// Blank text, out-of-range indices or unusable plot metrics return false.
    /// </summary>
    private bool TryResolveLabelOriginMath(
        GeometryLabelTargetKind kind,
        int index,
        out double originMathX,
        out double originMathY)
    {
        originMathX = originMathY = 0;
        var scene = Scene;
        if (scene is null || !TryGetPlotMetrics(
                out var plot,
                out var xMin,
                out var xMax,
                out var yMin,
                out var yMax))
        {
            return false;
        }

        if (kind == GeometryLabelTargetKind.PointLabel
            && index >= 0
            && index < scene.Points.Count)
        {
            var point = scene.Points[index];
            if (string.IsNullOrWhiteSpace(point.Label))
            {
                return false;
            }

            // 13 px scaled by the plot width, the same size DrawPoints uses, so the resolved
            // origin matches the drawn label.
            var fontSize = GeometryVectorLabel.ScaleFontSize(13, plot.Width);
            var (pointTextW, pointTextH) = MeasureDrawnLabel(point.Label, fontSize);
            GeometryLabelPlacement.ResolvePointLabelTopLeft(
                point,
                pointTextW,
                pointTextH,
                plot.Left,
                plot.Top,
                plot.Width,
                plot.Height,
                xMin,
                xMax,
                yMin,
                yMax,
                out var originX,
                out var originY,
                out _,
                out _,
                scene,
                index);

            originMathX = GeometryLabelPlacement.UnmapX(originX, plot.Left, plot.Width, xMin, xMax);
            originMathY = GeometryLabelPlacement.UnmapY(originY, plot.Top, plot.Height, yMin, yMax);
            return true;
        }

        if (TryAnchoredLabelOrigin(kind, index, scene, plot, xMin, xMax, yMin, yMax, out originMathX, out originMathY))
        {
            return true;
        }

        string text;
        double x1;
        double y1;
        double x2;
        double y2;
        GeometryLabelOffset? labelOffset;
        int strokeIndex;
        if (kind == GeometryLabelTargetKind.SegmentLabel
            && index >= 0
            && index < scene.Segments.Count)
        {
            var segment = scene.Segments[index];
            text = (segment.Label ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            x1 = segment.X1;
            y1 = segment.Y1;
            x2 = segment.X2;
            y2 = segment.Y2;
            labelOffset = segment.LabelOffset;
            // strokeIndex numbers segments first and vectors after them, matching the order of the
            // strokes list built below, so placement can tell which line is the label's own.
            strokeIndex = index;
        }
        else if (kind == GeometryLabelTargetKind.VectorLabel
                 && index >= 0
                 && index < scene.Vectors.Count)
        {
            var vector = scene.Vectors[index];
            text = GeometryVectorLabel.DisplayText(vector.Label);
            if (text.Length == 0)
            {
                return false;
            }

            x1 = vector.X1;
            y1 = vector.Y1;
            x2 = vector.X2;
            y2 = vector.Y2;
            labelOffset = vector.LabelOffset;
            // With 3 segments, vector 1 gets stroke index 4.
            strokeIndex = scene.Segments.Count + index;
        }
        else
        {
            return false;
        }

        // Endpoints of every segment and vector in screen pixels. Placement uses them, with the
        // point positions, to steer the label away from them.
        var strokes = new List<(double X1, double Y1, double X2, double Y2)>(
            scene.Segments.Count + scene.Vectors.Count);
        foreach (var seg in scene.Segments)
        {
            strokes.Add((
                MapX(seg.X1, plot, xMin, xMax),
                MapY(seg.Y1, plot, yMin, yMax),
                MapX(seg.X2, plot, xMin, xMax),
                MapY(seg.Y2, plot, yMin, yMax)));
        }

        foreach (var vector in scene.Vectors)
        {
            strokes.Add((
                MapX(vector.X1, plot, xMin, xMax),
                MapY(vector.Y1, plot, yMin, yMax),
                MapX(vector.X2, plot, xMin, xMax),
                MapY(vector.Y2, plot, yMin, yMax)));
        }

        var pointPx = new List<(double X, double Y)>(scene.Points.Count);
        foreach (var point in scene.Points)
        {
            pointPx.Add((MapX(point.X, plot, xMin, xMax), MapY(point.Y, plot, yMin, yMax)));
        }

        // 16 px scaled by the plot width, the same size DrawStrokeLabels uses.
        var edgeFont = GeometryVectorLabel.ScaleFontSize(16, plot.Width);
        var (textW, textH) = MeasureDrawnLabel(text, edgeFont);
        // The obstacle list passed here is empty, so labels placed earlier in a drawing pass are
        // not taken into account.
        if (!GeometryLabelPlacement.TryResolveEdgeLabelCenter(
                x1,
                y1,
                x2,
                y2,
                labelOffset,
                textW,
                textH,
                pointPx,
                strokes,
                strokeIndex,
                [],
                plot.Left,
                plot.Top,
                plot.Width,
                plot.Height,
                xMin,
                xMax,
                yMin,
                yMax,
                out var cx,
                out var cy,
                out var leaderStartX,
                out var leaderStartY,
                out _,
                scene))
        {
            return false;
        }

        originMathX = GeometryLabelPlacement.UnmapX(cx, plot.Left, plot.Width, xMin, xMax);
        originMathY = GeometryLabelPlacement.UnmapY(cy, plot.Top, plot.Height, yMin, yMax);
        return true;
    }

    /// <summary>
    /// Shared conversion for the label code, with the same y defaults and 8 px minimum as Render,
    /// followed by widening and fitting. It returns false when the range is empty or the control
    /// too small, leaving plot at default and the bounds at zero.
    /// </summary>
    private bool TryGetPlotMetrics(
        out Rect plot,
        out double xMin,
        out double xMax,
        out double yMin,
        out double yMax)
    {
        plot = default;
        xMin = xMax = yMin = yMax = 0;
        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        var scene = Scene ?? GeometryScene.Empty;
        xMin = scene.Viewport.XMin;
        xMax = scene.Viewport.XMax;
        yMin = scene.Viewport.YMin ?? -10d;
        yMax = scene.Viewport.YMax ?? 10d;
        if (xMax <= xMin || yMax <= yMin || bounds.Width < 8 || bounds.Height < 8)
        {
            return false;
        }

        ExpandViewportToFill(bounds, ref xMin, ref xMax, ref yMin, ref yMax);
        plot = GetPlotRect(bounds, xMin, xMax, yMin, yMax);
        return plot.Width > 0 && plot.Height > 0;
    }

    /// <summary>
    /// A double tap on a label with the select tool asks for the label offset to be reset. Nothing
    /// is raised when a point is at least as close as the label. The position falls back to (0, 0)
    /// when outside the plot.
    /// </summary>
    protected override void OnDoubleTapped(TappedEventArgs e)
    {
        base.OnDoubleTapped(e);

        if (ActiveTool != DrawTool.Select)
        {
            return;
        }

        var pos = e.GetPosition(this);
        if (!TryHitTestLabel(pos, out var kind, out var index, out var distLabel) || kind == GeometryLabelTargetKind.None)
        {
            return;
        }

        if (TryMeasureNearestPointDistancePx(pos, out var distPt)
            && GeometryDrawHitRules.PreferFirstWhenCloser(distPt, distLabel))
        {
            return;
        }

        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out _))
        {
            mathX = 0d;
            mathY = 0d;
        }

        RaiseEvent(new GeometryDrawLabelMoveEventArgs(
            LabelResetRequestedEvent,
            this,
            kind,
            index,
            mathX,
            mathY));
        e.Handled = true;
    }

    public int HitTestAngleIndex(Point pos) => HitTestAngleIndex(pos, out _);

    /// <summary>
    /// Returns the angle whose arc lies closest to the position within tolerance, or -1.
    /// distanceMath is that arc distance, or positive infinity when nothing is hit.
    /// </summary>
    public int HitTestAngleIndex(Point pos, out double distanceMath)
    {
        distanceMath = double.PositiveInfinity;
        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out var hitTolerance))
        {
            return -1;
        }

        var scene = Scene;
        if (scene is null || scene.Angles.Count == 0)
        {
            return -1;
        }

        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        var (xMin, xMax, yMin, yMax) = (
            scene.Viewport.XMin,
            scene.Viewport.XMax,
            scene.Viewport.YMin ?? -10d,
            scene.Viewport.YMax ?? 10d);
        ExpandViewportToFill(bounds, ref xMin, ref xMax, ref yMin, ref yMax);
        var plot = GetPlotRect(bounds, xMin, xMax, yMin, yMax);
        var mathPerPixelX = (xMax - xMin) / Math.Max(1, plot.Width);
        // The same radius as DrawAngles: at least 28 px in math units. On 20 units over 400 px,
        // one pixel is 0.05, so 28 px is 1.4 units unless DefaultArcRadiusMath is larger.
        var arcRadiusMath = Math.Max(GeometryAngles.DefaultArcRadiusMath, 28 * mathPerPixelX);
        // 0.35 of the arc radius is used only when the tolerance is not positive.
        var arcTolerance = hitTolerance > 0 ? hitTolerance : arcRadiusMath * 0.35;

        var best = -1;
        var bestDist = double.MaxValue;
        for (var i = 0; i < scene.Angles.Count; i++)
        {
            var dist = GeometryAngles.DistanceToArc(scene.Angles[i], mathX, mathY, arcRadiusMath);
            if (dist <= arcTolerance && dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }

        if (best >= 0)
        {
            distanceMath = bestDist;
        }

        return best;
    }

    /// <summary>
    /// Nearest point within tolerance in math units, with its index, or false when there is none.
    /// Ties keep the lower index.
    /// </summary>
    public bool TryMeasureNearestPointDistanceMath(Point pos, out double distanceMath, out int pointIndex)
    {
        distanceMath = double.PositiveInfinity;
        pointIndex = -1;
        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out var hitTolerance))
        {
            return false;
        }

        var scene = Scene;
        if (scene is null)
        {
            return false;
        }

        var tolerance = hitTolerance > 0 ? hitTolerance : 0.5;
        var best = double.PositiveInfinity;
        var bestIndex = -1;
        for (var i = 0; i < scene.Points.Count; i++)
        {
            var point = scene.Points[i];
            var dx = point.X - mathX;
            var dy = point.Y - mathY;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist <= tolerance && dist < best)
            {
                best = dist;
                bestIndex = i;
            }
        }

        if (bestIndex < 0)
        {
            return false;
        }

        distanceMath = best;
        pointIndex = bestIndex;
        return true;
    }

    /// <summary>
    /// Nearest segment or vector within tolerance. Segments are scanned first, and a vector
    /// replaces a segment only when strictly closer, so at equal distance the segment wins. At most
    /// one of the two indices is set.
    /// </summary>
    public bool TryMeasureNearestEdgeDistanceMath(Point pos, out double distanceMath, out int segmentIndex, out int vectorIndex)
    {
        distanceMath = double.PositiveInfinity;
        segmentIndex = -1;
        vectorIndex = -1;
        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out var hitTolerance))
        {
            return false;
        }

        var scene = Scene;
        if (scene is null)
        {
            return false;
        }

        var tolerance = hitTolerance > 0 ? hitTolerance : 0.5;
        var bestDist = double.PositiveInfinity;
        var bestSegment = -1;
        var bestVector = -1;

        for (var i = 0; i < scene.Segments.Count; i++)
        {
            var segment = scene.Segments[i];
            var dist = GeometryArrowHead.DistanceToEdge(
                mathX,
                mathY,
                segment,
                InfiniteThrough(scene, segment));
            if (dist <= tolerance && dist < bestDist)
            {
                bestDist = dist;
                bestSegment = i;
                bestVector = -1;
            }
        }

        for (var i = 0; i < scene.Vectors.Count; i++)
        {
            var vector = scene.Vectors[i];
            var dist = GeometryArrowHead.DistanceToSegment(
                mathX,
                mathY,
                vector.X1,
                vector.Y1,
                vector.X2,
                vector.Y2);
            if (dist <= tolerance && dist < bestDist)
            {
                bestDist = dist;
                bestSegment = -1;
                bestVector = i;
            }
        }

        if (bestSegment < 0 && bestVector < 0)
        {
            return false;
        }

        distanceMath = bestDist;
        segmentIndex = bestSegment;
        vectorIndex = bestVector;
        return true;
    }

    /// <summary>
    /// Closest point within tolerance, or -1. Ties keep the lower index.
    /// </summary>
    public int HitTestPointIndex(Point pos)
    {
        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out var hitTolerance))
        {
            return -1;
        }

        var scene = Scene;
        if (scene is null)
        {
            return -1;
        }

        var tolerance = hitTolerance > 0 ? hitTolerance : 0.5;
        var bestIndex = -1;
        var bestDist = double.MaxValue;

        for (var i = 0; i < scene.Points.Count; i++)
        {
            var point = scene.Points[i];
            var dx = point.X - mathX;
            var dy = point.Y - mathY;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist <= tolerance && dist < bestDist)
            {
                bestDist = dist;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Picks, for style editing, the closest segment or vector within tolerance, or curve or stroke
    /// within 1.2 times the tolerance. Points are never returned: when PreferPointOverStrokeStyle
    /// favours the nearest point, the result is None with index -1.
    /// </summary>
    public DrawStyleTargetKind HitTestStyleTarget(Point pos, out int index)
    {
        index = -1;
        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out var hitTolerance))
        {
            return DrawStyleTargetKind.None;
        }

        var scene = Scene;
        if (scene is null)
        {
            return DrawStyleTargetKind.None;
        }

        var tolerance = hitTolerance > 0 ? hitTolerance : 0.5;
        // Squared distance to the nearest of all points, with no tolerance filter. The square root
        // is taken only at the end, and with no points the value stays double.MaxValue.
        var pointBest = double.MaxValue;
        foreach (var point in scene.Points)
        {
            var dx = point.X - mathX;
            var dy = point.Y - mathY;
            var dist = dx * dx + dy * dy;
            if (dist < pointBest)
            {
                pointBest = dist;
            }
        }

        var bestKind = DrawStyleTargetKind.None;
        var bestIndex = -1;
        var bestDist = double.MaxValue;
        var strokeHitTolerance = tolerance * 1.2;

        // Keeps the strictly closest candidate, so at equal distance the first one seen wins.
        // Segments therefore beat vectors, vectors beat curves and curves beat strokes.
        void Consider(DrawStyleTargetKind kind, int candidate, double distance, double limit)
        {
            if (candidate < 0)
            {
                return;
            }

            if (distance > limit)
            {
                return;
            }

            if (distance >= bestDist)
            {
                return;
            }

            bestKind = kind;
            bestDist = distance;
            bestIndex = candidate;
        }

        for (var i = 0; i < scene.Segments.Count; i++)
        {
            var segment = scene.Segments[i];
            Consider(
                DrawStyleTargetKind.Segment,
                i,
                GeometryArrowHead.DistanceToEdge(
                    mathX,
                    mathY,
                    segment,
                    InfiniteThrough(scene, segment)),
                tolerance);
        }

        for (var i = 0; i < scene.Vectors.Count; i++)
        {
            var vector = scene.Vectors[i];
            Consider(
                DrawStyleTargetKind.Vector,
                i,
                GeometryArrowHead.DistanceToSegment(
                    mathX,
                    mathY,
                    vector.X1,
                    vector.Y1,
                    vector.X2,
                    vector.Y2),
                tolerance);
        }

        for (var i = 0; i < scene.Curves.Count; i++)
        {
            Consider(
                DrawStyleTargetKind.Curve,
                i,
                scene.Curves[i].DistanceTo(mathX, mathY),
                strokeHitTolerance);
        }

        for (var i = 0; i < scene.Strokes.Count; i++)
        {
            Consider(
                DrawStyleTargetKind.Stroke,
                i,
                scene.Strokes[i].DistanceTo(mathX, mathY),
                strokeHitTolerance);
        }

        index = bestIndex;
        if (bestKind == DrawStyleTargetKind.None)
        {
            return DrawStyleTargetKind.None;
        }

        var pointDist = Math.Sqrt(pointBest);
        if (GeometryDrawHitRules.PreferPointOverStrokeStyle(pointDist, bestDist, tolerance))
        {
            index = -1;
            return DrawStyleTargetKind.None;
        }

        return bestKind;
    }

    public bool HitTestGeometry(Point pos)
    {
        if (!TryGetMathPoint(pos, out var mathX, out var mathY, out var hitTolerance))
        {
            return false;
        }

        return IsSelectableNear(mathX, mathY, hitTolerance);
    }

    /// <summary>
    /// Draws the grid, tick numbers, axes and the x and y letters. Each direction gets minor lines
    /// only when ShouldDrawMinor allows them for that axis's pixel length and span. Otherwise only
    /// major lines are stepped.
    /// </summary>
    private static void DrawGridAndAxes(
        DrawingContext context,
        Rect plot,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        bool showNumbers,
        bool showAxes)
    {
        var minorGrid = new Pen(new SolidColorBrush(Color.Parse("#E8EEF4")), 0.75);
        var majorGrid = new Pen(new SolidColorBrush(Color.Parse("#B8C4D0")), 1.35);
        var axis = new Pen(new SolidColorBrush(Color.Parse("#2F4A6E")), 1.5);
        var label = new SolidColorBrush(Color.Parse("#5A6B7D"));
        var typeface = new Typeface("Segoe UI, Ubuntu, sans-serif");

        var majorStep = CartesianMillimetreGrid.MajorStep(xMin, xMax, yMin, yMax);
        var minorStep = CartesianMillimetreGrid.MinorStep(majorStep);

        var drawMinorVertical = CartesianMillimetreGrid.ShouldDrawMinor(
            plot.Width,
            xMax - xMin,
            minorStep);
        var drawMinorHorizontal = CartesianMillimetreGrid.ShouldDrawMinor(
            plot.Height,
            yMax - yMin,
            minorStep);

        var xStep = drawMinorVertical ? minorStep : majorStep;
        // Starts at the first multiple of the step at or above xMin, and runs half a step past
        // xMax so floating drift does not drop the last line. With xMin -3.7 and step 1 it starts
        // at -3.
        for (var x = Math.Ceiling(xMin / xStep) * xStep; x <= xMax + xStep * 0.5; x += xStep)
        {
            // With axes on, the line at the origin is skipped because the axis is drawn there.
            if (showAxes && CartesianMillimetreGrid.IsOrigin(x, majorStep))
            {
                continue;
            }

            var px = MapX(x, plot, xMin, xMax);
            var isMajor = CartesianMillimetreGrid.IsNearMultiple(x, majorStep);
            context.DrawLine(isMajor ? majorGrid : minorGrid, new Point(px, plot.Top), new Point(px, plot.Bottom));
            if (!isMajor)
            {
                continue;
            }

            if (showNumbers)
            {
                var tick = new FormattedText(
                    FormatTick(x),
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    10,
                    label);
                context.DrawText(tick, new Point(px - tick.Width / 2, plot.Bottom + 4));
            }
        }

        var yStep = drawMinorHorizontal ? minorStep : majorStep;
        for (var y = Math.Ceiling(yMin / yStep) * yStep; y <= yMax + yStep * 0.5; y += yStep)
        {
            if (showAxes && CartesianMillimetreGrid.IsOrigin(y, majorStep))
            {
                continue;
            }

            var py = MapY(y, plot, yMin, yMax);
            var isMajor = CartesianMillimetreGrid.IsNearMultiple(y, majorStep);
            context.DrawLine(isMajor ? majorGrid : minorGrid, new Point(plot.Left, py), new Point(plot.Right, py));
            if (!isMajor)
            {
                continue;
            }

            if (showNumbers)
            {
                var tick = new FormattedText(
                    FormatTick(y),
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    10,
                    label);
                // Y numbers sit 6 px left of the plot, centred on their line.
                context.DrawText(tick, new Point(plot.Left - tick.Width - 6, py - tick.Height / 2));
            }
        }

        // When zero lies outside a range, the axis is pinned to the plot edge nearest to zero. A y
        // range entirely below zero puts the x axis at the top and any other range at the bottom.
        // The y axis likewise goes right or left.
        var y0 = yMin <= 0 && yMax >= 0
            ? MapY(0, plot, yMin, yMax)
            : yMax < 0 ? plot.Top : plot.Bottom;
        var x0 = xMin <= 0 && xMax >= 0
            ? MapX(0, plot, xMin, xMax)
            : xMax < 0 ? plot.Right : plot.Left;

        if (showAxes)
        {
            context.DrawLine(axis, new Point(plot.Left, y0), new Point(plot.Right, y0));
            context.DrawLine(axis, new Point(x0, plot.Top), new Point(x0, plot.Bottom));
        }

        var origin = new FormattedText("0", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 10, label);
        // The origin 0 is drawn only when both ranges contain zero.
        if (showNumbers && xMin <= 0 && xMax >= 0 && yMin <= 0 && yMax >= 0)
        {
            context.DrawText(origin, new Point(x0 + 4, y0 + 2));
        }

        var xLabel = new FormattedText("x", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 12, new SolidColorBrush(Color.Parse("#2F4A6E")));
        var yLabel = new FormattedText("y", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 12, new SolidColorBrush(Color.Parse("#2F4A6E")));
        if (showAxes)
        {
            context.DrawText(xLabel, new Point(plot.Right - 10, y0 - 16));
            context.DrawText(yLabel, new Point(x0 + 6, plot.Top + 2));
        }
    }

    /// <summary>
    /// Draws fitted curves in two passes, all asymptotes first, so no asymptote covers a curve.
    /// Each curve then draws up to three layers: a wide translucent press halo, a selection halo,
    /// then its own pen.
    /// </summary>
    private static void DrawFittedCurves(
        DrawingContext context,
        Rect plot,
        IReadOnlyList<GeometryFittedCurve> curves,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        int? selectedCurveIndex,
        IReadOnlyList<int>? selectedCurveIndices,
        int pressCurveIndex)
    {
        var haloPen = new Pen(
            new SolidColorBrush(Color.FromArgb(120, 46, 125, 76)),
            5,
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Round);
        var asymptotePen = new Pen(
            new SolidColorBrush(Color.Parse("#8A8A8A")),
            1.2,
            new DashStyle([5d, 4d], 0),
            lineCap: PenLineCap.Flat);

        for (var ci = 0; ci < curves.Count; ci++)
        {
            var c = curves[ci];
            // A rational curve gets a dashed vertical line at x = H when H is further than 1e-9
            // from zero and inside the visible x range.
            if (c.Kind == GeometryCurveKind.Rational && Math.Abs(c.H) > 1e-9
                              && c.H >= xMin && c.H <= xMax)
            {
                var px = MapX(c.H, plot, xMin, xMax);
                context.DrawLine(asymptotePen, new Point(px, plot.Top), new Point(px, plot.Bottom));
            }

            if (c.Kind == GeometryCurveKind.Tan)
            {
                foreach (var x in c.TangentAsymptotes())
                {
                    if (x < xMin || x > xMax)
                    {
                        continue;
                    }

                    var px = MapX(x, plot, xMin, xMax);
                    context.DrawLine(asymptotePen, new Point(px, plot.Top), new Point(px, plot.Bottom));
                }
            }
        }

        for (var ci = 0; ci < curves.Count; ci++)
        {
            var c = curves[ci];
            // Sample() gives the polyline in math coordinates, and DrawPolyline maps it to the
            // screen.
            var poly = c.Sample();
            var isSel = IsIndexSelected(ci, selectedCurveIndex, selectedCurveIndices);
            var isPress = pressCurveIndex == ci;
            if (pressCurveIndex == ci)
            {
                DrawPolyline(context, plot, poly, xMin, xMax, yMin, yMax, haloPen);
            }

            if (isSel || isPress)
            {
                DrawPolyline(context, plot, poly, xMin, xMax, yMin, yMax, StylePen(c.StrokeStyle, halo: true));
            }

            DrawPolyline(context, plot, poly, xMin, xMax, yMin, yMax, StylePen(c.StrokeStyle, halo: false));
        }
    }

    /// <summary>
    /// Layered like the curves, with a 7 px press halo. Strokes without a renderable path are
    /// skipped.
    /// </summary>
    private static void DrawStrokes(
        DrawingContext context,
        Rect plot,
        IReadOnlyList<GeometryStroke> strokes,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        int? selectedStrokeIndex,
        IReadOnlyList<int>? selectedStrokeIndices,
        int pressStrokeIndex)
    {
        var haloPen = new Pen(
            new SolidColorBrush(Color.FromArgb(120, 46, 125, 76)),
            7,
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Round);

        for (var i = 0; i < strokes.Count; i++)
        {
            var stroke = strokes[i];
            if (!stroke.HasRenderablePath)
            {
                continue;
            }

            var isSel = IsIndexSelected(i, selectedStrokeIndex, selectedStrokeIndices);
            var isPress = pressStrokeIndex == i;
            if (pressStrokeIndex == i)
            {
                DrawPolyline(context, plot, stroke.Points, xMin, xMax, yMin, yMax, haloPen);
            }

            if (isSel || isPress)
            {
                DrawPolyline(
                    context,
                    plot,
                    stroke.Points,
                    xMin,
                    xMax,
                    yMin,
                    yMax,
                    StylePen(stroke.StrokeStyle, halo: true));
            }

            DrawPolyline(
                context,
                plot,
                stroke.Points,
                xMin,
                xMax,
                yMin,
                yMax,
                StylePen(stroke.StrokeStyle, halo: false));
        }
    }

    /// <summary>
    /// The pending stroke uses one fixed pen and ignores the stroke style.
    /// </summary>
    private static void DrawStroke(
        DrawingContext context,
        Rect plot,
        GeometryStroke stroke,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        if (!stroke.HasRenderablePath)
        {
            return;
        }

        var pen = new Pen(
            new SolidColorBrush(Color.Parse("#1F6AA5")),
            2.6,
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Round);
        DrawPolyline(context, plot, stroke.Points, xMin, xMax, yMin, yMax, pen);
    }

    /// <summary>
    /// Fewer than two points draw nothing. The figure is open and unfilled, so the last point is
    /// not joined back to the first.
    /// </summary>
    private static void DrawPolyline(
        DrawingContext context,
        Rect plot,
        IReadOnlyList<(double X, double Y)> points,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        Pen pen)
    {
        if (points.Count < 2)
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            var first = points[0];
            ctx.BeginFigure(
                new Point(
                    MapX(first.X, plot, xMin, xMax),
                    MapY(first.Y, plot, yMin, yMax)),
                isFilled: false);
            for (var i = 1; i < points.Count; i++)
            {
                var p = points[i];
                ctx.LineTo(
                    new Point(
                        MapX(p.X, plot, xMin, xMax),
                        MapY(p.Y, plot, yMin, yMax)),
                    isStroked: true);
            }
        }

        context.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Only polygons with HasFill are drawn, and only as a fill with no outline.
    /// </summary>
    private static void DrawPolygons(
        DrawingContext context,
        Rect plot,
        IReadOnlyList<GeometryPolygon> polygons,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        foreach (var poly in polygons)
        {
            if (!poly.HasFill)
            {
                continue;
            }

            // Translucent fill matching stroke color (~25% alpha)
            var stroke = Color.Parse(poly.ColorHex);
            var fillBrush = new SolidColorBrush(Color.FromArgb(64, stroke.R, stroke.G, stroke.B));

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                var first = poly.Vertices[0];
                ctx.BeginFigure(
                    new Point(
                        MapX(first.X, plot, xMin, xMax),
                        MapY(first.Y, plot, yMin, yMax)),
                    isFilled: true);

                for (var i = 1; i < poly.Vertices.Count; i++)
                {
                    var v = poly.Vertices[i];
                    ctx.LineTo(
                        new Point(
                            MapX(v.X, plot, xMin, xMax),
                            MapY(v.Y, plot, yMin, yMax)),
                        isStroked: true);
                }

                // Closing the figure makes the fill cover the whole polygon.
                ctx.EndFigure(isClosed: true);
            }

            context.DrawGeometry(fillBrush, null, geometry);
        }
    }

    /// <summary>
    /// Infinite segments go through DrawInfiniteSegment and finite ones are single lines. A
    /// selected segment gets a halo drawn underneath first.
    /// </summary>
    private static void DrawSegments(
        DrawingContext context,
        Rect plot,
        GeometryScene scene,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        int? selectedIndex,
        IReadOnlyList<int>? selectedIndices)
    {
        var segments = scene.Segments;
        for (var index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            if (segment.Infinite)
            {
                if (IsIndexSelected(index, selectedIndex, selectedIndices))
                {
                    DrawInfiniteSegment(context, plot, scene, segment, xMin, xMax, yMin, yMax, halo: true);
                }

                DrawInfiniteSegment(context, plot, scene, segment, xMin, xMax, yMin, yMax, halo: false);
                continue;
            }

            var p1 = new Point(MapX(segment.X1, plot, xMin, xMax), MapY(segment.Y1, plot, yMin, yMax));
            var p2 = new Point(MapX(segment.X2, plot, xMin, xMax), MapY(segment.Y2, plot, yMin, yMax));
            if (IsIndexSelected(index, selectedIndex, selectedIndices))
            {
                context.DrawLine(SegmentPen(segment, halo: true), p1, p2);
            }

            context.DrawLine(SegmentPen(segment, halo: false), p1, p2);
        }
    }

    /// <summary>
    /// Draws each angle as a filled sector with a radius of at least 28 px, highlighted when
    /// selected. Then its measure label is centred at MeasureLabelAnchor, as a formula image when
    /// one exists and as plain text otherwise.
    /// </summary>
    private static void DrawAngles(
        DrawingContext context,
        Rect plot,
        GeometryScene scene,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        int? selectedIndex,
        IReadOnlyList<int>? selectedIndices)
    {
        if (scene.Angles.Count == 0)
        {
            return;
        }

        var mathPerPixelX = (xMax - xMin) / Math.Max(1, plot.Width);
        var arcRadiusMath = Math.Max(GeometryAngles.DefaultArcRadiusMath, 28 * mathPerPixelX);
        var radiusPx = arcRadiusMath / mathPerPixelX;

        var fillBrush = new SolidColorBrush(Color.FromArgb(48, 31, 106, 165));
        var selectedFillBrush = new SolidColorBrush(Color.FromArgb(150, 46, 125, 76));
        var fillPen = new Pen(
            new SolidColorBrush(Color.Parse("#1F6AA5")),
            1.6,
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Miter);
        var haloPen = new Pen(
            new SolidColorBrush(Color.FromArgb(210, 46, 125, 76)),
            9,
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Round);
        var selectedFillPen = new Pen(
            new SolidColorBrush(Color.Parse("#1B5E3A")),
            3.2,
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Round);
        var labelBrush = new SolidColorBrush(Color.Parse("#2F4A6E"));
        var selectedLabelBrush = new SolidColorBrush(Color.Parse("#0A4A85"));
        var typeface = new Typeface("Segoe UI, Ubuntu, sans-serif", FontStyle.Normal, FontWeight.SemiBold);

        for (var index = 0; index < scene.Angles.Count; index++)
        {
            var angle = scene.Angles[index];
            var cx = MapX(angle.VertexX, plot, xMin, xMax);
            var cy = MapY(angle.VertexY, plot, yMin, yMax);
            var start = angle.StartRadians;
            var sweep = angle.SignedSweepRadians();
            var isSelected = IsIndexSelected(index, selectedIndex, selectedIndices);
            var sectorGeometry = new StreamGeometry();
            using (var ctx = sectorGeometry.Open())
            {
                // The sector runs from the vertex out along the first arm, arcs to the end
                // direction and closes back to the vertex. Screen y points down, so the sine is
                // subtracted. The large-arc flag is set for sweeps above pi, and a positive sweep
                // arcs counterclockwise. A start of 0 and sweep of pi/2 go from (cx + r, cy) to
                // (cx, cy - r).
                ctx.BeginFigure(new Point(cx, cy), isFilled: true);
                var (ax, ay) = angle.Arm1Direction;
                ctx.LineTo(new Point(cx + ax * radiusPx, cy - ay * radiusPx), isStroked: true);
                ctx.ArcTo(
                    new Point(cx + Math.Cos(start + sweep) * radiusPx, cy - Math.Sin(start + sweep) * radiusPx),
                    new Size(radiusPx, radiusPx),
                    0,
                    Math.Abs(sweep) > Math.PI,
                    sweep >= 0 ? SweepDirection.CounterClockwise : SweepDirection.Clockwise,
                    isStroked: true);
                ctx.EndFigure(isClosed: true);
            }

            // A selected angle gets a wide halo stroke under a stronger fill and outline.
            if (isSelected)
            {
                context.DrawGeometry(null, haloPen, sectorGeometry);
                context.DrawGeometry(selectedFillBrush, selectedFillPen, sectorGeometry);
            }
            else
            {
                context.DrawGeometry(fillBrush, fillPen, sectorGeometry);
            }

            if (!angle.HasMeasureLabel)
            {
                continue;
            }

            var measureFontPx = GeometryAngles.ScaledMeasureLabelFontSize(plot.Width);
            var (labelX, labelY) = GeometryAngles.MeasureLabelAnchor(
                angle,
                arcRadiusMath,
                mathPerPixelX,
                angle.LabelOffset,
                measureFontPx);

            var formula = DrawLabelFormulaImages.TryGet(
                angle.Label,
                measureFontPx,
                LabelInk);
            if (formula is not null)
            {
                DrawLabelFormulaImages.Draw(
                    context,
                    formula,
                    new Point(
                        MapX(labelX, plot, xMin, xMax) - formula.Width * 0.5,
                        MapY(labelY, plot, yMin, yMax) - formula.Height * 0.5));
                continue;
            }

            var labelText = new FormattedText(
                GeometryLabelText.FallbackText(angle.Label.Trim()),
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                measureFontPx,
                isSelected ? selectedLabelBrush : labelBrush);
            context.DrawText(
                labelText,
                new Point(
                    MapX(labelX, plot, xMin, xMax) - labelText.Width * 0.5,
                    MapY(labelY, plot, yMin, yMax) - labelText.Height * 0.5));
        }
    }

    private static void DrawAngleWedgeGuides(
        DrawingContext context,
        Rect plot,
        GeometryScene scene,
        IReadOnlyList<GeometryAngles.AngleWedge>? guides,
        GeometryAngle? hoverPreview,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        if (guides is null || guides.Count == 0)
        {
            return;
        }

        var mathPerPixelX = (xMax - xMin) / Math.Max(1, plot.Width);
        var arcRadiusMath = Math.Max(GeometryAngles.DefaultArcRadiusMath, 28 * mathPerPixelX);
        var radiusPx = arcRadiusMath / mathPerPixelX;

        // Faint pastel wedges — same soft cyan tone as the live angle preview, labelled by index.
        var guideFill = new SolidColorBrush(Color.FromArgb(22, 31, 106, 165));
        var guideStroke = new Pen(
            new SolidColorBrush(Color.FromArgb(110, 31, 106, 165)),
            1.1,
            new DashStyle([2, 2], 0),
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Miter);
        var guideLabelBrush = new SolidColorBrush(Color.Parse("#1F6AA5"));
        var typeface = new Typeface("Segoe UI, Ubuntu, sans-serif", FontStyle.Normal, FontWeight.SemiBold);

        foreach (var wedge in guides)
        {
            // Skip wedges that already exist in the scene — those are drawn solid.
            if (scene.Angles.Any(a => GeometryAngles.MatchesWedge(a, wedge)))
            {
                continue;
            }

            var angle = wedge.ToAngle();

            // When the hover preview has the same vertex and sector, only this guide's label is
            // drawn. The preview drawn next supplies the shape.
            if (!(hoverPreview is { } preview && NearAngleArms(preview, angle)))
            {
                DrawAngleSectorGeometry(context, plot, angle,
                    radiusPx,
                    xMin, xMax, yMin, yMax, guideFill, guideStroke);
            }

            // The index label sits along the bisector at 0.55 of the arc radius.
            var (lx, ly) = angle.BisectorPoint(arcRadiusMath * 0.55);
            var labelText = new FormattedText(
                wedge.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                13,
                guideLabelBrush);
            context.DrawText(labelText, new Point(
                MapX(lx, plot, xMin, xMax) - labelText.Width * 0.5,
                MapY(ly, plot, yMin, yMax) - labelText.Height * 0.5));
        }
    }

    private static void DrawAnglePreview(
        DrawingContext context,
        Rect plot,
        GeometryAngle angle,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        var mathPerPixelX = (xMax - xMin) / Math.Max(1, plot.Width);
        var arcRadiusMath = Math.Max(GeometryAngles.DefaultArcRadiusMath, 28 * mathPerPixelX);
        var radiusPx = arcRadiusMath / mathPerPixelX;
        var previewFill = new SolidColorBrush(Color.FromArgb(36, 31, 106, 165));
        var previewStroke = new Pen(
            new SolidColorBrush(Color.FromArgb(160, 31, 106, 165)),
            1.4,
            new DashStyle([3, 2], 0),
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Miter);
        DrawAngleSectorGeometry(context, plot, angle, radiusPx, xMin, xMax, yMin, yMax, previewFill, previewStroke);
    }

    /// <summary>
    /// Builds the same sector shape as DrawAngles, with the fill and pen chosen by the caller.
    /// </summary>
    private static void DrawAngleSectorGeometry(
        DrawingContext context,
        Rect plot,
        GeometryAngle angle,
        double radiusPx,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        IBrush fill,
        IPen stroke)
    {
        var cx = MapX(angle.VertexX, plot, xMin, xMax);
        var cy = MapY(angle.VertexY, plot, yMin, yMax);
        var start = angle.StartRadians;
        var sweep = angle.SignedSweepRadians();
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(cx, cy), isFilled: true);
            var (ax, ay) = angle.Arm1Direction;
            ctx.LineTo(new Point(cx + ax * radiusPx, cy - ay * radiusPx), isStroked: true);
            ctx.ArcTo(
                new Point(cx + Math.Cos(start + sweep) * radiusPx, cy - Math.Sin(start + sweep) * radiusPx),
                new Size(radiusPx, radiusPx),
                0,
                Math.Abs(sweep) > Math.PI,
                sweep >= 0 ? SweepDirection.CounterClockwise : SweepDirection.Clockwise,
                isStroked: true);
            ctx.EndFigure(isClosed: true);
        }

        context.DrawGeometry(fill, stroke, geometry);
    }

    /// <summary>
    /// Vertices must agree within 1e-6 on each axis, and SameDrawnSector must match the sectors.
    /// </summary>
    private static bool NearAngleArms(GeometryAngle a, GeometryAngle b) =>
        Math.Abs(a.VertexX - b.VertexX) < 1e-6
        && Math.Abs(a.VertexY - b.VertexY) < 1e-6
        && GeometryAngles.SameDrawnSector(a, b);

    private static Pen SegmentPen(GeometrySegment segment, bool halo) => StylePen(segment.StrokeStyle, halo);

    /// <summary>
    /// Halo pens are 3.2 px wider than the shaft and use one fixed colour. Drawn first, they show
    /// as a border around the normal pen, so a 2 px shaft gets a 5.2 px halo. Dashed styles use 8
    /// px dashes and 5 px gaps.
    /// </summary>
    private static Pen StylePen(GeometryStrokeStyle style, bool halo)
    {
        var thickness = style.ShaftThicknessPx + (halo ? 3.2 : 0);
        var brush = new SolidColorBrush(Color.Parse(halo ? "#8AA0B8" : style.ColorHex));
        return new Pen(
            brush,
            thickness,
            style.Dashed ? new DashStyle([8, 5], 0) : null,
            PenLineCap.Round,
            PenLineJoin.Round);
    }

    /// <summary>
    /// Infinite segments collect their solid through points from the scene's points, segments and
    /// curves, and finite ones give null. Drawing and every hit test pass the same value, so hits
    /// follow what is drawn.
    /// </summary>
    private static IReadOnlyList<(double X, double Y)>? InfiniteThrough(
        GeometryScene scene,
        GeometrySegment segment) =>
        segment.Infinite
            ? GeometryInfiniteLineStroke.CollectSolidThroughPoints(
                segment,
                scene.Points,
                scene.Segments,
                scene.Curves)
            : null;

    /// <summary>
    /// Draws each piece that BuildParts returns. A piece's opacity scales the colour's alpha,
    /// clamped to 0..255, so 255 x 0.4 rounds to 102. Dashed pieces get flat caps, since round caps
    /// would extend each piece half a pen width past its end.
    /// </summary>
    private static void DrawInfiniteSegment(
        DrawingContext context,
        Rect plot,
        GeometryScene scene,
        GeometrySegment segment,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        bool halo)
    {
        foreach (var part in GeometryInfiniteLineStroke.BuildParts(
                     segment.X1,
                     segment.Y1,
                     segment.X2,
                     segment.Y2,
                     segment.Dashed,
                     InfiniteThrough(scene, segment)))
        {
            var p1 = new Point(MapX(part.X1, plot, xMin, xMax), MapY(part.Y1, plot, yMin, yMax));
            var p2 = new Point(MapX(part.X2, plot, xMin, xMax), MapY(part.Y2, plot, yMin, yMax));

            var baseColor = Color.Parse(halo ? "#8AA0B8" : segment.ColorHex);
            var brush = new SolidColorBrush(Color.FromArgb(
                (byte)Math.Clamp((int)Math.Round(baseColor.A * part.Opacity), 0, 255),
                baseColor.R,
                baseColor.G,
                baseColor.B));
            var thickness = segment.ShaftThicknessPx + (halo ? 3.2 : 0);
            var pen = new Pen(
                brush,
                thickness,
                lineCap: part.Dashed ? PenLineCap.Flat : PenLineCap.Round,
                lineJoin: PenLineJoin.Round);

            context.DrawLine(pen, p1, p2);
        }
    }

    /// <summary>
    /// A selected vector gets its halo arrow drawn first, then the normal arrow.
    /// </summary>
    private static void DrawVectors(
        DrawingContext context,
        Rect plot,
        IReadOnlyList<GeometryVector> vectors,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        int? selectedIndex,
        IReadOnlyList<int>? selectedIndices)
    {
        for (var index = 0; index < vectors.Count; index++)
        {
            var vector = vectors[index];
            var start = new Point(MapX(vector.X1, plot, xMin, xMax), MapY(vector.Y1, plot, yMin, yMax));
            var end = new Point(MapX(vector.X2, plot, xMin, xMax), MapY(vector.Y2, plot, yMin, yMax));
            if (IsIndexSelected(index, selectedIndex, selectedIndices))
            {
                DrawArrow(context, start, end, StylePen(vector.StrokeStyle, halo: true));
            }

            DrawArrow(context, start, end, StylePen(vector.StrokeStyle, halo: false));
        }
    }

    /// <summary>
    /// Draws segment and vector labels. All line endpoints and point positions are mapped to pixels
    /// first, so placement can avoid them. Segments are labelled before vectors, and each drawn
    /// label joins the placed list, so later labels steer around earlier ones.
    /// </summary>
    private static void DrawStrokeLabels(
        DrawingContext context,
        Rect plot,
        GeometryScene scene,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        GeometryLabelTargetKind selectedLabelKind,
        int? selectedLabelIndex)
    {
        var strokes = new List<(double X1, double Y1, double X2, double Y2)>(
            scene.Segments.Count + scene.Vectors.Count);
        foreach (var seg in scene.Segments)
        {
            strokes.Add((
                MapX(seg.X1, plot, xMin, xMax),
                MapY(seg.Y1, plot, yMin, yMax),
                MapX(seg.X2, plot, xMin, xMax),
                MapY(seg.Y2, plot, yMin, yMax)));
        }

        foreach (var vector in scene.Vectors)
        {
            strokes.Add((
                MapX(vector.X1, plot, xMin, xMax),
                MapY(vector.Y1, plot, yMin, yMax),
                MapX(vector.X2, plot, xMin, xMax),
                MapY(vector.Y2, plot, yMin, yMax)));
        }

        var pointPx = new List<(double X, double Y)>(scene.Points.Count);
        foreach (var point in scene.Points)
        {
            pointPx.Add((
                MapX(point.X, plot, xMin, xMax),
                MapY(point.Y, plot, yMin, yMax)));
        }

        var labelBrush = new SolidColorBrush(Color.Parse("#2F4A6E"));
        var typeface = new Typeface("Segoe UI, Ubuntu, sans-serif", FontStyle.Normal, FontWeight.Bold);
        var leaderPen = new Pen(new SolidColorBrush(Color.Parse("#A8B6C8")), 1);
        var selectedFill = new SolidColorBrush(Color.Parse("#D6E8F7"));
        var selectedPen = new Pen(new SolidColorBrush(Color.Parse("#7AA3C7")), 1);

        var placed = new List<GeometryVectorLabel.Obstacle>();
        var edgeFont = GeometryVectorLabel.ScaleFontSize(16, plot.Width);

        void DrawOne(
            string text,
            GeometryLabelTargetKind kind,
            int index,
            double mathX1,
            double mathY1,
            double mathX2,
            double mathY2,
            GeometryLabelOffset? labelOffset,
            int strokeIndex)
        {
            if (text.Length == 0)
            {
                return;
            }

            var formula = DrawLabelFormulaImages.TryGet(
                text,
                edgeFont,
                LabelInk);
            var plain = new FormattedText(
                GeometryLabelText.FallbackText(text),
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                edgeFont,
                labelBrush);
            var textW = formula?.Width ?? plain.Width;
            var textH = formula?.Height ?? plain.Height;

            // When placement finds no spot, the label is skipped.
            if (!GeometryLabelPlacement.TryResolveEdgeLabelCenter(
                    mathX1,
                    mathY1,
                    mathX2,
                    mathY2,
                    labelOffset,
                    textW,
                    textH,
                    pointPx,
                    strokes,
                    strokeIndex,
                    placed,
                    plot.Left,
                    plot.Top,
                    plot.Width,
                    plot.Height,
                    xMin,
                    xMax,
                    yMin,
                    yMax,
                    out var cx,
                    out var cy,
                    out var leaderStartX,
                    out var leaderStartY,
                    out var angleDegrees,
                    scene))
            {
                return;
            }

            // A leader line back to the edge is drawn only for labels with an offset, and only
            // when ShouldDrawLeader accepts the distance.
            if (labelOffset.HasValue
                && GeometryLabelPlacement.ShouldDrawLeader(
                    leaderStartX,
                    leaderStartY,
                    cx,
                    cy))
            {
                context.DrawLine(leaderPen, new Point(leaderStartX, leaderStartY), new Point(cx, cy));
            }

            var isSelected = selectedLabelKind == kind
                             && selectedLabelIndex is >= 0
                             && selectedLabelIndex.Value == index;

            // Box and text are rotated around the label centre by the angle placement returned, so
            // the highlight turns with the text.
            using (context.PushTransform(
                       Matrix.CreateRotation(
                           angleDegrees * Math.PI / 180,
                           new Point(cx, cy))))
            {

                if (isSelected)
                {
                    context.DrawRectangle(
                        selectedFill,
                        selectedPen,
                        new Rect(cx - textW / 2 - 3, cy - textH / 2 - 2, textW + 6, textH + 4));
                }

                var origin = new Point(cx - textW / 2, cy - textH / 2);
                if (formula is not null)
                {
                    DrawLabelFormulaImages.Draw(context, formula, origin);
                }
                else
                {
                    context.DrawText(plain, origin);
                }
            }

            // The obstacle radius is half the box diagonal: a 30 x 16 px label gives sqrt(900 +
            // 256) / 2 = 17.
            placed.Add(new GeometryVectorLabel.Obstacle(cx, cy, Math.Sqrt(textW * textW + textH * textH) * 0.5));
        }

        for (var si = 0; si < scene.Segments.Count; si++)
        {
            var segment = scene.Segments[si];
            DrawOne(
                (segment.Label ?? string.Empty).Trim(),
                GeometryLabelTargetKind.SegmentLabel,
                si,
                segment.X1,
                segment.Y1,
                segment.X2,
                segment.Y2,
                segment.LabelOffset,
                si);
        }

        for (var vi = 0; vi < scene.Vectors.Count; vi++)
        {
            var vector = scene.Vectors[vi];
            DrawOne(
                GeometryVectorLabel.DisplayText(vector.Label),
                GeometryLabelTargetKind.VectorLabel,
                vi,
                vector.X1,
                vector.Y1,
                vector.X2,
                vector.Y2,
                vector.LabelOffset,
                scene.Segments.Count + vi);
        }
    }

    /// <summary>
    /// When TryCompute gives no arrow head, only the shaft is drawn.
    /// </summary>
    private static void DrawArrow(DrawingContext context, Point start, Point tip, Pen pen)
    {
        if (!GeometryArrowHead.TryCompute(
                start.X,
                start.Y,
                tip.X,
                tip.Y,
                out var leftX,
                out var leftY,
                out var rightX,
                out var rightY,
                out _,
                out _))
        {
            context.DrawLine(pen, start, tip);
            return;
        }

        context.DrawLine(pen, start, tip);
        context.DrawLine(pen, tip, new Point(leftX, leftY));
        context.DrawLine(pen, tip, new Point(rightX, rightY));
    }

    /// <summary>
    /// Padlock offsets from the anchor: points 10 px right and 12 px up, segment and vector
    /// midpoints 6 right and 10 up, curves and strokes 8 right and 12 up.
    /// </summary>
    private static void DrawLockIndicators(
        DrawingContext context,
        Rect plot,
        GeometryScene scene,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        foreach (var point in scene.Points)
        {
            if (!point.Locked)
            {
                continue;
            }

            DrawPadlock(context, MapX(point.X, plot, xMin, xMax) + 10, MapY(point.Y, plot, yMin, yMax) - 12);
        }

        foreach (var segment in scene.Segments)
        {
            if (!segment.Locked)
            {
                continue;
            }

            var midX = (segment.X1 + segment.X2) / 2;
            var midY = (segment.Y1 + segment.Y2) / 2;
            DrawPadlock(context, MapX(midX, plot, xMin, xMax) + 6, MapY(midY, plot, yMin, yMax) - 10);
        }

        foreach (var vector in scene.Vectors)
        {
            if (!vector.Locked)
            {
                continue;
            }

            var midX = (vector.X1 + vector.X2) / 2;
            var midY = (vector.Y1 + vector.Y2) / 2;
            DrawPadlock(context, MapX(midX, plot, xMin, xMax) + 6, MapY(midY, plot, yMin, yMax) - 10);
        }

        foreach (var curve in scene.Curves)
        {
            if (!curve.Locked)
            {
                continue;
            }

            double mx; 
            double my;
            var vertex = curve.Vertex;
            if (vertex.HasValue)
            {
                (mx, my) = vertex.GetValueOrDefault();
            }
            else
            {
                (mx, my) = (curve.H, curve.K);
            }

            // For these kinds the padlock sits on the curve at the middle of its x range instead
            // of at its vertex or (H, K).
            if (curve.Kind is GeometryCurveKind.Quadratic or GeometryCurveKind.Cubic 
                or GeometryCurveKind.Rational or GeometryCurveKind.Sine
                or GeometryCurveKind.Cosine 
                or GeometryCurveKind.Sec or GeometryCurveKind.Cot or GeometryCurveKind.Tan)
            {
                mx = (curve.XMin + curve.XMax) * 0.5;
                my = curve.EvaluateY(mx);
            }

            DrawPadlock(context, MapX(mx, plot, xMin, xMax) + 8, MapY(my, plot, yMin, yMax) - 12);
        }

        foreach (var stroke in scene.Strokes)
        {
            if (!stroke.Locked || stroke.Points.Count == 0)
            {
                continue;
            }

            // Uses the middle sample: index 2 for both 5 points and 4 points.
            var mid = stroke.Points[stroke.Points.Count / 2];
            DrawPadlock(context, MapX(mid.Item1, plot, xMin, xMax) + 8, MapY(mid.Item2, plot, yMin, yMax) - 12);
        }
    }

    /// <summary>
    /// A small padlock placed from (cx, cy): a rounded 9 x 7.5 body, a three-line shackle above it,
    /// and a dot in the body.
    /// </summary>
    private static void DrawPadlock(DrawingContext context, double cx, double cy)
    {
        var brush = new SolidColorBrush(Color.Parse("#5A6B7D"));
        var pen = new Pen(brush, 1.4, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);

        var body = new Rect(cx - 4.5, cy - 1.5, 9, 7.5);
        context.DrawRectangle(brush, null, body, 1.2, 1.2);
        context.DrawLine(pen, new Point(cx - 2.6, cy - 1.5), new Point(cx - 2.6, cy - 5.2));
        context.DrawLine(pen, new Point(cx + 2.6, cy - 1.5), new Point(cx + 2.6, cy - 5.2));
        context.DrawLine(pen, new Point(cx - 2.6, cy - 5.2), new Point(cx + 2.6, cy - 5.2));
        context.DrawEllipse(
            new SolidColorBrush(Color.Parse("#FAFBFC")),
            null,
            new Point(cx, cy + 2.2),
            1.1,
            1.1);
    }

    /// <summary>
    /// A non-empty list decides alone and the scalar is ignored, so scalar 2 with the list [5]
    /// leaves index 2 unselected. Without a list, only a non-negative scalar equal to the index
    /// selects it.
    /// </summary>
    private static bool IsIndexSelected(int index, int? scalar, IReadOnlyList<int>? multi)
    {
        if (multi is { Count: > 0 })
        {
            for (var i = 0; i < multi.Count; i++)
            {
                if (multi[i] == index)
                {
                    return true;
                }
            }

            return false;
        }

        return scalar.HasValue && scalar.Value >= 0 && scalar.Value == index;
    }

    /// <summary>
    /// Forwards to IsIndexSelected, with the index moved to the first argument.
    /// </summary>
    private bool IsGeometryIndexSelected(int? scalar, IReadOnlyList<int>? multi, int index)
    {
        return IsIndexSelected(index, scalar, multi);
    }

    /// <summary>
    /// True when the lists together hold more than one index: one point plus one segment counts as
    /// 2. Scalars are not counted.
    /// </summary>
    private bool HasGroupedDrawSelection()
    {
        var count = (SelectedPointIndices?.Count ?? 0)
                    + (SelectedSegmentIndices?.Count ?? 0)
                    + (SelectedVectorIndices?.Count ?? 0)
                    + (SelectedCurveIndices?.Count ?? 0)
                    + (SelectedStrokeIndices?.Count ?? 0)
                    + (SelectedAngleIndices?.Count ?? 0);
        return count > 1;
    }

    /// <summary>
    /// True for any non-negative scalar or non-empty list of points, segments, vectors, curves or
    /// strokes. Angles are not checked.
    /// </summary>
    private bool HasAnyGeometrySelection()
    {
        if (SelectedPointIndex is >= 0
            || SelectedSegmentIndex is >= 0
            || SelectedVectorIndex is >= 0
            || SelectedCurveIndex is >= 0
            || SelectedStrokeIndex is >= 0)
        {
            return true;
        }

        return (SelectedPointIndices?.Count ?? 0) > 0
               || (SelectedSegmentIndices?.Count ?? 0) > 0
               || (SelectedVectorIndices?.Count ?? 0) > 0
               || (SelectedCurveIndices?.Count ?? 0) > 0
               || (SelectedStrokeIndices?.Count ?? 0) > 0;
    }

    /// <summary>
    /// With the area-select tool, lets a press move an already selected item instead of starting a
    /// marquee. The point under the press is tried first, then the single closest segment, vector,
    /// curve or stroke from HitTestStyleTarget. The index is filled in before raising, and the
    /// handler can still decline with -1. Returns false when no selected item was hit or claimed.
    /// </summary>
    private bool TryStartMoveOnSelectedGeometry(
        IPointer pointer,
        Point screen,
        double mathX,
        double mathY,
        double hitTolerance)
    {
        var pointHit = HitTestPointIndex(screen);
        if (pointHit >= 0 && IsGeometryIndexSelected(SelectedPointIndex, SelectedPointIndices, pointHit))
        {
            var pointArgs = new GeometryDrawPointMoveEventArgs(
                PointMoveStartedEvent,
                this,
                pointHit,
                mathX,
                mathY,
                hitTolerance);
            RaiseEvent(pointArgs);
            if (pointArgs.PointIndex >= 0)
            {
                _dragPointIndex = pointArgs.PointIndex;
                RememberDragMath(mathX, mathY);
                _capturePointer = pointer;
                pointer.Capture(this);
                UpdateCursor();
                return true;
            }
        }

        var styleKind = HitTestStyleTarget(screen, out var styleIndex);
        if (styleKind == DrawStyleTargetKind.Segment
            && styleIndex >= 0
            && IsGeometryIndexSelected(SelectedSegmentIndex, SelectedSegmentIndices, styleIndex))
        {
            var edgeArgs = new GeometryDrawEdgeMoveEventArgs(
                EdgeMoveStartedEvent,
                this,
                mathX,
                mathY,
                hitTolerance)
            {
                SegmentIndex = styleIndex
            };
            RaiseEvent(edgeArgs);
            // A claim counts when either index is non-negative after the handler ran.
            if (edgeArgs.SegmentIndex >= 0 || edgeArgs.VectorIndex >= 0)
            {
                _dragSegmentIndex = edgeArgs.SegmentIndex;
                _dragVectorIndex = edgeArgs.VectorIndex;
                RememberDragMath(mathX, mathY);
                _capturePointer = pointer;
                pointer.Capture(this);
                UpdateCursor();
                return true;
            }
        }

        if (styleKind == DrawStyleTargetKind.Vector
            && styleIndex >= 0
            && IsGeometryIndexSelected(SelectedVectorIndex, SelectedVectorIndices, styleIndex))
        {
            var edgeArgs = new GeometryDrawEdgeMoveEventArgs(
                EdgeMoveStartedEvent,
                this,
                mathX,
                mathY,
                hitTolerance)
            {
                VectorIndex = styleIndex
            };
            RaiseEvent(edgeArgs);
            if (edgeArgs.SegmentIndex >= 0 || edgeArgs.VectorIndex >= 0)
            {
                _dragSegmentIndex = edgeArgs.SegmentIndex;
                _dragVectorIndex = edgeArgs.VectorIndex;
                RememberDragMath(mathX, mathY);
                _capturePointer = pointer;
                pointer.Capture(this);
                UpdateCursor();
                return true;
            }
        }

        if (styleKind == DrawStyleTargetKind.Curve
            && styleIndex >= 0
            && IsGeometryIndexSelected(SelectedCurveIndex, SelectedCurveIndices, styleIndex))
        {
            var curveArgs = new GeometryDrawCurveMoveEventArgs(
                CurveMoveStartedEvent,
                this,
                styleIndex,
                mathX,
                mathY,
                hitTolerance);
            RaiseEvent(curveArgs);
            if (curveArgs.CurveIndex >= 0)
            {
                _dragCurveIndex = curveArgs.CurveIndex;
                // A moved curve gets its press halo at once, and the redraw below shows it.
                _pressHighlightCurveIndex = curveArgs.CurveIndex;
                RememberDragMath(mathX, mathY);
                _capturePointer = pointer;
                pointer.Capture(this);
                UpdateCursor();
                InvalidateVisual();
                return true;
            }
        }

        if (styleKind == DrawStyleTargetKind.Stroke
            && styleIndex >= 0
            && IsGeometryIndexSelected(SelectedStrokeIndex, SelectedStrokeIndices, styleIndex))
        {
            var strokeArgs = new GeometryDrawStrokeMoveEventArgs(
                StrokeMoveStartedEvent,
                this,
                styleIndex,
                mathX,
                mathY,
                hitTolerance);
            RaiseEvent(strokeArgs);
            if (strokeArgs.StrokeIndex >= 0)
            {
                _dragStrokeIndex = strokeArgs.StrokeIndex;
                _pressHighlightStrokeIndex = strokeArgs.StrokeIndex;
                RememberDragMath(mathX, mathY);
                _capturePointer = pointer;
                pointer.Capture(this);
                UpdateCursor();
                InvalidateVisual();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clears the marquee flags without raising anything. With invalidate set, a redraw removes the
    /// rectangle.
    /// </summary>
    private void CancelAreaSelectMarquee(bool invalidate)
    {
        if (!_areaSelectActive)
        {
            return;
        }

        _areaSelectActive = false;
        _areaSelectAddToSelection = false;
        _areaSelectTouchExtend = false;
        if (invalidate)
        {
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Takes a copy of the state and clears it before raising, so handlers see no marquee in
    /// progress. Movement too small for IsAreaSelectDrag is a click, which raises a zero-size
    /// click-select at the start unless ShouldKeepSelectionOnEmptyAreaSelect keeps the selection. A
    /// real drag raises the math rectangle, added to the selection as
    /// ShouldAddAreaSelectToSelection decides.
    /// </summary>
    private void CompleteAreaSelectMarquee()
    {
        if (!_areaSelectActive)
        {
            return;
        }

        var deltaScreen = _areaSelectEndScreen - _areaSelectStartScreen;
        var dx = deltaScreen.X;
        var dy = deltaScreen.Y;
        var addToSelection = _areaSelectAddToSelection;
        var touchExtend = _areaSelectTouchExtend;
        var startMathX = _areaSelectStartMathX;
        var startMathY = _areaSelectStartMathY;
        var endMathX = _areaSelectEndMathX;
        var endMathY = _areaSelectEndMathY;
        CancelAreaSelectMarquee(invalidate: true);

        if (!GeometryDrawTouchRules.IsAreaSelectDrag(dx, dy))
        {
            if (!GeometryDrawTouchRules.ShouldKeepSelectionOnEmptyAreaSelect(addToSelection))
            {
                RaiseEvent(new GeometryAreaSelectEventArgs(
                    AreaSelectCompletedEvent,
                    this,
                    startMathX,
                    startMathY,
                    startMathX,
                    startMathY,
                    addToSelection: false,
                    isClickSelect: true));
            }

            return;
        }

        var extendExisting = GeometryDrawTouchRules.ShouldAddAreaSelectToSelection(
            addToSelection,
            touchExtend);

        RaiseEvent(new GeometryAreaSelectEventArgs(
            AreaSelectCompletedEvent,
            this,
            startMathX,
            startMathY,
            endMathX,
            endMathY,
            extendExisting));
    }

    /// <summary>
    /// The screen corner always follows the pointer, but the math corner changes only inside the
    /// plot. A marquee dragged past the edge keeps its last in-plot math corner.
    /// </summary>
    private void TrackAreaSelectPointer(Point screen)
    {
        _areaSelectEndScreen = screen;
        if (TryGetMathPoint(screen, out var mathX, out var mathY, out var hitTolerance))
        {
            _areaSelectEndMathX = mathX;
            _areaSelectEndMathY = mathY;
            _lastHitTolerance = hitTolerance;
            RememberDragMath(mathX, mathY);
        }
    }

    /// <summary>
    /// Orders the corners so a drag in any direction gives a positive rectangle. Under 1 px in
    /// width or height nothing is drawn.
    /// </summary>
    private void DrawAreaSelectRectangle(DrawingContext context)
    {
        var left = Math.Min(_areaSelectStartScreen.X, _areaSelectEndScreen.X);
        var top = Math.Min(_areaSelectStartScreen.Y, _areaSelectEndScreen.Y);
        var right = Math.Max(_areaSelectStartScreen.X, _areaSelectEndScreen.X);
        var bottom = Math.Max(_areaSelectStartScreen.Y, _areaSelectEndScreen.Y);
        var width = right - left;
        var height = bottom - top;
        if (width < 1 || height < 1)
        {
            return;
        }

        var fill = new SolidColorBrush(Color.FromArgb(40, 31, 106, 165));
        var stroke = new Pen(
            new SolidColorBrush(Color.Parse("#1F6AA5")),
            1.2,
            new DashStyle([4, 3], 0),
            lineCap: PenLineCap.Flat,
            lineJoin: PenLineJoin.Miter);
        context.DrawRectangle(fill, stroke, new Rect(left, top, width, height));
    }

    /// <summary>
    /// Draws each point as a dot with its label. A selected point gets an outer ring of radius 9
    /// and a 6 px dot. Points with role CurveU use the curve colours at radius 5, and the rest use
    /// radius 5.5.
    /// </summary>
    private static void DrawPoints(
        DrawingContext context,
        Rect plot,
        GeometryScene scene,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        int? selectedIndex,
        IReadOnlyList<int>? selectedIndices,
        GeometryLabelTargetKind selectedLabelKind,
        int? selectedLabelIndex)
    {
        var points = scene.Points;
        var fill = new SolidColorBrush(Color.Parse("#C45C26"));
        var stroke = new Pen(new SolidColorBrush(Color.Parse("#8B3A12")), 1.2);
        var curveFill = new SolidColorBrush(Color.Parse("#1F6AA5"));
        var curveStroke = new Pen(new SolidColorBrush(Color.Parse("#163F66")), 1.2);
        var selectedFill = new SolidColorBrush(Color.Parse("#2E7D4C"));
        var selectedStroke = new Pen(new SolidColorBrush(Color.Parse("#1B5E3A")), 2.2);
        var labelBrush = new SolidColorBrush(Color.Parse("#2F4A6E"));
        var selectedLabelFill = new SolidColorBrush(Color.Parse("#D6E8F7"));
        var selectedLabelPen = new Pen(new SolidColorBrush(Color.Parse("#7AA3C7")), 1);
        var leaderPen = new Pen(new SolidColorBrush(Color.Parse("#A8B6C8")), 1);
        var typeface = new Typeface("Segoe UI, Ubuntu, sans-serif", FontStyle.Normal, FontWeight.Bold);

        for (var index = 0; index < points.Count; index++)
        {
            var point = points[index];
            var px = MapX(point.X, plot, xMin, xMax);
            var py = MapY(point.Y, plot, yMin, yMax);
            var isSelected = IsIndexSelected(index, selectedIndex, selectedIndices);
            var isCurve = point.Role == GeometryPointRole.CurveU;

            if (isSelected)
            {
                context.DrawEllipse(null, selectedStroke, new Point(px, py), 9, 9);
                context.DrawEllipse(selectedFill, isCurve ? curveStroke : stroke, new Point(px, py), 6, 6);
            }
            else if (isCurve)
            {
                context.DrawEllipse(curveFill, curveStroke, new Point(px, py), 5, 5);
            }
            else
            {
                context.DrawEllipse(fill, stroke, new Point(px, py), 5.5, 5.5);
            }

            if (!string.IsNullOrWhiteSpace(point.Label))
            {
                // Label placement matches TryResolveLabelOriginMath, with the same scaled 13 px
                // size and the same measured size, so a drag starts from where the label is shown.
                var pointLabelFont = GeometryVectorLabel.ScaleFontSize(13, plot.Width);
                var formula = DrawLabelFormulaImages.TryGet(
                    point.Label,
                    pointLabelFont,
                    LabelInk);
                var label = new FormattedText(
                    GeometryLabelText.FallbackText(point.Label),
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    pointLabelFont,
                    labelBrush);
                var labelW = formula?.Width ?? label.Width;
                var labelH = formula?.Height ?? label.Height;
                GeometryLabelPlacement.ResolvePointLabelTopLeft(
                    point,
                    labelW,
                    labelH,
                    plot.Left,
                    plot.Top,
                    plot.Width,
                    plot.Height,
                    xMin,
                    xMax,
                    yMin,
                    yMax,
                    out var lx,
                    out var ly,
                    out var leaderStartX,
                    out var leaderStartY,
                    scene,
                    index);

                // A leader from the point to the label centre is drawn only when the label has an
                // offset and ShouldDrawLeader accepts it.
                if (point.LabelOffset is not null
                    && GeometryLabelPlacement.ShouldDrawLeader(
                        leaderStartX,
                        leaderStartY,
                        lx + labelW / 2,
                        ly + labelH / 2))
                {
                    context.DrawLine(leaderPen, new Point(leaderStartX, leaderStartY), new Point(lx + labelW / 2, ly + labelH / 2));
                }

                // The highlight box pads the label by 3 px on each side and 2 px above and below.
                if (selectedLabelKind == GeometryLabelTargetKind.PointLabel
                    && selectedLabelIndex is >= 0
                    && selectedLabelIndex.Value == index)
                {
                    context.DrawRectangle(
                        selectedLabelFill,
                        selectedLabelPen,
                        new Rect(lx - 3, ly - 2, labelW + 6, labelH + 4));
                }

                if (formula is not null)
                {
                    DrawLabelFormulaImages.Draw(context, formula, new Point(lx, ly));
                }
                else
                {
                    context.DrawText(label, new Point(lx, ly));
                }
            }
        }
    }

    /// <summary>
    /// Curve and stroke labels are placed like point labels, at the anchor TryAnchor returns,
    /// through AsPoint with point index -1. Returns false when the kind does not match, the index
    /// is out of range, there is no anchor, or the text is blank.
    /// </summary>
    private bool TryAnchoredLabelOrigin(
        GeometryLabelTargetKind kind,
        int index,
        GeometryScene scene,
        Rect plot,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        out double originMathX,
        out double originMathY)
    {
        originMathX = originMathY = 0;
        string text;
        double mathX;
        double mathY;
        GeometryLabelOffset? labelOffset;
        if (kind == GeometryLabelTargetKind.CurveLabel
            && index >= 0
            && index < scene.Curves.Count
            && GeometryCurveLabel.TryAnchor(scene.Curves[index], out mathX, out mathY))
        {
            text = scene.Curves[index].Label;
            labelOffset = scene.Curves[index].LabelOffset;
        }
        else if (kind == GeometryLabelTargetKind.StrokeLabel
                 && index >= 0
                 && index < scene.Strokes.Count
                 && GeometryCurveLabel.TryAnchor(scene.Strokes[index], out mathX, out mathY))
        {
            text = scene.Strokes[index].Label;
            labelOffset = scene.Strokes[index].LabelOffset;
        }
        else
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var fontSize = GeometryVectorLabel.ScaleFontSize(13, plot.Width);
        var (textW, textH) = MeasureDrawnLabel(text, fontSize);
        GeometryLabelPlacement.ResolvePointLabelTopLeft(
            GeometryCurveLabel.AsPoint(mathX, mathY, text, labelOffset),
            textW,
            textH,
            plot.Left,
            plot.Top,
            plot.Width,
            plot.Height,
            xMin,
            xMax,
            yMin,
            yMax,
            out var originX,
            out var originY,
            out _,
            out _,
            scene,
            -1);

        originMathX = GeometryLabelPlacement.UnmapX(originX, plot.Left, plot.Width, xMin, xMax);
        originMathY = GeometryLabelPlacement.UnmapY(originY, plot.Top, plot.Height, yMin, yMax);
        return true;
    }

    /// <summary>
    /// Draws curve and stroke labels the same way TryAnchoredLabelOrigin locates them, so a drag
    /// starts from the drawn position. Items without an anchor get no label.
    /// </summary>
    private static void DrawAnchoredLabels(
        DrawingContext context,
        Rect plot,
        GeometryScene scene,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        GeometryLabelTargetKind selectedLabelKind,
        int? selectedLabelIndex)
    {
        var labelBrush = new SolidColorBrush(Color.Parse("#2F4A6E"));
        var labelSelectedFill = new SolidColorBrush(Color.Parse("#D6E8F7"));
        var labelSelectedPen = new Pen(new SolidColorBrush(Color.Parse("#7AA3C7")), 1);
        var leaderPen = new Pen(new SolidColorBrush(Color.Parse("#A8B6C8")), 1);
        var typeface = new Typeface("Segoe UI, Ubuntu, sans-serif", FontStyle.Normal, FontWeight.Bold);

        var pointLabelFont = GeometryVectorLabel.ScaleFontSize(13, plot.Width);
        void DrawOne(
            GeometryLabelTargetKind kind,
            int index,
            double anchorMathX,
            double anchorMathY,
            string text,
            GeometryLabelOffset? offset)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var formula = DrawLabelFormulaImages.TryGet(
                text,
                pointLabelFont,
                LabelInk);
            var plain = new FormattedText(
                GeometryLabelText.FallbackText(text),
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                pointLabelFont,
                labelBrush);
            var labelW = formula?.Width ?? plain.Width;
            var labelH = formula?.Height ?? plain.Height;
            GeometryLabelPlacement.ResolvePointLabelTopLeft(
                GeometryCurveLabel.AsPoint(anchorMathX, anchorMathY, text, offset),
                labelW,
                labelH,
                plot.Left,
                plot.Top,
                plot.Width,
                plot.Height,
                xMin,
                xMax,
                yMin,
                yMax,
                out var lx,
                out var ly,
                out var leaderStartX,
                out var leaderStartY,
                scene,
                -1);

            if (offset is not null
                && GeometryLabelPlacement.ShouldDrawLeader(
                    leaderStartX,
                    leaderStartY,
                    lx + labelW / 2,
                    ly + labelH / 2))
            {
                context.DrawLine(
                    leaderPen,
                    new Point(leaderStartX, leaderStartY),
                    new Point(lx + labelW / 2, ly + labelH / 2));
            }

            if (selectedLabelKind == kind
                && selectedLabelIndex is >= 0
                && selectedLabelIndex.Value == index)
            {
                context.DrawRectangle(
                    labelSelectedFill,
                    labelSelectedPen,
                    new Rect(lx - 3, ly - 2, labelW + 6, labelH + 4));
            }

            if (formula is not null)
            {
                DrawLabelFormulaImages.Draw(context, formula, new Point(lx, ly));
            }
            else
            {
                context.DrawText(plain, new Point(lx, ly));
            }
        }

        for (var i = 0; i < scene.Curves.Count; i++)
        {
            var curve = scene.Curves[i];
            if (GeometryCurveLabel.TryAnchor(curve, out var axMathX, out var axMathY))
            {
                DrawOne(GeometryLabelTargetKind.CurveLabel, i, axMathX, axMathY, curve.Label, curve.LabelOffset);
            }
        }

        for (var i = 0; i < scene.Strokes.Count; i++)
        {
            var stroke = scene.Strokes[i];
            if (GeometryCurveLabel.TryAnchor(stroke, out var sxMathX, out var sxMathY))
            {
                DrawOne(GeometryLabelTargetKind.StrokeLabel, i, sxMathX, sxMathY, stroke.Label, stroke.LabelOffset);
            }
        }
    }

    /// <summary>
    /// Marks the pending point with an unfilled ring of radius 6.5.
    /// </summary>
    private static void DrawPending(
        DrawingContext context,
        Rect plot,
        GeometryPoint pending,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        var pen = new Pen(new SolidColorBrush(Color.Parse("#1F6AA5")), 2);
        var px = MapX(pending.X, plot, xMin, xMax);
        var py = MapY(pending.Y, plot, yMin, yMax);
        context.DrawEllipse(null, pen, new Point(px, py), 6.5, 6.5);
    }

    /// <summary>
    /// Draws the live preview from the pending start to the current end, with a ring at the end.
    /// The vector tool draws an arrow, the infinite-line tool an infinite line, and every other
    /// tool a plain line. A start and end within 1e-9 on both axes draw nothing.
    /// </summary>
    private void DrawLiveEndpoint(
        DrawingContext context,
        Rect plot,
        GeometryPoint start,
        GeometryEndpointPreview end,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        if (Math.Abs(start.X - end.X) < 1e-9 && Math.Abs(start.Y - end.Y) < 1e-9)
        {
            return;
        }

        var liveBrush = new SolidColorBrush(Color.Parse("#1F6AA5"));
        if (ActiveTool == DrawTool.Vector)
        {
            var start2d = new Point(MapX(start.X, plot, xMin, xMax), MapY(start.Y, plot, yMin, yMax));
            var tip = new Point(MapX(end.X, plot, xMin, xMax), MapY(end.Y, plot, yMin, yMax));
            var pen = new Pen(liveBrush, 2.4, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            DrawArrow(context, start2d, tip, pen);
            context.DrawEllipse(null, new Pen(liveBrush, 2), tip, 6.5, 6.5);
            return;
        }

        if (ActiveTool == DrawTool.InfiniteLine)
        {
            var through = new GeometrySegment(
                start.X,
                start.Y,
                end.X,
                end.Y,
                "",
                Infinite: true);
            // Without a scene, a temporary one with the current viewport is built only so that
            // through points can be collected.
            var scene = Scene ?? new GeometryScene(new GraphViewport(xMin, xMax, yMin, yMax));
            DrawInfiniteSegment(context, plot, scene, through, xMin, xMax, yMin, yMax, halo: false);
            var ep = new Point(MapX(end.X, plot, xMin, xMax), MapY(end.Y, plot, yMin, yMax));
            context.DrawEllipse(null, new Pen(liveBrush, 2), ep, 6.5, 6.5);
            return;
        }

        var pen2 = new Pen(liveBrush, 2.4, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter);
        var p1 = new Point(MapX(start.X, plot, xMin, xMax), MapY(start.Y, plot, yMin, yMax));
        var p2 = new Point(MapX(end.X, plot, xMin, xMax), MapY(end.Y, plot, yMin, yMax));
        context.DrawLine(pen2, p1, p2);
        context.DrawEllipse(null, new Pen(liveBrush, 2), p2, 6.5, 6.5);
    }

    /// <summary>
    /// Maps math x to the screen, growing right from plot.Left. With plot left 36, width 400 and x
    /// range -10..10, x = 0 lands at 36 + 0.5 x 400 = 236.
    /// </summary>
    private static double MapX(double x, Rect plot, double xMin, double xMax) =>
        plot.Left + (x - xMin) / (xMax - xMin) * plot.Width;

    /// <summary>
    /// Screen y grows downward, so y = yMin lands on plot.Bottom and yMax on plot.Top.
    /// </summary>
    private static double MapY(double y, Rect plot, double yMin, double yMax) =>
        plot.Bottom - (y - yMin) / (yMax - yMin) * plot.Height;

    /// <summary>
    /// Values near zero print as 0 and near-integers as whole numbers (2.9999999999 prints 3).
    /// Anything else prints with up to two decimals (1.234 prints 1.23), always in the invariant
    /// culture.
    /// </summary>
    private static string FormatTick(double value)
    {
        if (Math.Abs(value) < 1e-12)
        {
            return "0";
        }

        if (Math.Abs(value - Math.Round(value)) < 1e-9)
        {
            return ((long)Math.Round(value)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
