/*
 * Draws a function graph. Render fills a background and asks CartesianEqualAspect.Fit for the plot
 * rectangle. It then draws the grid, tick labels and axes, then the curve from PlotResult, and
 * finally a frame. Grid and curve both go through MapX and MapY with the same viewport bounds, so
 * they line up. Only PlotResult is kept between renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ElraNex.Core.Plotting;

namespace ElraNex.App.Controls;

public sealed class CartesianPlotControl : Avalonia.Controls.Control
{
    public static readonly StyledProperty<GraphPlotResult?> PlotResultProperty =
        AvaloniaProperty.Register<CartesianPlotControl, GraphPlotResult?>(nameof(PlotResult));

    static CartesianPlotControl()
    {
        // AffectsRender makes every new PlotResult invalidate the visual, so Render runs again
        // without a manual InvalidateVisual call.
        AffectsRender<CartesianPlotControl>(PlotResultProperty);
    }

    public GraphPlotResult? PlotResult
    {
        get => GetValue(PlotResultProperty);
        set => SetValue(PlotResultProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var full = new Rect(0, 0, Bounds.Width, Bounds.Height);
        // A control under 8 pixels in either direction draws nothing, not even the background.
        if (full.Width < 8 || full.Height < 8)
            return;

        context.FillRectangle(
            new SolidColorBrush(Color.Parse("#FAFBFC")),
            full);

        var r = PlotResult;
        // With no result or no viewport, the plot shows the square from -10 to 10. Missing y
        // bounds fall back to -10 and 10 each on their own.
        var vp = r?.Viewport ?? new GraphViewport(-10, 10, -10, 10);
        var xMin = vp.XMin;
        var xMax = vp.XMax;
        var yMin = vp.YMin ?? -10;
        var yMax = vp.YMax ?? 10;
        if (xMax <= xMin || yMax <= yMin)
            return;

        // Fit gets the area left after fixed pixel margins for tick labels, each side clamped to
        // at least 1 pixel. It returns the plot rectangle through out parameters, and all later
        // drawing uses that rectangle.
        CartesianEqualAspect.Fit(36, 12, Math.Max(1, full.Width - 36 - 12), Math.Max(1, full.Height - 36 - 8),
            xMin, xMax, yMin, yMax,
            out var plotLeft, out var plotTop, out var plotWidth, out var plotHeight);

        var plot = new Rect(plotLeft, plotTop, plotWidth, plotHeight);
        DrawGridAndAxes(context, plot, xMin, xMax, yMin, yMax);

        if (r is not null && r.Success && r.Points is { Count: > 0 })
            DrawCurve(context, plot, r.Points, xMin, xMax, yMin, yMax);

        context.DrawRectangle(
            null,
            new Pen(new SolidColorBrush(Color.Parse("#D5DDE5")), 1),
            full,
            0,
            0);
    }

    private static void DrawGridAndAxes(DrawingContext context, Rect plot, double xMin, double xMax, double yMin, double yMax)
    {
        var minorPen = new Pen(
            new SolidColorBrush(Color.Parse("#E8EEF4")),
            0.75);
        var majorPen = new Pen(
            new SolidColorBrush(Color.Parse("#B8C4D0")),
            1.35);
        var axisPen = new Pen(
            new SolidColorBrush(Color.Parse("#2F4A6E")),
            1.5);
        var tickLabelBrush = new SolidColorBrush(Color.Parse("#5A6B7D"));
        var typeface = new Typeface("Segoe UI, Ubuntu, sans-serif");

        // Each axis uses minor lines only when ShouldDrawMinor allows them for that axis's pixel
        // size and span; otherwise that axis steps by the major interval alone.
        var majorStep = CartesianMillimetreGrid.MajorStep(xMin, xMax, yMin, yMax);
        var minorStep = CartesianMillimetreGrid.MinorStep(majorStep);
        var drawMinorX = CartesianMillimetreGrid.ShouldDrawMinor(plot.Width, xMax - xMin, minorStep);
        var drawMinorY = CartesianMillimetreGrid.ShouldDrawMinor(plot.Height, yMax - yMin, minorStep);
        var gridX = drawMinorX ? minorStep : majorStep;

        // Starts at the first multiple of the step at or above xMin, for example -10 for xMin =
        // -10 and step 2. It runs half a step past xMax so that a last line lost to rounding still
        // appears.
        for (var x = Math.Ceiling(xMin / gridX) * gridX; x <= xMax + gridX * 0.5; x += gridX)
        {
            // The origin line is skipped because the axis is drawn over it afterwards.
            if (CartesianMillimetreGrid.IsOrigin(x, majorStep))
                continue;
            var px = MapX(x, plot, xMin, xMax);
            var isMajor = CartesianMillimetreGrid.IsNearMultiple(x, majorStep);
            context.DrawLine(isMajor ? majorPen : minorPen, new Point(px, plot.Top), new Point(px, plot.Bottom));
            if (isMajor)
            {
                var t = new FormattedText(FormatTick(x), System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, typeface, 10, tickLabelBrush);
                context.DrawText(t, new Point(px - t.Width / 2, plot.Bottom + 4));
            }
        }

        var gridY = drawMinorY ? minorStep : majorStep;

        for (var y = Math.Ceiling(yMin / gridY) * gridY; y <= yMax + gridY * 0.5; y += gridY)
        {
            if (CartesianMillimetreGrid.IsOrigin(y, majorStep))
                continue;
            var py = MapY(y, plot, yMin, yMax);
            var isMajor = CartesianMillimetreGrid.IsNearMultiple(y, majorStep);
            context.DrawLine(isMajor ? majorPen : minorPen, new Point(plot.Left, py), new Point(plot.Right, py));
            if (isMajor)
            {
                var t = new FormattedText(FormatTick(y), System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, typeface, 10, tickLabelBrush);
                context.DrawText(t, new Point(plot.Left - t.Width - 6, py - t.Height / 2));
            }
        }

        // When zero lies outside a range, that axis is pinned to the plot edge nearest zero. For
        // yMin = 2 and yMax = 8 the horizontal axis sits at the bottom; for xMax = -3 the vertical
        // axis sits on the right.
        var yAxis = yMin <= 0 && yMax >= 0 ? MapY(0, plot, yMin, yMax) : (yMax < 0 ? plot.Top : plot.Bottom);
        var xAxis = xMin <= 0 && xMax >= 0 ? MapX(0, plot, xMin, xMax) : (xMax < 0 ? plot.Right : plot.Left);

        context.DrawLine(axisPen, new Point(plot.Left, yAxis), new Point(plot.Right, yAxis));
        context.DrawLine(axisPen, new Point(xAxis, plot.Top), new Point(xAxis, plot.Bottom));

        var zero = new FormattedText("0", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, 10, tickLabelBrush);
        if (xMin <= 0 && xMax >= 0 && yMin <= 0 && yMax >= 0)
            context.DrawText(zero, new Point(xAxis + 4, yAxis + 2));

        var labelBrush = new SolidColorBrush(Color.Parse("#2F4A6E"));
        var xl = new FormattedText("x", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, 12, labelBrush);
        var yl = new FormattedText("y", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, 12, labelBrush);
        context.DrawText(xl, new Point(plot.Right - 10, yAxis - 16));
        context.DrawText(yl, new Point(xAxis + 6, plot.Top + 2));
    }

    private static void DrawCurve(
        DrawingContext context,
        Rect plot,
        IReadOnlyList<GraphPoint> points,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        var pen = new Pen(new SolidColorBrush(Color.Parse("#C45C26")), 2.2) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };

        // geometry, geo and started describe the segment being built. Flush draws it and resets
        // them, so each gap starts a new segment and the pen never joins points across it.
        StreamGeometry? geometry = null;
        StreamGeometryContext? geo = null;
        var started = false;

        void Flush()
        {
            if (geometry is not null && started)
            {
                // Disposing the geometry context ends the recorded figure before it is drawn.
                geo?.Dispose();
                context.DrawGeometry(null, pen, geometry);
            }

            geometry = null;
            geo = null;
            started = false;
        }

        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            // Invalid points split the curve instead of being skipped, so no line bridges them.
            if (!p.IsValid)
            {
                Flush();
                continue;
            }

            if (p.Y < yMin - (yMax - yMin) || p.Y > yMax + (yMax - yMin))
            {
                Flush();
                continue;
            }

            // A point with y outside the visible range also ends the segment, so the line never
            // runs past the top or bottom. With yMin = -10 and yMax = 10, a point at y = 12 breaks
            // the curve.
            if (p.Y < yMin || p.Y > yMax)
            {
                Flush();
                continue;
            }

            var pt = new Point(MapX(p.X, plot, xMin, xMax), MapY(p.Y, plot, yMin, yMax));
            if (!started)
            {
                geometry = new StreamGeometry();
                geo = geometry.Open();
                geo.BeginFigure(pt, isFilled: false);
                started = true;
            }
            else
                geo!.LineTo(pt);
        }

        // The last segment is drawn here, since inside the loop only gaps trigger Flush.
        Flush();
    }

    private static double MapX(double x, Rect plot, double xMin, double xMax)
        => plot.Left + (x - xMin) / (xMax - xMin) * plot.Width;

    /// <summary>
    /// Pixel y grows downward, so the value is measured up from plot.Bottom. With yMin = -10, yMax
    /// = 10 and a 200 pixel plot, y = 0 lands 100 pixels above the bottom.
    /// </summary>
    private static double MapY(double y, Rect plot, double yMin, double yMax)
        => plot.Bottom - (y - yMin) / (yMax - yMin) * plot.Height;

    /// <summary>
    /// Values within 1e-9 of an integer print as that integer, so 2.9999999999 shows as "3". Other
    /// values keep at most two decimals, so 1.234 becomes "1.23".
    /// </summary>
    private static string FormatTick(double value)
    {
        if (Math.Abs(value) < 1e-12)
            return "0";
        if (Math.Abs(value - Math.Round(value)) < 1e-9)
            return ((long)Math.Round(value)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
