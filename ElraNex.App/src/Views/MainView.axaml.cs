/*
 * Hosts the main editing view. The constructor loads the XAML, attaches pointer, keyboard, drop
 * and scroll hooks to the named controls, and subscribes to host device and deactivation events.
 * Callbacks that may arrive off the UI thread, such as guide requests, host deactivation and
 * device metric changes, are re-posted through Dispatcher.UIThread before they touch controls. A
 * window close is cancelled first and then routed through RequestCloseAsync, unless
 * _closeWithoutPrompt is set. The draw panel switches between a full-width overlay and its side
 * column, and each layout change ends in SyncDrawToolRailWrap, which a depth counter keeps from
 * re-entering itself.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia;
using ElraNex.App.Controls;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.Core.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AvaloniaAnimation = Avalonia.Animation.Animation;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Many handlers return early while this is null, so they do nothing until a view model is set.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// When true, HandleHostClosing returns without cancelling, so the window closes with no
    /// prompt.
    /// </summary>
    private bool _closeWithoutPrompt;
    private Cursor? _cursorBeforeOcrBusy;

    /// <summary>
    /// Holds the running guide. OnGraffettaGuideRequested disposes it before starting another, so
    /// at most one guide runs at a time.
    /// </summary>
    private GraffettaVisualGuide? _visualGuide;

    public MainView()
    {
        // This field is readonly, so only the constructor can assign it.
        _sheetImages = new SheetImageCache();
        // The generated InitializeComponent(bool) loads the XAML and assigns the x:Name fields;
        // the parameterless one in MainView.DrawHandlers would only load it.
        InitializeComponent(loadXaml: true);

        // These hooks look up x:Name controls with FindControl, so they must run after
        // InitializeComponent. Before that, lookups return null and AttachDrawToolRailWrap, for
        // one, silently attaches nothing.
        DataContextChanged += OnDataContextChanged;
        AttachDrawToolRailWrap();
        AttachSheetPinchZoom();
        AttachSheetImageDrop();
        AttachSheetBackgroundClearSelection();
        HookMathKeyboard();
        AttachTextBoxSystemKeyboard();
        AttachTouchRecovery();
        ApplyTouchScrollBars();

        // Removed again in OnDetachedFromVisualTree.
        AppHost.DeviceInfoChanged += OnDeviceInfoChangedForScrollBars;
        AppHost.DeviceInfoChanged += OnAndroidDrawLayoutMetricsChanged;
        AppHost.HostDeactivated += OnAndroidHostDeactivated;
        // On Android the rail layout is applied once on the first Loaded, and the handler then
        // removes itself.
        if (AppHost.IsAndroid)
            Loaded += OnAndroidDrawToolRailLoaded;
        if (AppHost.IsBrowser)
            SizeChanged += OnBrowserFirstSizeChanged;

        // Sheet rows mark their presses handled, so the touch pipeline listens with
        // handledEventsToo. Ctrl+wheel zoom tunnels, so it runs before the sheet ScrollViewer
        // scrolls.
        AddHandler(PointerPressedEvent, OnTouchPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnTouchPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(PointerWheelChangedEvent, OnWindowPointerWheelChanged, RoutingStrategies.Tunnel);

        // If the sheet ScrollViewer is not found, neither drag scrolling nor the scrollbar marker
        // is installed.
        if (this.FindControl<ScrollViewer>("SheetScrollViewer") is { } sheetScroll)
        {
            var hooks = new SheetScrollHooks { sheetScroll = sheetScroll, owner = this };
            hooks.InstallDragScroll();
            sheetScroll.TemplateApplied += hooks.OnTemplateApplied;
            // The marker object has no field of its own, so only this TemplateApplied subscription
            // keeps it alive.
            sheetScroll.TemplateApplied += new SheetScrollBarMarker { sheetForBars = sheetScroll }.OnTemplateApplied;
        }
    }

    /// <summary>
    /// A target starts a visual guide that points at its control; null ends the running one.
    /// The mascot beside the assistant ("GraffettaMate") is the guide's home.
    /// </summary>
    private void OnGraffettaGuideRequested(ElraNex.Core.Help.VisualGuideTarget? target)
    {
        // Off the UI thread the call re-posts itself and returns, so the body below always runs on
        // the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnGraffettaGuideRequested(target));
            return;
        }

        // Disposing first means a null target stops the current guide, and a new target replaces
        // it.
        _visualGuide?.Dispose();
        _visualGuide = null;
        if (target is null || _vm is null)
            return;

        // FindControl returns null if "GraffettaMate" is absent, and that null is passed to the
        // guide as it is.
        _visualGuide = new GraffettaVisualGuide(this, _vm, this.FindControl<Control>("GraffettaMate"));
        _visualGuide.Start(target);
    }

    /// <summary>
    /// This is null when the top level is not a Window.
    /// </summary>
    private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;

    private IStorageProvider? ResolveStorageProvider() =>
        TopLevel.GetTopLevel(this)?.StorageProvider;

    /// <summary>
    /// Per-gesture state for text drag selection and row drags. A line index of -1 means no drag is
    /// active.
    /// </summary>
    private bool _textDragSelecting;
    private int _textDragLineIndex = -1;
    private Point _textDragOrigin;
    private bool _textDragPendingEdge;
    private bool _textDragEdgeFromLeft;
    private int _textRowDragLine = -1;
    private Point _textRowDragOrigin;
    private int _formulaRowDragLine = -1;
    private Point _formulaRowDragOrigin;
    /// <summary>
    /// Lookup tables from a sheet line index to the controls built for that line.
    /// </summary>
    private readonly Dictionary<int, TextBlock> _textBlocksByLine = new();
    private readonly Dictionary<int, Panel> _textHostsByLine = new();
    private readonly Dictionary<int, Border> _textCaretsByLine = new();
    private readonly Dictionary<int, Border> _lineBordersByIndex = new();
    private readonly Dictionary<int, FormulaRenderer> _formulaRenderersByLine = new();
    private readonly Dictionary<int, StackPanel> _contentStacksByLine = new();
    private readonly Dictionary<int, TextBlock> _lineKindMarksByIndex = new();
    private const string LineKindMarkTag = "kind";

    /// <summary>
    /// Line reorder drag state. _lineReorderFromIndex is -1 when no line is being dragged, and
    /// _lineReorderMoved separates a drag from a plain press.
    /// </summary>
    private bool _lineReorderDragging;
    private bool _lineReorderMoved;
    private int _lineReorderFromIndex = -1;
    private int _lineReorderInsertBefore;
    private Point _lineReorderStart;
    private Border? _lineReorderSourceBorder;
    private Border? _lineDropIndicator;
    private Control? _lineReorderCapture;
    private int _imageDropHighlightIndex = -1;

    /// <summary>
    /// The same drag-and-drop state for formulario entries, which are identified by a string id
    /// rather than an index.
    /// </summary>
    private bool _formularioDragging;
    private bool _formularioMoved;
    private string? _formularioDragId;
    private int _formularioInsertBefore;
    private Point _formularioDragStart;
    private Border? _formularioSourceBorder;
    private Border? _formularioDragHandle;
    private Border? _formularioDropIndicator;

    /// <summary>
    /// Pointer X and panel width captured when a side or template panel resize begins.
    /// </summary>
    private bool _sidePanelResizing;
    private double _sidePanelResizeStartX;
    private double _sidePanelResizeStartWidth;
    private bool _templatePanelResizing;
    private double _templatePanelResizeStartX;
    private double _templatePanelResizeStartWidth;

    private void OnAnyGotFocus(object? sender, RoutedEventArgs e)
    {
        if (_vm == null)
            return;

        // Focus events raised on the view itself are ignored; only descendants count.
        if (ReferenceEquals(e.Source, this))
            return;

        // Focusing either label box clears the sheet line selection, and focus elsewhere leaves it
        // unchanged.
        if (e.Source is TextBox tb &&
            tb.Name is "DrawLabelBox" or "SignChartLabelBox")
            _vm.ClearLineSelection();
    }

    /// <summary>
    /// This is an async void handler, so any exception is caught and logged here instead of
    /// escaping to the dispatcher.
    /// </summary>
    private async void OnExitClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            await RequestCloseAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("MainView.OnExitClick", ex);
        }
    }

    /// <summary>
    /// 主窗 Closing 统一在此拦截：有修改则询问保存。
    /// </summary>
    public async void HandleHostClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_closeWithoutPrompt)
            return;

        // Cancel must be set before the first await, because the window reads it once this handler
        // yields. Any close after that has to be requested again.
        e.Cancel = true;
        try
        {
            await RequestCloseAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("MainView.HandleHostClosing", ex);
        }
    }

    public void HandleHostDeactivated() =>
        _vm?.RequestAutoSaveOnWindowFocusLost();

    private void OnAndroidHostDeactivated()
    {
        // The local function lets the same call run inline on the UI thread or be posted from
        // another thread.
        void Flush() => HandleHostDeactivated();
        if (Dispatcher.UIThread.CheckAccess())
            Flush();
        else
            Dispatcher.UIThread.Post(Flush);
    }

    private void OnAndroidDrawToolRailLoaded(object? sender, RoutedEventArgs e)
    {
        // The handler unsubscribes itself so the layout is applied on the first Loaded only.
        Loaded -= OnAndroidDrawToolRailLoaded;
        ApplyAndroidDrawToolRailLayout();
    }

    private void OnAndroidDrawLayoutMetricsChanged()
    {
        // DeviceInfoChanged is subscribed on every platform, so other platforms are filtered out
        // here.
        if (!AppHost.IsAndroid)
            return;

        void Apply() => ApplyAndroidDrawToolRailLayout();
        if (Dispatcher.UIThread.CheckAccess())
            Apply();
        else
            Dispatcher.UIThread.Post(Apply);
    }

    private void ApplyDrawWindowLayout()
    {
        var panel = this.FindControl<Border>("SidePlotPanel");
        if (panel is null)
            return;

        // The full-screen layout applies only when both flags are true. The panel spans columns 0
        // to 2, Width NaN lets it stretch, and ZIndex 3 lifts it above its siblings.
        if (_vm is { IsDrawFullscreen: true, IsDrawPanelOpen: true })
        {
            Grid.SetColumn(panel, 0);
            Grid.SetColumnSpan(panel, 3);
            panel.Width = double.NaN;
            panel.MaxWidth = double.PositiveInfinity;
            panel.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.ZIndex = 3;
        }
        else
        {
            // This returns the panel to column 2 at normal z-order.
            Grid.SetColumn(panel, 2);
            Grid.SetColumnSpan(panel, 1);
            panel.ZIndex = 0;
            panel.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Width is rebound to SidePlotPanelWidth because the full-screen branch gave it a
            // local value. Without a view model there is no source to bind to.
            if (_vm is not null)
                panel.Bind(Layoutable.WidthProperty, new Binding("SidePlotPanelWidth"));
        }

        SyncDrawToolRailWrap();
    }

    private void ApplyAndroidDrawToolRailLayout()
    {
        if (!AppHost.IsAndroid)
            return;

        var plotContent = this.FindControl<Panel>("SidePlotContent");
        if (plotContent is not null)
            plotContent.Margin = new Thickness(8, 8, 4, 8);

        var railScroll = this.FindControl<ScrollViewer>("DrawToolRailScroll");
        if (railScroll is null)
            return;

        DockPanel.SetDock(railScroll, Dock.Left);
        railScroll.Margin = new Thickness(0, 4, 6, 0);
        // Clearing the local MaxWidth lets the value from XAML or styles apply again.
        railScroll.ClearValue(MaxWidthProperty);
        railScroll.Padding = new Thickness(0, 0, 2, 0);
        railScroll.ClipToBounds = true;
        // With both scrollbars disabled the rail cannot scroll, so its tools must fit through the
        // wrap that SyncDrawToolRailWrap computes.
        railScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        railScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        SyncDrawToolRailWrap();
    }

    private void AttachDrawToolRailWrap()
    {
        var scroll = this.FindControl<ScrollViewer>("DrawToolRailScroll");
        if (scroll is null)
            return;

        scroll.SizeChanged += OnDrawToolRailScrollSizeChanged;
        SizeChanged += OnMainViewSizeChangedForDrawTools;
        // This lambda is never removed, so the wrap is re-synced on every Loaded.
        Loaded += (_, _) => SyncDrawToolRailWrap();
    }

    private void OnDrawToolRailScrollSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A re-sync runs on a height change, or on the first real layout when the previous height
        // is 0 or less.
        if (e.HeightChanged || e.PreviousSize.Height <= 0)
            SyncDrawToolRailWrap();
    }

    private void OnMainViewSizeChangedForDrawTools(object? sender, SizeChangedEventArgs e)
    {
        // Width changes matter only while the draw panel is open.
        if (e.WidthChanged && _vm is { IsDrawPanelOpen: true })
            SyncDrawToolRailWrap();
    }

    /// <summary>
    /// This counter is greater than 0 while SyncDrawToolRailWrap is running.
    /// </summary>
    private int _drawRailSyncDepth;
    private int _drawLabelFocusRetries;
    private bool _sheetBackgroundClearAttached;
    private SheetTextInputClient? _sheetImeClient;
    private bool _touchImeEnabled;
    private bool _touchTapOnSheetLine;
    private int _touchWritingArmedLine;
    private Point _touchPressPosition;
    private int _touchPressLineIndex;
    private bool _touchPressOnGraphMedia;
    /// <summary>
    /// This slop distance is measured in device-independent pixels.
    /// </summary>
    private const double TouchGestureSlop = 48;
    private ContextMenu? _compactMenu;
    private bool _mathKeyboardHooked;
    /// <summary>
    /// Two taps on a graph line within this many milliseconds count as a double tap.
    /// </summary>
    private const int SheetGraphEditDoubleTapMs = 450;
    private int _sheetGraphEditArmLine;
    private long _sheetGraphEditArmTimestamp;
    private int _sheetGraphEditPressLine;
    private Point _sheetGraphEditPressOrigin;
    private bool _sheetGraphEditPressMoved;
    private Panel? _formulaSymbolHome;
    private int _formulaSymbolHomeIndex;
    private bool _formulaSymbolPopupAttached;
    private const double NarrowBrowserWidth = 700;
    private const double TouchSlotTolerance = 22;
    private const double TouchSlotMinScreenHeight = 24;
    private const double TouchSlotTargetScreenHeight = 32;
    private const double TouchScrollBarSize = 56;
    private const double TouchSlotAmbiguityMargin = 6;
    private const double TouchFilledSlotTolerance = 12;
    private RowNode? _touchSlotTarget;
    private bool _touchSlotAmbiguous;
    private double _touchSlotScreenHeight;
    private double _touchSlotsMinScreenHeight;
    private double _pinchStartZoom;
    private bool _pinching;
    private SheetPinchGestureRecognizer? _sheetPinch;
    private readonly SheetImageCache _sheetImages;
    private const string PageKeepTogetherTag = "page-keep-together";
    private const string TrailingBlankPageTag = "trailing-blank-page";
    private bool _textBoxKeyboard;
    private bool _textBoxKeyboardAttached;
    private Action<bool>? _hostSoftKeyboardOpen;
    private TextBox? _drawLabelSymbolsTarget;
    private int _drawLabelSymbolsSelStart;
    private int _drawLabelSymbolsSelEnd;
    private bool _touchRecoveryAttached;

    /// <summary>
    /// The depth counter blocks nested calls, for example from size-change handlers raised while
    /// SyncDrawToolRailWrapCore changes layout. The finally block resets it even if the core call
    /// throws.
    /// </summary>
    private void SyncDrawToolRailWrap()
    {
        if (_drawRailSyncDepth > 0)
            return;
        _drawRailSyncDepth++;
        try
        {
            SyncDrawToolRailWrapCore();
        }
        finally
        {
            _drawRailSyncDepth--;
        }
    }
}
