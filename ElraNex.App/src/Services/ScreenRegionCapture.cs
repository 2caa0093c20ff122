/*
 * Captures a user-chosen screen region as PNG bytes by first freezing every monitor into an image
 * and then letting the user drag on full-screen overlays. On a Wayland session with portal support
 * it takes one portal desktop screenshot and splits it per monitor; otherwise it grabs each
 * monitor's bounds separately. The first overlay to report a selection closes all overlays, and
 * the region is cut from that monitor's frozen PNG. The owner window's opacity and state are
 * changed during capture and restored in a finally block on every exit.
 */
using Avalonia.Platform;
using ElraNex.App.Views;
using SkiaSharp;

namespace ElraNex.App.Services;

/// <summary>
/// Full-screen, per-monitor region capture for screen OCR (frozen desktop + drag on each screen).
/// </summary>
internal static class ScreenRegionCapture
{
    /// <summary>
    /// Smallest selection width or height accepted; smaller drags, before or after clipping, return
    /// null like a cancel.
    /// </summary>
    private const int MinEdgePx = 6;

    /// <summary>
    /// Returns PNG bytes of the selected region, or <c>null</c> if the user cancelled.
    /// Prefers a single desktop screenshot (Portal-first) so we never freeze two times on Wayland.
    /// </summary>
    public static async Task<byte[]?> PickAndCapturePngAsync(
        Avalonia.Controls.Window owner,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);

        var screens = owner.Screens?.All;
        // No known screens is treated like a cancel rather than an error.
        if (screens is null || screens.Count == 0)
            return null;

        var previousState = owner.WindowState;
        var oldOpacity = owner.Opacity;

        // Use the portal silently: hide OCR/settings windows (and never the overlays).
        // Do NOT minimize on Wayland — KWin/GNOME listMonitors may report nothing then.
        var portalSilent = OperatingSystem.IsLinux()
            && DesktopPixelCapture.IsWaylandSession()
            && PortalScreenshot.IsSupported;

        // Decides both whether the window is minimized before grabbing and whether its state is
        // restored and re-activated at the end; an already minimized window is left alone.
        var restoreAfter = !portalSilent && previousState != Avalonia.Controls.WindowState.Minimized;

        // Each entry pairs a monitor with its frozen image; overlays are created in this order.
        var frames = new List<(Screen Screen, byte[] Png)>(screens.Count);
        try
        {
            if (portalSilent)
            {
                // One desktop screenshot: hide OCR/settings, never the overlays.
                // Hide OCR/settings (opacity) — do NOT minimize on Wayland (KWin lists nothing then).
                CaptureLog.Write("portal: silent desktop screenshot (window hidden via opacity)");
                // Hides the window by opacity instead of minimizing, so it stays out of the
                // screenshot; the inner finally restores it right after the portal call.
                owner.Opacity = 0;
                byte[]? desktop;
                try
                {
                    // Gives the compositor time to repaint without the window; cancellation throws
                    // here before any screenshot.
                    await Task.Delay(250, cancellationToken).ConfigureAwait(true);
                    desktop = await PortalScreenshot
                        .CaptureInteractiveAsync(cancellationToken, allowInlinePixmap: false)
                        .ConfigureAwait(true);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is not logged; every other failure is logged and rethrown
                    // unchanged.
                    CaptureLog.Write("portal: FAILED " + ex.GetType().Name + ": " + ex.Message);
                    throw;
                }
                finally
                {
                    owner.Opacity = oldOpacity;
                }

                if (desktop is null || desktop.Length == 0)
                    throw new InvalidOperationException(
                        ElraNex.App.Localization.Localizer.T("Screen.PortalNoImage"));

                CaptureLog.Write($"portal: desktop PNG {desktop.Length} bytes");
                // SplitDesktopPng is a lazy iterator, so decoding and splitting run here, inside
                // this try.
                frames.AddRange(SplitDesktopPng(screens, desktop));
            }
            else
            {
                // X11 / non-portal: minimize OCR window first, then grab each monitor.
                if (restoreAfter)
                {
                    owner.WindowState = Avalonia.Controls.WindowState.Minimized;
                    // Waits for the minimize to take effect so the window is not in the grabs.
                    await Task.Delay(280, cancellationToken).ConfigureAwait(true);
                }

                foreach (var screen in screens)
                {
                    // Cancellation is checked between monitors, so a partly captured set is
                    // abandoned.
                    cancellationToken.ThrowIfCancellationRequested();
                    var png = await DesktopPixelCapture
                        .CaptureRegionPngAsync(screen.Bounds, cancellationToken)
                        .ConfigureAwait(true);
                    if (png is null || png.Length == 0)
                        throw new InvalidOperationException(
                            ElraNex.App.Localization.Localizer.T("Capture.ScreenFailed"));

                    frames.Add((screen, png));
                }
            }

            var selection = await PickRegionOnOverlayAsync(frames, cancellationToken)
                .ConfigureAwait(true);
            if (selection is null)
                return null;

            // A tiny drag, such as a plain click, returns null instead of an image.
            if (selection.Value.GlobalRegion.Width < MinEdgePx || selection.Value.GlobalRegion.Height < MinEdgePx)
                return null;

            // Keep the full capture resolution — never re-encode through OCR-only scaling / JPEG.
            var cropped = CropFreezePng(selection.Value);
            if (cropped is null || cropped.Length == 0)
                throw new InvalidOperationException(
                    ElraNex.App.Localization.Localizer.T("Capture.CropFailed"));

            return cropped;
        }
        finally
        {
            // Runs on success, cancel and exceptions alike, so the window never stays invisible.
            owner.Opacity = oldOpacity;
            if (restoreAfter)
            {
                owner.WindowState = previousState;
                owner.Activate();
            }
        }
    }

    /// <summary>
    /// Cuts one desktop image into per-monitor PNGs, each resampled to its screen's Bounds size so
    /// overlays and the later crop can use Bounds coordinates directly.
    /// </summary>
    private static IEnumerable<(Screen Screen, byte[] Png)> SplitDesktopPng(
        IReadOnlyList<Screen> screens,
        byte[] desktopPng)
    {
        using var desktop = SKBitmap.Decode(desktopPng)
            ?? throw new InvalidOperationException(
                ElraNex.App.Localization.Localizer.T("Screen.ImageUnreadable"));

        // Bounding box of all screens; the scale maps Bounds units to image pixels per axis.
        // Example: screens 1920x1080 at (0,0) and (1920,0) with a 7680x2160 image give scale 2, so
        // the second screen reads from srcX 3840, width 3840.
        var minX = screens.Min(s => s.Bounds.X);
        var minY = screens.Min(s => s.Bounds.Y);
        var logicalW = screens.Max(s => s.Bounds.X + s.Bounds.Width) - minX;
        var logicalH = screens.Max(s => s.Bounds.Y + s.Bounds.Height) - minY;
        var scaleX = desktop.Width / (double)logicalW;
        var scaleY = desktop.Height / (double)logicalH;

        using var desktopImage = SKImage.FromBitmap(desktop);

        foreach (var screen in screens)
        {
            var srcX = (int)Math.Round((screen.Bounds.X - minX) * scaleX);
            var srcY = (int)Math.Round((screen.Bounds.Y - minY) * scaleY);
            // Clamps the source rectangle to the image; a screen lying outside it gets a
            // non-positive size and is skipped.
            var srcW = Math.Min(desktop.Width - srcX, (int)Math.Round(screen.Bounds.Width * scaleX));
            var srcH = Math.Min(desktop.Height - srcY, (int)Math.Round(screen.Bounds.Height * scaleY));
            if (srcW <= 0 || srcH <= 0)
                continue;

            using var crop = desktopImage.Subset(
                SKRectI.Create(srcX, srcY, srcW, srcH));
            if (crop is null)
                continue;

            using var full = new SKBitmap(screen.Bounds.Width, screen.Bounds.Height, false);
            using (var canvas = new SKCanvas(full))
            {
                // Linear filtering when scaling the crop to exactly Bounds width and height.
                canvas.DrawImage(
                    crop,
                    new SKRect(0, 0, screen.Bounds.Width, screen.Bounds.Height),
                    new SKSamplingOptions(SKFilterMode.Linear));
            }

            using var fullImage = SKImage.FromBitmap(full);
            using var encoded = fullImage.Encode(SKEncodedImageFormat.Png, 100);
            yield return (screen, encoded.ToArray());
        }
    }

    /// <summary>
    /// Shows one overlay per frame and completes with the first reported selection, or null on
    /// cancellation.
    /// </summary>
    private static async Task<ScreenRegionSelection?> PickRegionOnOverlayAsync(
        IReadOnlyList<(Screen Screen, byte[] Png)> frames,
        CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so the awaiting caller does not resume inside an
        // overlay's event handler or Close call.
        var tcs = new TaskCompletionSource<ScreenRegionSelection?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var overlays = new List<ScreenRegionCaptureOverlay>();

        EventHandler<ScreenRegionSelection?> onDone = (_, selection) =>
        {
            // Closing overlays can raise further completions; only the first result is used.
            if (tcs.Task.IsCompleted)
                return;

            foreach (var w in overlays)
                w.Close();

            tcs.TrySetResult(selection);
        };

        foreach (var (screen, png) in frames)
        {
            var overlay = new ScreenRegionCaptureOverlay(screen, png);
            overlay.SelectionCompleted += onDone;
            overlays.Add(overlay);
        }

        foreach (var overlay in overlays)
        {
            overlay.Show();
            overlay.Activate();
        }

        // Keyboard focus goes to the overlay of the first frame.
        overlays[0].Focus();

        // The registration is disposed when this method returns, after the wait ends.
        using var _ = cancellationToken.Register(() =>
        {
            foreach (var w in overlays)
                w.Close();
            tcs.TrySetResult(null);
        });

        return await tcs.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// Converts the global selection into coordinates local to its monitor's frozen image and clips
    /// it. Example: ScreenBounds.X 1920 and GlobalRegion X 1900, width 100 give x -20, so width
    /// becomes 80 and x 0; width is then limited to the image's right edge.
    /// </summary>
    private static byte[]? CropFreezePng(ScreenRegionSelection selection)
    {
        using var freeze = SKBitmap.Decode(selection.FreezePng);
        if (freeze is null || freeze.Width <= 0 || freeze.Height <= 0)
            return null;

        var x = selection.GlobalRegion.X - selection.ScreenBounds.X;
        var y = selection.GlobalRegion.Y - selection.ScreenBounds.Y;
        var w = selection.GlobalRegion.Width;
        var h = selection.GlobalRegion.Height;

        if (x < 0)
        {
            w += x;
            x = 0;
        }

        if (y < 0)
        {
            h += y;
            y = 0;
        }

        w = Math.Min(w, freeze.Width - x);
        h = Math.Min(h, freeze.Height - y);
        // The minimum size is checked again because clipping can shrink the region.
        if (w < MinEdgePx || h < MinEdgePx)
            return null;

        using var source = SKImage.FromBitmap(freeze);
        using var image = source.Subset(SKRectI.Create(x, y, w, h));
        if (image is null)
            return null;

        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // Null here leads the caller to throw the crop-failed error.
        return data?.ToArray();
    }
}
