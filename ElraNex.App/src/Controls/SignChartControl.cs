/*
 * Draws a SignChartScene with SkiaSharp into a WriteableBitmap, reuses that bitmap until the scene
 * reference, active tool or pixel size changes, and paints it over the control's bounds. A left
 * press captures the pointer and starts a sequence of pressed, moved and released bubbling routed
 * events. Each event carries the pointer position and a SignChartLayout computed fresh from the
 * current scene and bounds. Losing capture mid-drag also raises a release, with a default
 * position. The cursor follows the active tool and turns into a hand over a clickable point
 * reported by the layout.
 */
using System;
using System.Runtime.InteropServices;

using Avalonia;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

using ElraNex.App.ViewModels;
using ElraNex.Core.Export;
using ElraNex.Core.Plotting;

namespace ElraNex.App.Controls;

/// <summary>
/// Draws a sign chart scene into a cached bitmap and raises routed pointer
/// events for the active tool.
/// </summary>
public sealed class SignChartControl : Control
{
    public static readonly StyledProperty<SignChartScene?> SceneProperty =
        AvaloniaProperty.Register<SignChartControl, SignChartScene?>(nameof(Scene));

    public static readonly StyledProperty<SignChartTool> ActiveToolProperty =
        AvaloniaProperty.Register<SignChartControl, SignChartTool>(nameof(ActiveTool), SignChartTool.AddColumn);

    public static readonly RoutedEvent<SignChartPointerEventArgs> ChartPressedEvent =
        RoutedEvent.Register<SignChartControl, SignChartPointerEventArgs>(nameof(ChartPressed), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<SignChartPointerEventArgs> ChartMovedEvent =
        RoutedEvent.Register<SignChartControl, SignChartPointerEventArgs>(nameof(ChartMoved), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<SignChartPointerEventArgs> ChartReleasedEvent =
        RoutedEvent.Register<SignChartControl, SignChartPointerEventArgs>(nameof(ChartReleased), RoutingStrategies.Bubble);

    /// <summary>
    /// Set by a left press; a non-null value marks a drag in progress and is what lets move and
    /// release events through.
    /// </summary>
    private IPointer? _capture;
    private WriteableBitmap? _cache;
    private Size _cacheSize;
    private SignChartScene? _cacheScene;
    private SignChartTool _cacheTool;

    static SignChartControl()
    {
        // The visual is invalidated when the scene or tool changes, and EnsureCache then sees the
        // changed key and redraws.
        AffectsRender<SignChartControl>(SceneProperty, ActiveToolProperty);
        ActiveToolProperty.Changed.AddClassHandler<SignChartControl>(static (c, _) =>
        {
            c.UpdateCursor();
        });
    }

    public SignChartControl()
    {
        Focusable = true;
        UpdateCursor();
    }

    public SignChartScene? Scene
    {
        get => GetValue(SceneProperty);
        set => SetValue(SceneProperty, value);
    }

    public SignChartTool ActiveTool
    {
        get => GetValue(ActiveToolProperty);
        set => SetValue(ActiveToolProperty, value);
    }

    public event EventHandler<SignChartPointerEventArgs>? ChartPressed
    {
        add => AddHandler(ChartPressedEvent, value);
        remove => RemoveHandler(ChartPressedEvent, value);
    }

    public event EventHandler<SignChartPointerEventArgs>? ChartMoved
    {
        add => AddHandler(ChartMovedEvent, value);
        remove => RemoveHandler(ChartMovedEvent, value);
    }

    public event EventHandler<SignChartPointerEventArgs>? ChartReleased
    {
        add => AddHandler(ChartReleasedEvent, value);
        remove => RemoveHandler(ChartReleasedEvent, value);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        // Below 8 px in either dimension nothing is drawn, not even the cached bitmap.
        if (bounds.Width < 8 || bounds.Height < 8)
        {
            return;
        }

        var scene = Scene ?? SignChartScene.Empty;
        EnsureCache(scene, bounds.Size);
        if (_cache is not null)
        {
            context.DrawImage(_cache, new Rect(bounds.Size));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only a left press starts an interaction; other buttons leave the event unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        Focus(NavigationMethod.Pointer);
        _capture = e.Pointer;
        e.Pointer.Capture(this);
        RaiseEvent(CreateArgs(ChartPressedEvent, e));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var position = e.GetPosition(this);
        // The layout is recomputed on every move, even without capture, so the hover cursor
        // updates before any press.
        var layout = SignChartLayout.Compute(Scene ?? SignChartScene.Empty, (float)Bounds.Width, (float)Bounds.Height);
        UpdateCursorForPosition((float)position.X, (float)position.Y, layout);

        if (_capture is null)
        {
            return;
        }

        RaiseEvent(CreateArgs(ChartMovedEvent, e));
        e.Handled = true;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // During a drag the cursor is left as it is until the drag ends.
        if (_capture is null)
        {
            UpdateCursor();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_capture is null)
        {
            return;
        }

        // _capture is cleared before raising the release, so handlers see no active drag. It is
        // also cleared before Capture(null), so if that call leads to OnPointerCaptureLost, the
        // method returns early and no second release is raised.
        var capture = _capture;
        _capture = null;
        RaiseEvent(CreateArgs(ChartReleasedEvent, e));
        capture.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_capture is null)
        {
            return;
        }

        _capture = null;
        var scene = Scene ?? SignChartScene.Empty;
        var layout = SignChartLayout.Compute(scene, (float)Bounds.Width, (float)Bounds.Height);
        // No pointer event is available here, so the release carries default, which is Point
        // (0,0).
        RaiseEvent(new SignChartPointerEventArgs(ChartReleasedEvent, this, default, layout, scene));
    }

    private SignChartPointerEventArgs CreateArgs(RoutedEvent routed, PointerEventArgs e)
    {
        var point = e.GetPosition(this);
        var scene = Scene ?? SignChartScene.Empty;
        var layout = SignChartLayout.Compute(scene, (float)Bounds.Width, (float)Bounds.Height);
        return new SignChartPointerEventArgs(routed, this, point, layout, scene);
    }

    private void EnsureCache(SignChartScene scene, Size size)
    {
        // Ceiling followed by Max(1) yields at least one whole pixel per side; for example, bounds
        // of 300.4 x 200 give a 301 x 200 bitmap, and the same integers are compared on the next
        // call.
        var width = Math.Max(1, (int)Math.Ceiling(size.Width));
        var height = Math.Max(1, (int)Math.Ceiling(size.Height));
        // The scene is compared by reference, so editing a scene in place without replacing the
        // instance keeps the old bitmap; the active tool is also part of the key.
        if (_cache is not null &&
            ReferenceEquals(_cacheScene, scene) &&
            _cacheTool == ActiveTool &&
            (int)_cacheSize.Width == width &&
            (int)_cacheSize.Height == height)
        {
            return;
        }

        using var skBitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(skBitmap);
        canvas.Clear(SKColor.Parse("#FAFBFC"));
        SignChartImageRenderer.Draw(canvas, scene, width, height, hideTransientLabels: true);

        using var border = new SKPaint
        {
            Color = SKColor.Parse("#D5DDE5"),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            IsAntialias = true
        };
        // The half-pixel offset centers the 1 px stroke on pixel centers, so the border stays
        // sharp and inside the bitmap.
        canvas.DrawRect(0.5f, 0.5f, width - 1f, height - 1f, border);

        // The pixel format and premultiplied alpha match the SKBitmap above, so its bytes can be
        // copied across unchanged.
        var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96f, 96f), PixelFormat.Rgba8888, AlphaFormat.Premul);
        using (var framebuffer = bitmap.Lock())
        {
            int byteCount = skBitmap.ByteCount;
            var managedPixels = new byte[byteCount];
            Marshal.Copy(skBitmap.GetPixels(), managedPixels, 0, byteCount);
            // The copy length is capped at the framebuffer's row stride times height, so the write
            // cannot run past the locked buffer.
            Marshal.Copy(managedPixels, 0, framebuffer.Address, Math.Min(byteCount, framebuffer.RowBytes * height));
        }

        _cache = bitmap;
        _cacheSize = new Size(width, height);
        _cacheScene = scene;
        _cacheTool = ActiveTool;
    }

    private void UpdateCursor()
    {
        Cursor = ToolDefaultCursor();
    }

    private void UpdateCursorForPosition(float x, float y, SignChartLayout layout)
    {
        // Over a clickable point the hand cursor takes precedence over the tool's cursor.
        if (layout.HitClickablePallino(x, y))
        {
            Cursor = new Cursor(StandardCursorType.Hand);
            return;
        }

        Cursor = ToolDefaultCursor();
    }

    /// <summary>
    /// Any tool without a case here falls back to the default cursor.
    /// </summary>
    private Cursor ToolDefaultCursor() => ActiveTool switch
    {
        SignChartTool.SelectMove => new Cursor(StandardCursorType.SizeWestEast),
        SignChartTool.Label => new Cursor(StandardCursorType.Ibeam),
        SignChartTool.AddColumn => new Cursor(StandardCursorType.Cross),
        _ => Cursor.Default
    };
}

public sealed class SignChartPointerEventArgs : RoutedEventArgs
{
    public SignChartPointerEventArgs(
        RoutedEvent routedEvent,
        object source,
        Point position,
        SignChartLayout layout,
        SignChartScene scene)
        : base(routedEvent, source)
    {
        Position = position;
        Layout = layout;
        Scene = scene;
    }

    public Point Position { get; }

    public SignChartLayout Layout { get; }

    public SignChartScene Scene { get; }
}
