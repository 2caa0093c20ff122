/*
 * Covers one screen with a borderless topmost window that shows the supplied frozen image. It dims
 * everything outside the rectangle the user drags with the left button and then reports the chosen
 * area. The window is sized in device-independent units from the screen's pixel bounds and
 * scaling. Pointer positions are kept in window coordinates and are converted to whole-desktop
 * physical pixels only when the drag ends. A hit-test-invisible child control repaints through the
 * owner's PaintSelection whenever the drag state changes, and SelectionCompleted is posted to the
 * UI thread with the region, or with null on Escape.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ElraNex.App.Localization;
using System;
using System.Globalization;

namespace ElraNex.App.Views;

/// <summary>Schermata congelata + ritaglio a trascinamento (screenshot in-app).</summary>
internal sealed partial class ScreenRegionCaptureOverlay : Window
{
    /// <summary>
    /// Physical-pixel bounds of the covered screen; its origin is the offset added to every
    /// reported region.
    /// </summary>
    private readonly PixelRect _screenBounds;
    /// <summary>
    /// Physical pixels per DIP for this screen; for example, 1.5 turns a 1920-pixel-wide screen
    /// into a 1280-unit-wide window.
    /// </summary>
    private readonly double _scaling;
    /// <summary>
    /// The original bytes are handed back unchanged in every result alongside the region.
    /// </summary>
    private readonly byte[] _freezePng;
    private readonly Bitmap _freezeBitmap;
    private readonly SelectionLayer _layer;
    /// <summary>
    /// Drag endpoints in window DIPs; both stay at the default origin until the first press, which
    /// PaintSelection uses to detect the idle state.
    /// </summary>
    private Point _startClient;
    private Point _endClient;
    private bool _dragging;

    public event EventHandler<ScreenRegionSelection?>? SelectionCompleted;

    /// <summary>A borderless topmost window over one screen, showing its frozen frame.</summary>
    public ScreenRegionCaptureOverlay(Screen screen, byte[] freezePng)
    {
        _screenBounds = screen.Bounds;
        _scaling = screen.Scaling;
        _freezePng = freezePng;
        using (var stream = new System.IO.MemoryStream(freezePng))
            _freezeBitmap = new Bitmap(stream);
        _layer = new SelectionLayer(this);

        SystemDecorations = Avalonia.Controls.WindowDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        // Position takes physical pixels while Width and Height take DIPs, hence the division by
        // scaling so the window covers exactly this screen.
        Position = _screenBounds.Position;
        Width = _screenBounds.Width / _scaling;
        Height = _screenBounds.Height / _scaling;
        Cursor = new Cursor(StandardCursorType.Cross);
        // The image is stretched to the window, and the layer stacked above it paints the dimming,
        // frame and labels.
        Content = new Panel
        {
            Children = { new Image { Source = _freezeBitmap, Stretch = Stretch.Fill }, _layer },
        };

        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        KeyDown += OnKeyDown;
        Closed += OnWindowClosed;
    }

    /// <summary>A rectangle in this window's DIPs as physical pixels of the whole desktop.</summary>
    private PixelRect ClientRectToGlobalPixels(Rect rect) => new(
        _screenBounds.X + (int)Math.Round(rect.X * _scaling),
        _screenBounds.Y + (int)Math.Round(rect.Y * _scaling),
        Math.Max(1, (int)Math.Round(rect.Width * _scaling)),
        Math.Max(1, (int)Math.Round(rect.Height * _scaling)));

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press starts a drag; presses with other buttons are left unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragging = true;
        _startClient = e.GetPosition(this);
        _endClient = _startClient;
        _layer.InvalidateVisual();
        // Capture keeps move and release events coming to this window until the drag ends.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging) return;
        _endClient = e.GetPosition(this);
        _layer.InvalidateVisual();
        e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release of another button does not end a drag that was begun with the left button.
        if (!_dragging || e.InitialPressMouseButton != MouseButton.Left) return;
        _dragging = false;
        _endClient = e.GetPosition(this);
        e.Pointer.Capture(null);
        e.Handled = true;

        var rect = NormalizeClientRect(_startClient, _endClient);
        // A near-click under 2 DIPs in either direction is discarded, and the overlay stays open
        // for another drag.
        if (rect.Width < 2 || rect.Height < 2)
        {
            _layer.InvalidateVisual();
            return;
        }

        // For example, on a screen at X=1920 with scaling 1.5, a selection at X=100 with width 200
        // DIPs becomes X=2070 with width 300 pixels; each size is at least 1 pixel.
        var global = ClientRectToGlobalPixels(rect);
        CompleteSelection(new ScreenRegionSelection(
            _freezePng,
            _screenBounds,
            global));
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape cancels by reporting null; the overlay itself is not closed here.
        CompleteSelection(null);
        e.Handled = true;
    }

    private void PaintSelection(DrawingContext context, Size size)
    {
        var full = new Rect(size);
        var dimBrush = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));

        // Before any press both points are at the default origin, so the whole screen is dimmed
        // beneath the hint.
        if (!_dragging && _startClient == default && _endClient == default)
        {
            context.DrawRectangle(dimBrush, null, full);
            DrawHint(context, full);
            return;
        }

        var sel = NormalizeClientRect(_startClient, _endClient);
        // A zero-size selection, as right after a press, falls back to the idle look.
        if (sel.Width <= 0 || sel.Height <= 0)
        {
            context.DrawRectangle(dimBrush, null, full);
            DrawHint(context, full);
            return;
        }

        // Four strips dim the area around the selection: full-width bands above and below it, plus
        // side pieces only as tall as the selection. This leaves the selection undimmed and dims
        // no area twice.
        if (sel.Y > 0)
            context.DrawRectangle(dimBrush, null, new Rect(0, 0, full.Width, sel.Y));
        var bottom = sel.Y + sel.Height;
        if (bottom < full.Height)
            context.DrawRectangle(dimBrush, null, new Rect(0, bottom, full.Width, full.Height - bottom));
        if (sel.X > 0)
            context.DrawRectangle(dimBrush, null, new Rect(0, sel.Y, sel.X, sel.Height));
        var right = sel.X + sel.Width;
        if (right < full.Width)
            context.DrawRectangle(dimBrush, null, new Rect(right, sel.Y, full.Width - right, sel.Height));

        context.DrawRectangle(null, new Pen(Brushes.White, 2), sel);

        // The size is shown in physical pixels; for example, 200×100 DIPs at scaling 1.5 reads
        // 300×150 px.
        var label = $"{Math.Round(sel.Width * _scaling)}×{Math.Round(sel.Height * _scaling)} px";
        var tf = new FormattedText(
            label,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
            14,
            Brushes.White);
        // The label sits above the frame when there are at least 22 DIPs of room, and otherwise
        // just inside its top edge.
        var labelY = sel.Y >= 22 ? sel.Y - 20 : sel.Y + 4;
        context.DrawText(tf, new Point(sel.X + 4, labelY));
    }

    private static void DrawHint(DrawingContext context, Rect bounds)
    {
        var text = Localizer.T("Screen.RegionHint");
        var tf = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal),
            16,
            Brushes.White);
        // The hint is centred horizontally, but never closer than 12 DIPs to the left edge when
        // the text is wider than the screen.
        var x = Math.Max(12, (bounds.Width - tf.Width) / 2);
        context.DrawText(tf, new Point(x, 24));
    }

    /// <summary>
    /// Builds a positive-size rectangle whatever direction the drag went; for example, (50,80) to
    /// (10,20) gives x 10, y 20, width 40, height 60.
    /// </summary>
    private static Rect NormalizeClientRect(Point a, Point b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var w = Math.Abs(a.X - b.X);
        var h = Math.Abs(a.Y - b.Y);
        return new Rect(x, y, w, h);
    }

    private void CompleteSelection(ScreenRegionSelection? selection)
    {
        // Raising the event is queued on the UI thread rather than done inline, so subscribers run
        // after the current input handler has finished.
        Dispatcher.UIThread.Post(() =>
        {
            SelectionCompleted?.Invoke(this, selection);
        });
    }

    /// <summary>
    /// Draws over the image without taking input, since hit testing is off and pointer events go to
    /// the window.
    /// </summary>
    private sealed class SelectionLayer : Control
    {
        private readonly ScreenRegionCaptureOverlay _owner;

        public SelectionLayer(ScreenRegionCaptureOverlay owner)
        {
            _owner = owner;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            IsHitTestVisible = false;
        }

        public override void Render(DrawingContext context)
        {
            // Bounds.Size matches the window's client area because the layer stretches in both
            // directions.
            _owner.PaintSelection(context, Bounds.Size);
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Frees the decoded bitmap; the PNG bytes stay referenced by any selection already
        // delivered.
        _freezeBitmap.Dispose();
    }
}

/// <summary>Risultato del ritaglio in coordinate schermo assolute.</summary>
internal readonly record struct ScreenRegionSelection(
    byte[] FreezePng,
    PixelRect ScreenBounds,
    PixelRect GlobalRegion);
