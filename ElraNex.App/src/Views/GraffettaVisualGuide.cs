using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraNex.App.ViewModels;
using ElraNex.App.Localization;
using ElraNex.Core.Help;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElraNex.App.Views;

sealed class GraffettaVisualGuide : IDisposable
{
    public const double MascotDisplaySize = 128;
    public const double WandLength = 42;
    public const double WandTipSize = 20;
    private const double HandOffsetY = 65;
    private readonly MainView _view;
    private readonly MainViewModel _vm;
    private readonly Control? _home;
    private readonly Canvas _overlay;
    private readonly Border _highlight;
    private readonly MatePebble _mate;
    private readonly Viewbox _mateHost;
    private readonly Line _wand; // shaft between grip and tip
    private readonly Line _grip; // dark handle near Mate's hand
    private readonly Path _tipGlow; // soft yellow aura behind the tip (native blur)
    private readonly Path _tip; // saturated gold star with hard rim
    private readonly DispatcherTimer _timer;
    private Control? _target;
    private MenuItem? _menu, _menuTarget;
    private IBrush? _originalMenuBackground;
    private Point? _matePosition;
    private int _ticks;
    private Panel? _overlayHost;
    private readonly Dictionary<Popup, (bool Overlay, bool PassThrough)> _guideMenuState = new();
    private bool _disposed;
    private readonly bool _reduced;
    private const double MoveDurationMs = 500;
    private readonly System.Diagnostics.Stopwatch _moveClock = System.Diagnostics.Stopwatch.StartNew();
    private Point _moveFrom, _moveTo;
    private double _moveStartMs;
    private bool _moving;

    private readonly record struct Approach(Point Hand, Point Offset, Point Dir);

    public GraffettaVisualGuide(MainView view, MainViewModel vm, Control? home)
    {
        // Overlay must pass input through; it is hit-test invisible.
        _overlay = new Canvas { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, ZIndex = int.MaxValue };
        _highlight = new Border { BorderBrush = Brushes.DarkOrange, BorderThickness = new Thickness(4), CornerRadius = new CornerRadius(6) };
        _mate = new MatePebble();
        _mateHost = new Viewbox { Width = MascotDisplaySize, Height = MascotDisplaySize, Stretch = Stretch.Uniform, Child = null };
        _wand = new Line { Stroke = Brushes.SaddleBrown, StrokeThickness = 5 };
        // Hand grip: added after Mate so it sits on top of the start of the
        // shaft at Mate's hand.
        _grip = new Line { Stroke = Brushes.DarkSlateGray, StrokeThickness = 8 };
        // The glow star has an outer radius of 11 and an inner of 4.5. The core on the next line
        // has 8 and 3.2, so the aura shows around every point.
        _tipGlow = CreateWandStar(outerRadius: WandTipSize / 2 + 1, innerRadius: 4.5);
        _tip = CreateWandStar(outerRadius: WandTipSize / 2 - 2, innerRadius: WandTipSize / 6.25);
        // Reduced motion is on only when the variable is exactly "1".
        _reduced = System.Environment.GetEnvironmentVariable("MATE_REDUCED_MOTION") == "1";
        _view = view;
        _vm = vm;
        _home = home;
        _overlay.Children.Add(_highlight);
        _overlay.Children.Add(_wand);
        _mateHost.Child = _mate;
        _overlay.Children.Add(_mateHost);
        _overlay.Children.Add(_grip);
        // Diffuse, semi-transparent soft-light glow (shape's own alpha drives
        // the native blur's reach; the glyph itself stays crisp below).
        _tipGlow.Fill = new SolidColorBrush(Color.FromArgb(110, 255, 230, 80));
        _tipGlow.Stroke = null;
        _tipGlow.Effect = new BlurEffect { Radius = 6 };
        // Saturated gold core inside a distinct pale rim: the star stays
        // visible at a glance, while the glow around it is what reads as the
        // aura.
        _tip.Fill = new SolidColorBrush(Color.FromRgb(255, 220, 40));
        _tip.Stroke = new SolidColorBrush(Color.FromRgb(255, 250, 180)); // pale, distinct rim
        _tip.StrokeThickness = 1.2;
        _tip.Effect = new DropShadowEffect
        {
            Color = Color.FromRgb(255, 230, 60),
            BlurRadius = 14,
            Opacity = 0.95,
            OffsetX = 0,
            OffsetY = 0,
        };
        // The glow is added before the core, so the crisp star draws on top of the blur.
        _overlay.Children.Add(_tipGlow);
        _overlay.Children.Add(_tip);
        // The 50 ms ticks drive both the layout tracking and the twinkle phase.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background, (_, _) => Update());
    }

    /// <summary>A five-pointed star built from ten alternating vertices, with
    /// the first point facing up, reaching <paramref name="outerRadius"/> from
    /// the centre at the points and dipping to <paramref name="innerRadius"/>
    /// between them; drawn into a square box of side <see cref="WandTipSize"/>.</summary>
    private static Path CreateWandStar(double outerRadius, double innerRadius)
    {
        var center = new Point(WandTipSize / 2, WandTipSize / 2);

        var figure = new PathFigure
        {
            IsClosed = true,
            StartPoint = StarVertex(center, outerRadius, -Math.PI / 2),
            Segments = [],
        };
        // Vertices step 36 degrees. Odd steps dip to the inner radius and even steps reach the
        // outer one. The closed figure returns to the first point.
        for (var i = 1; i < 10; i++)
        {
            var radius = i % 2 == 0 ? outerRadius : innerRadius;
            var angle = -Math.PI / 2 + i * Math.PI / 5;
            figure.Segments.Add(new LineSegment { Point = StarVertex(center, radius, angle) });
        }
        return new Path
        {
            Width = WandTipSize,
            Height = WandTipSize,
            Stretch = Stretch.None,
            Data = new PathGeometry { Figures = [figure] },
        };
    }

    /// <summary>Point at <paramref name="radius"/> from <paramref name="center"/>
    /// in the direction of <paramref name="angle"/> (radians).</summary>
    private static Point StarVertex(Point center, double radius, double angle) =>
        new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));

    public void Start(VisualGuideTarget target)
    {
        // Unknown topics start nothing, and the timer is never started.
        if (!Navigate(target.Topic)) return;
        var root = target.MenuRootName ?? MenuRootForTopic(target.Topic);
        if (root is not null)
        {
            _menu = _view.FindControl<MenuItem>(root);
        }
        _target = _view.FindControl<Control>(target.ControlName);
        // The gold fill is only used when the target is a menu item under a resolved menu root.
        // Plain controls get only the outline.
        if (_menu is not null && _target is MenuItem controlItem)
        {
            _menuTarget = controlItem;
            _originalMenuBackground = controlItem.Background;
            controlItem.Background = Brushes.Gold;
            TrackGuideMenuPopups(_view);
            _menu.IsSubMenuOpen = true; // open immediately (no hover/timer needed)
        }
        AttachOverlayAboveMenus();
        // Overlays are attached when PART_Popup exists. On first use the popup content is not
        // templated until after OpenPopup() returns; at Loaded the submenu exists and is attached.
        Dispatcher.UIThread.Post(AttachOverlayAboveMenus, DispatcherPriority.Loaded);
        _mateHost.IsVisible = false;
        // Everything stays hidden until the first Update positions it, so nothing flashes at the
        // canvas origin.
        _wand.IsVisible = _grip.IsVisible = _tip.IsVisible = _tipGlow.IsVisible = false;
        _highlight.IsVisible = false;
        _mate.ReducedMotion = _reduced;
        _timer.Start();
    }

    private void AttachOverlayAboveMenus()
    {
        if (_disposed) return;
        var topLevel = TopLevel.GetTopLevel(_view);
        Panel? host = null;
        if (topLevel is Visual topVisual &&
            TryGetPopupOverlayLayer(topVisual) is { } popupLayer)
        {
            host = popupLayer;
        }
        else if (topLevel is Visual hostVisual && OverlayLayer.GetOverlayLayer(hostVisual) is { } overlayLayer)
        {
            host = overlayLayer;
        }
        else if (_view.Content is Panel content)
        {
            host = content;
        }
        if (host is null) return;
        // A control can have only one parent in Avalonia, so remove it from the old host before
        // adding it to the new one.
        if (_overlay.Parent is Panel parent && !ReferenceEquals(parent, host))
        {
            parent.Children.Remove(_overlay);
        }
        _overlay.ZIndex = int.MaxValue;
        _overlayHost = host;
        if (!host.Children.Contains(_overlay)) host.Children.Add(_overlay);
    }

    private static Panel? TryGetPopupOverlayLayer(Visual visual)
    {
        var popupLayerType = typeof(OverlayLayer).Assembly.GetType("Avalonia.Controls.Primitives.PopupOverlayLayer");
        var getLayer = popupLayerType?.GetMethod(
            "GetPopupOverlayLayer",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
            binder: null,
            types: [typeof(Visual)],
            modifiers: null);
        // If the type or method is missing, this yields null and the caller falls back to the
        // regular overlay layer.
        return getLayer?.Invoke(null, [visual]) as Panel;
    }

    private bool Navigate(string topic)
    {
        switch (topic)
        {
            case "Base": _vm.SelectFormulaBaseModeCommand.Execute(null); return true;
            case "Greek": _vm.SelectFormulaGreekModeCommand.Execute(null); return true;
            case "Log": _vm.SelectFormulaLogModeCommand.Execute(null); return true;
            case "Trig": _vm.SelectFormulaTrigModeCommand.Execute(null); return true;
            case "Analysis": _vm.SelectFormulaAnalysisModeCommand.Execute(null); return true;
            case "Symbols": _vm.SelectFormulaSymbolsModeCommand.Execute(null); return true;
            case "Logic": _vm.SelectFormulaLogicModeCommand.Execute(null); return true;
            case "Chemistry": _vm.SelectFormulaChemistryModeCommand.Execute(null); return true;
            case "Matrix": _vm.SelectFormulaMatrixModeCommand.Execute(null); return true;
            case "Text": _vm.SelectTextModeCommand.Execute(null); return true;
            case "Graph": _vm.OpenGeoGebraCommand.Execute(null); return true;
            case "Draw": _vm.SelectDrawModeCommand.Execute(null); return true;
            case "SignChart": _vm.SelectSignChartModeCommand.Execute(null); return true;
            case "Ocr": _vm.SelectOcrModeCommand.Execute(null); return true;
            case "Template": if (!_vm.IsTemplatePanelOpen) _vm.ToggleTemplatePanelCommand.Execute(null); return true;
            case "File": case "Edit": case "View": case "Help": case "Settings": return true;
            default: return false;
        }
    }

    private static string? MenuRootForTopic(string topic) => topic switch
    {
        "File" => "GuideFileMenu",
        "Edit" => "GuideEditMenu",
        "View" => "GuideViewMenu",
        "Settings" => "GuideSettingsMenu",
        "Help" => "GuideHelpMenu",
        _ => null,
    };

    /// <summary>
    /// A highlighted menu item wins, then the named control, then the menu root itself.
    /// </summary>
    private Control? ResolvePointTarget() => _menuTarget as Control ?? _target ?? _menu;

    /// <summary>
    /// Convert a target control's origin into the overlay Canvas's own
    /// top-left coordinate space. All menu/control targets are children of
    /// <see cref="_view"/>'s own tree, so the topmost TopLevel provides a
    /// translation fallback when direct Canvas translation is unavailable.
    /// </summary>
    private bool TryGetOverlayPoint(Control control, out Point point, out Size size)
    {
        point = default;
        // The out parameter must be assigned on every path, so the size is set to default here.
        if (!control.IsEffectivelyVisible) { size = default; return false; }
        size = control.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return false;
        // Normal inline controls translate directly into the overlay Canvas.
        if (control.TranslatePoint(default, _overlay) is { } direct) { point = direct; return true; }
        // Menu popups live in a different popup host. Convert through root
        // coordinates, then back into the overlay's own Canvas coordinates so
        // Canvas.Left/Top can position the guide highlight directly.
        if (TopLevel.GetTopLevel(_view) is { } root &&
            control.TranslatePoint(default, root) is { } rootPoint &&
            _overlay.TranslatePoint(default, root) is { } overlayOrigin)
        {
            // Both points are in root coordinates, so the difference is the target's place inside
            // the overlay canvas.
            point = rootPoint - overlayOrigin;
            return true;
        }
        return false;
    }

    private void Update()
    {
        _ticks++;
        // Closing or disabling the assistant tears the guide down, and Dispose also stops this
        // timer.
        if (!_vm.IsGraffettaOpen || !_vm.IsGraffettaEnabled)
        {
            Dispose();
            return;
        }
        _overlay.ZIndex = int.MaxValue;
        // Submenu popups can appear only after the submenu opens, so scan on every tick. Only
        // popups not yet seen are changed.
        if (_menu is not null) TrackGuideMenuPopups(_menu);
        // This reopens the submenu once, on the second tick (about 100 ms in), if it has closed.
        // It is not retried after that.
        if (_menu is not null && _menuTarget is not null && !_menu.IsSubMenuOpen && _ticks == 2) _menu.IsSubMenuOpen = true;
        // Before the overlay has its own size, the view's size stands in.
        var overlayW = _overlay.Bounds.Width > 0 ? _overlay.Bounds.Width : _view.Bounds.Width;
        var overlayH = _overlay.Bounds.Height > 0 ? _overlay.Bounds.Height : _view.Bounds.Height;
        // Ticks still advance while layout is pending, so this wait counts towards the tick-2 and
        // tick-40 checks.
        if (overlayW <= 0 || overlayH <= 0) return; // not laid out yet
        var resolved = ResolvePointTarget();
        if (resolved is null || !TryGetOverlayPoint(resolved, out var point, out var size))
        {
            _highlight.IsVisible = _mateHost.IsVisible = _wand.IsVisible = _grip.IsVisible = _tip.IsVisible = _tipGlow.IsVisible = false;
            if (_home is not null) _home.Opacity = 1;
            // At 50 ms per tick, this shows the "unavailable" message once, about 2 s after start.
            // It only shows if the target still cannot be placed on that exact tick.
            if (_ticks == 40)
            {
                _vm.GraffettaAnswer = Localizer.T("Graffetta.GuideUnavailable");
            }
            return;
        }
        _highlight.IsVisible = true;
        Canvas.SetLeft(_highlight, point.X);
        Canvas.SetTop(_highlight, point.Y);
        _highlight.Width = size.Width;
        _highlight.Height = size.Height;
        // With reduced motion only the outline is shown. The mascot and wand stay hidden from
        // Start, and the home control keeps its opacity.
        if (_reduced) return;
        _wand.IsVisible = _grip.IsVisible = _tip.IsVisible = _tipGlow.IsVisible = _mateHost.IsVisible = true;
        // Hide the home mascot while the guiding one is out, so only one is visible. Opacity is
        // restored when the target is lost and in Dispose.
        if (_home is not null) _home.Opacity = 0;
        var targetRect = new Rect(point, size);
        Rect? bubbleRect = null;
        if (_view.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.Name == "MateBubble") is { IsEffectivelyVisible: true } bubble
            && TryGetOverlayPoint(bubble, out var bubblePoint, out var bubbleSize))
            bubbleRect = new Rect(bubblePoint, bubbleSize);
        var mateWidth = MascotDisplaySize;
        var mateHeight = MascotDisplaySize;
        var centerX = point.X + size.Width / 2.0;
        var centerY = point.Y + size.Height / 2.0;
        // The gap is 35.7 pixels. For a target whose right edge is at 300, the right-side hand is
        // at X 335.7 and Mate's left edge at 307.7.
        const double gap = 25.5 + 10.2;
        // Try each side of the target in turn; skip positions where Mate
        // would cover the target or the speech bubble.
        var approaches = new Approach[]
        {
            new(new Point(point.X + size.Width + gap, centerY), new Point(28, HandOffsetY), new Point(-1, 0)), // right of target, Mate approaches leftward
            new(new Point(point.X - gap, centerY), new Point(100, HandOffsetY), new Point(1, 0)), // left, approaches rightward
            new(new Point(centerX, point.Y + size.Height + gap), new Point(64, 8), new Point(0, -1)), // below, approaches upward
            new(new Point(centerX, point.Y - gap), new Point(64, 120), new Point(0, 1)), // above, approaches downward
        };
        Approach? chosen = null;
        Point? chosenPos = null;
        foreach (var a in approaches)
        {
            // Offset is the hand's place inside the 128-pixel mascot box, so Hand minus Offset
            // puts the hand at Hand. The Math.Max keeps the upper clamp bound at or above 8, so
            // Math.Clamp does not throw when the overlay is smaller than the mascot plus margins.
            // For example, with overlayW = 100 the bound is max(8, -36) = 8.
            var pos = new Point(
                Math.Clamp(a.Hand.X - a.Offset.X, 8, Math.Max(8, overlayW - mateWidth - 8)),
                Math.Clamp(a.Hand.Y - a.Offset.Y, 8, Math.Max(8, overlayH - mateHeight - 8)));
            var mateArea = new Rect(pos, new Size(mateWidth, mateHeight));
            // This check runs after clamping, so a side that the clamp pushes back onto the target
            // is rejected.
            if (mateArea.Intersects(targetRect)) continue;
            if (bubbleRect is { } br && mateArea.Intersects(br)) continue;
            chosen = a;
            chosenPos = pos;
            break;
        }
        // If every side is rejected, Mate falls back to the corner spot set on the next line. The
        // direction runs from the hand in that spot, the corner plus (28, HandOffsetY), to the
        // target's centre. This corner spot is not checked against the target or the bubble.
        var approach = chosen ?? new Approach(default, new Point(28, HandOffsetY), NormalizeDirection(new Point(centerX - (overlayW - 144 + 28), centerY - (overlayH - 144 + HandOffsetY))));
        // Last resort: park Mate in the bottom-right corner and point from there.
        chosenPos ??= new Point(Math.Max(8, overlayW - 144), Math.Max(8, overlayH - 144));
        var pos2 = chosenPos.Value;
        // The first move starts from the home control's spot, so Mate seems to leave from there.
        _matePosition ??= HomePosition(overlayW, overlayH);
        var mate = _matePosition.Value;
        var next = MoveTowards(mate, pos2);
        _matePosition = next;
        Canvas.SetLeft(_mateHost, next.X);
        Canvas.SetTop(_mateHost, next.Y);
        _mateHost.Width = MascotDisplaySize;
        _mateHost.Height = MascotDisplaySize;
        var handX = next.X + approach.Offset.X;
        var handY = next.Y + approach.Offset.Y;
        var grip = new Point(handX, handY);
        var wandEnd = new Point(
            grip.X + approach.Dir.X * WandLength,
            grip.Y + approach.Dir.Y * WandLength);
        _wand.StartPoint = grip;
        _wand.EndPoint = wandEnd;
        // Grip covers the first part of the shaft at Mate's hand.
        _grip.StartPoint = grip;
        _grip.EndPoint = new Point(grip.X + approach.Dir.X * 12, grip.Y + approach.Dir.Y * 12);
        // The star is drawn centred in a WandTipSize square, so offsetting by half a side puts its
        // centre on the wand's end.
        double tx = wandEnd.X - WandTipSize / 2, ty = wandEnd.Y - WandTipSize / 2;
        Canvas.SetLeft(_tipGlow, tx);
        Canvas.SetTop(_tipGlow, ty);
        Canvas.SetLeft(_tip, tx);
        Canvas.SetTop(_tip, ty);
        // Twinkle swings between 0.64 and 1.0 with a period of about 18 ticks (about 0.9 s). Glow
        // opacity follows it from about 0.77 to 0.9.
        var twinkle = 0.82 + 0.18 * Math.Sin(_ticks * 0.35);
        _tip.Opacity = twinkle;
        _tipGlow.Opacity = 0.55 + 0.35 * twinkle;
        // Scale about the star's centre, so the glow pulses in place on the wand's tip.
        _tipGlow.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        // The glow's scale runs from 0.93 to 1.17 on the same phase as the twinkle.
        var tipScale = 1.05 + 0.12 * Math.Sin(_ticks * 0.35);
        _tipGlow.RenderTransform = new ScaleTransform(tipScale, tipScale);
    }

    /// <summary>Mate's starting position: the home control's position when it
    /// can be located, otherwise the bottom-right of the drawable area.</summary>
    private Point HomePosition(double overlayW, double overlayH) =>
        _home is not null && TryGetOverlayPoint(_home, out var p, out _)
            ? p
            : new Point(Math.Max(8, overlayW - 144), Math.Max(8, overlayH - 144));

    private static Point NormalizeDirection(Point v)
    {
        var length = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        // A zero-length vector has no direction, so point straight up instead of dividing by zero.
        return length < 1e-6 ? new Point(0, -1) : new Point(v.X / length, v.Y / length);
    }

    /// <summary>Linear move over <see cref="MoveDurationMs"/>; starts a new move
    /// after arrival or when the destination shifts by more than 6 pixels.</summary>
    private Point MoveTowards(Point current, Point destination)
    {
        var now = _moveClock.Elapsed.TotalMilliseconds;
        // A new move starts from the current interpolated point, so a moving target bends the path
        // without a jump. Shifts of 6 pixels or less keep the running move.
        if (!_moving || Distance(_moveTo, destination) > 6)
        {
            _moveFrom = current;
            _moveTo = destination;
            _moveStartMs = now;
            _moving = true;
        }
        var t = Math.Clamp((now - _moveStartMs) / MoveDurationMs, 0, 1);
        // After arrival, the next call starts a fresh move from the destination to itself, so Mate
        // stays put.
        if (t >= 1) { _moving = false; return _moveTo; }
        return new Point(
            _moveFrom.X + (_moveTo.X - _moveFrom.X) * t,
            _moveFrom.Y + (_moveTo.Y - _moveFrom.Y) * t);
    }

    private static double Distance(Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private void TrackGuideMenuPopups(Visual scope)
    {
        foreach (var popup in scope.GetVisualDescendants().OfType<Popup>()
            .Concat(scope.GetLogicalDescendants().OfType<Popup>())
            .Where(p => p.Name == "PART_Popup" && !_guideMenuState.ContainsKey(p)))
        {
            // Store the original flags before overwriting them, so Dispose can restore them. The
            // query is lazy, so a popup found in both the visual and the logical tree is already
            // in the dictionary the second time. It is skipped then, and its original state is not
            // replaced by the guide's values.
            _guideMenuState[popup] = (popup.ShouldUseOverlayLayer, popup.OverlayDismissEventPassThrough);
            // Move this submenu into Avalonia's own overlay layer without
            // changing hover state or opening any new UI. Keep pointer events
            // passing through so pointing at File -> Open does not dismiss it.
            popup.ShouldUseOverlayLayer = true;
            popup.OverlayDismissEventPassThrough = true;
        }
    }

    private void RestoreGuideMenuMode()
    {
        foreach (var (popup, state) in _guideMenuState)
        {
            popup.ShouldUseOverlayLayer = state.Overlay;
            popup.OverlayDismissEventPassThrough = state.PassThrough;
        }
        _guideMenuState.Clear();
    }

    public void Dispose()
    {
        // Set this first, so an AttachOverlayAboveMenus already posted to the dispatcher returns
        // without re-adding the overlay.
        _disposed = true;
        _timer.Stop();
        _moving = false;
        _matePosition = null;
        _highlight.IsVisible = _mateHost.IsVisible = _wand.IsVisible = _grip.IsVisible = _tip.IsVisible = _tipGlow.IsVisible = false;
        if (_overlayHost is not null)
        {
            _overlayHost.Children.Remove(_overlay);
            _overlayHost = null;
        }
        if (_home is not null) _home.Opacity = 1;
        // Put back the menu item's own background saved in Start.
        if (_menuTarget is not null) _menuTarget.Background = _originalMenuBackground;
        if (_menu is not null) _menu.IsSubMenuOpen = false;
        RestoreGuideMenuMode();
        _menu = null;
        _menuTarget = null;
        _target = null;
    }
}
