/*
 * Renders a scene off-screen with SkiaSharp and returns the encoded PNG bytes. RenderPng
 * normalises the viewport, lets the equal-aspect helpers widen the ranges and place the plot box
 * inside fixed margins, and builds one Map that every drawing helper uses to turn math coordinates
 * into pixels. Grid and axes come first, then the geometry under a clip to the plot box, then
 * edge, curve and stroke labels once the clip is lifted. Each helper creates and disposes its own
 * paints and fonts, and a paint from StylePaint is disposed by whoever draws with it.
 */
using SkiaSharp;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Draws a geometry scene to a PNG, laid out as the drawing pad shows it: the same margins,
/// equal x and y scales, grid and axes, then curves, strokes, polygons, segments, angles, points,
/// vectors and labels. Used to insert a drawing into the sheet.
/// </summary>
public static class GeometrySceneImageRenderer
{
    /// <summary>
    /// The left and bottom margins are wider because the y tick numbers sit left of the plot box
    /// and the x tick numbers sit below it.
    /// </summary>
    private const float PadLeft = 36;
    private const float PadTop = 12;
    private const float PadRight = 12;
    private const float PadBottom = 36;

    public static byte[] RenderPng(GeometryScene scene, int width, int height, bool showCartesianPlane = true, bool showAxisNumbers = true)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Both sizes have a floor of 8 pixels, so a request of 0 × 300 renders an 8 × 300 image
        // instead of failing at surface creation.
        width = Math.Max(8, width);
        height = Math.Max(8, height);
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColor.Parse("#FAFBFC"));

        // Normalize's y bounds are read with .Value, so this step relies on it filling in both of
        // them.
        var v = GraphViewportNavigation.Normalize(scene.Viewport);
        var (xMin, xMax, yMin, yMax) = (v.XMin, v.XMax, v.YMin!.Value, v.YMax!.Value);
        // ExpandToFill gets the box size inside the margins and widens the ranges by ref; Fit and
        // the Map then use the widened ranges, so the image can show more than the stored
        // viewport.
        CartesianEqualAspect.ExpandToFill(width - PadLeft - PadRight, height - PadTop - PadBottom, ref xMin, ref xMax, ref yMin, ref yMax);
        CartesianEqualAspect.Fit(PadLeft, PadTop, width - PadLeft - PadRight, height - PadTop - PadBottom, xMin, xMax, yMin, yMax,
            out var left, out var top, out var plotWidth, out var plotHeight);
        var map = new Map(left, top, plotWidth, plotHeight, xMin, xMax, yMin, yMax);

        using var font = new SKFont(SKTypeface.Default, 10);
        // The grid is drawn before the clip is set, so its tick numbers can sit in the margins.
        DrawGridAndAxes(canvas, map, font, showCartesianPlane, showAxisNumbers);

        // Geometry stays inside the plot box; labels may reach into the margin.
        canvas.Save();
        canvas.ClipRect(new SKRect((float)map.Left, (float)map.Top, (float)(map.Left + map.Width), (float)(map.Top + map.Height)));

        foreach (var curve in scene.Curves)
        {
            // Each curve is drawn from its samples, and any sample that is not finite breaks the
            // line at that point.
            DrawPolyline(canvas, map, curve.Sample(), StylePaint(curve.StrokeStyle));
        }

        // Strokes with fewer than two points are skipped, since they have no path to draw.
        foreach (var stroke in scene.Strokes.Where(s => s.HasRenderablePath))
        {
            DrawPolyline(canvas, map, stroke.Points, StylePaint(stroke.StrokeStyle));
        }

        // Only polygons with a fill are drawn in this loop; alpha 64 out of 255 gives about a
        // quarter opacity.
        foreach (var polygon in scene.Polygons.Where(p => p.HasFill))
        {
            using var path = new SKPath();
            path.AddPoly(polygon.Vertices.Select(p => map.Point(p.X, p.Y)).ToArray(), close: true);
            using var fill = new SKPaint { Color = SKColor.Parse(polygon.ColorHex).WithAlpha(64), IsAntialias = true };
            canvas.DrawPath(path, fill);
        }

        foreach (var segment in scene.Segments)
        {
            using var paint = StylePaint(segment.StrokeStyle);
            // A finite segment is a single straight line between its two ends.
            if (!segment.Infinite)
            {
                canvas.DrawLine(map.Point(segment.X1, segment.Y1), map.Point(segment.X2, segment.Y2), paint);
                continue;
            }

            // An infinite line is split into parts by BuildParts, using the through points
            // gathered from the scene's points, segments and curves; each part has its own dashing
            // and opacity.
            var through = GeometryInfiniteLineStroke.CollectSolidThroughPoints(segment, scene.Points, scene.Segments, scene.Curves);
            foreach (var part in GeometryInfiniteLineStroke.BuildParts(segment.X1, segment.Y1, segment.X2, segment.Y2, segment.Dashed, through))
            {
                using var partPaint = StylePaint(segment.StrokeStyle with { Dashed = part.Dashed });
                // The part's opacity replaces the colour's alpha, e.g. 0.5 gives (byte)127.5 =
                // 127.
                partPaint.Color = partPaint.Color.WithAlpha((byte)(255 * part.Opacity));
                canvas.DrawLine(map.Point(part.X1, part.Y1), map.Point(part.X2, part.Y2), partPaint);
            }
        }

        DrawAngles(canvas, map, scene);
        // Points are drawn after the angles, so their markers lie on top of the arcs; vectors come
        // after the points.
        DrawPoints(canvas, map, scene);

        foreach (var vector in scene.Vectors)
        {
            using var paint = StylePaint(vector.StrokeStyle);
            var start = map.Point(vector.X1, vector.Y1);
            var tip = map.Point(vector.X2, vector.Y2);
            canvas.DrawLine(start, tip, paint);
            // The arrowhead is computed in pixel space from the mapped ends; if TryCompute fails,
            // only the shaft is drawn.
            if (GeometryArrowHead.TryCompute(start.X, start.Y, tip.X, tip.Y, out var lx, out var ly, out var rx, out var ry, out _, out _))
            {
                canvas.DrawLine(tip, new SKPoint((float)lx, (float)ly), paint);
                canvas.DrawLine(tip, new SKPoint((float)rx, (float)ry), paint);
            }
        }

        // Restoring the canvas removes the clip, so the labels drawn after this can extend into
        // the margins.
        canvas.Restore();
        DrawEdgeLabels(canvas, map, scene);
        DrawCurveAndStrokeLabels(canvas, map, scene);

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Math to pixel mapping of the plot box; pixel y grows downward.</summary>
    private readonly record struct Map(double Left, double Top, double Width, double Height, double XMin, double XMax, double YMin, double YMax)
    {
        public double X(double x) => GeometryLabelPlacement.MapX(x, Left, Width, XMin, XMax);

        public double Y(double y) => GeometryLabelPlacement.MapY(y, Top, Height, YMin, YMax);

        public SKPoint Point(double x, double y) => new((float)X(x), (float)Y(y));
    }

    /// <summary>
    /// Each call returns a new paint that the caller must dispose; a dashed style uses dashes 8 px
    /// long with 5 px gaps.
    /// </summary>
    private static SKPaint StylePaint(GeometryStrokeStyle style) => new()
    {
        Color = SKColor.Parse(style.ColorHex),
        StrokeWidth = (float)style.ShaftThicknessPx,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true,
        PathEffect = style.Dashed ? SKPathEffect.CreateDash([8f, 5f], 0) : null,
    };

    /// <summary>Draws the polyline, broken wherever a sample is not finite; the paint is disposed.</summary>
    private static void DrawPolyline(SKCanvas canvas, Map map, IReadOnlyList<(double X, double Y)> points, SKPaint paint)
    {
        // The passed paint is disposed here, so callers must hand in a fresh one, as StylePaint
        // gives.
        using (paint)
        using (var path = new SKPath())
        {
            // open tracks whether a sub-path is running; e.g. samples (0,0), (1,NaN), (2,4), (3,9)
            // give a lone MoveTo at (0,0), then a new piece from (2,4) to (3,9).
            var open = false;
            foreach (var (x, y) in points)
            {
                if (!double.IsFinite(x) || !double.IsFinite(y))
                {
                    open = false;
                    continue;
                }

                if (open)
                {
                    path.LineTo(map.Point(x, y));
                }
                else
                {
                    path.MoveTo(map.Point(x, y));
                    open = true;
                }
            }

            // All pieces go into one path and are drawn in a single call.
            canvas.DrawPath(path, paint);
        }
    }

    private static void DrawGridAndAxes(SKCanvas canvas, Map map, SKFont font, bool showAxes, bool showNumbers)
    {
        using var minor = new SKPaint { Color = SKColor.Parse("#E8EEF4"), StrokeWidth = 0.75f, Style = SKPaintStyle.Stroke };
        using var major = new SKPaint { Color = SKColor.Parse("#B8C4D0"), StrokeWidth = 1.35f, Style = SKPaintStyle.Stroke };
        using var axis = new SKPaint { Color = SKColor.Parse("#2F4A6E"), StrokeWidth = 1.5f, Style = SKPaintStyle.Stroke, IsAntialias = true };
        using var text = new SKPaint { Color = SKColor.Parse("#5A6B7D"), IsAntialias = true };
        var (left, top, right, bottom) = ((float)map.Left, (float)map.Top, (float)(map.Left + map.Width), (float)(map.Top + map.Height));
        var majorStep = CartesianMillimetreGrid.MajorStep(map.XMin, map.XMax, map.YMin, map.YMax);
        var minorStep = CartesianMillimetreGrid.MinorStep(majorStep);

        // Minor lines are used only when ShouldDrawMinor accepts their spacing for this pixel
        // width; otherwise only major lines are drawn.
        var xStep = CartesianMillimetreGrid.ShouldDrawMinor(map.Width, map.XMax - map.XMin, minorStep) ? minorStep : majorStep;
        // The loop starts at the first multiple at or above XMin, e.g. XMin = -3.3 with step 1
        // starts at -3; the extra half step keeps a last line near XMax that drift from repeated
        // addition would push just past it.
        for (var x = Math.Ceiling(map.XMin / xStep) * xStep; x <= map.XMax + xStep * 0.5; x += xStep)
        {
            // With the axes shown, the grid line at zero is skipped because the axis is drawn
            // there.
            if (showAxes && CartesianMillimetreGrid.IsOrigin(x, majorStep))
            {
                continue;
            }

            var isMajor = CartesianMillimetreGrid.IsNearMultiple(x, majorStep);
            var px = (float)map.X(x);
            canvas.DrawLine(px, top, px, bottom, isMajor ? major : minor);
            if (isMajor && showNumbers)
            {
                // Only major lines get a number, centred 14 px below the plot box.
                canvas.DrawText(FormatTick(x), px, bottom + 14, SKTextAlign.Center, font, text);
            }
        }

        var yStep = CartesianMillimetreGrid.ShouldDrawMinor(map.Height, map.YMax - map.YMin, minorStep) ? minorStep : majorStep;
        for (var y = Math.Ceiling(map.YMin / yStep) * yStep; y <= map.YMax + yStep * 0.5; y += yStep)
        {
            if (showAxes && CartesianMillimetreGrid.IsOrigin(y, majorStep))
            {
                continue;
            }

            var isMajor = CartesianMillimetreGrid.IsNearMultiple(y, majorStep);
            var py = (float)map.Y(y);
            canvas.DrawLine(left, py, right, py, isMajor ? major : minor);
            if (isMajor && showNumbers)
            {
                // Y numbers are right-aligned 6 px left of the box, moved down 4 px to sit level
                // with the line.
                canvas.DrawText(FormatTick(y), left - 6, py + 4, SKTextAlign.Right, font, text);
            }
        }

        // An axis whose zero is out of view is pinned to the nearest edge of the plot.
        var y0 = map.YMin <= 0 && map.YMax >= 0 ? (float)map.Y(0) : map.YMax < 0 ? top : bottom;
        // If XMax < 0, zero lies to the right, so the y axis is pinned to the right edge;
        // otherwise it goes to the left edge.
        var x0 = map.XMin <= 0 && map.XMax >= 0 ? (float)map.X(0) : map.XMax < 0 ? right : left;
        if (showAxes)
        {
            canvas.DrawLine(left, y0, right, y0, axis);
            canvas.DrawLine(x0, top, x0, bottom, axis);
        }

        // A single "0" is drawn beside the axis crossing, and only when both zeros are in view.
        if (showNumbers && map.XMin <= 0 && map.XMax >= 0 && map.YMin <= 0 && map.YMax >= 0)
        {
            canvas.DrawText("0", x0 + 4, y0 + 12, SKTextAlign.Left, font, text);
        }
    }

    /// <summary>
    /// Rounding to six decimals removes drift from stepping, e.g. 0.30000000000000004 prints "0.3";
    /// the invariant culture keeps the decimal point a dot.
    /// </summary>
    private static string FormatTick(double value) =>
        Math.Round(value, 6).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    private static void DrawAngles(SKCanvas canvas, Map map, GeometryScene scene)
    {
        // Math units per pixel come from the x range; Max(1, …) keeps a zero width from dividing
        // by zero.
        var mathPerPixel = (map.XMax - map.XMin) / Math.Max(1, map.Width);
        // The arc radius is the larger of the default and 28 px worth of math units, e.g. an x
        // range of 20 over 400 px gives 0.05 per pixel, so 28 px is 1.4.
        var radiusMath = Math.Max(GeometryAngles.DefaultArcRadiusMath, 28 * mathPerPixel);
        var radiusPx = (float)(radiusMath / mathPerPixel);
        using var fill = new SKPaint { Color = new SKColor(31, 106, 165, 48), IsAntialias = true };
        using var outline = new SKPaint { Color = SKColor.Parse("#1F6AA5"), StrokeWidth = 1.6f, Style = SKPaintStyle.Stroke, IsAntialias = true };
        var fontPx = GeometryAngles.ScaledMeasureLabelFontSize(map.Width);
        using var font = new SKFont(SKTypeface.Default, (float)fontPx);
        using var ink = new SKPaint { Color = SKColor.Parse("#2F4A6E"), IsAntialias = true };
        foreach (var angle in scene.Angles)
        {
            var centre = map.Point(angle.VertexX, angle.VertexY);
            // Skia measures angles clockwise on screen, the opposite of math angles.
            var startDeg = (float)(-angle.StartRadians * 180 / Math.PI);
            var sweepDeg = (float)(-angle.SignedSweepRadians() * 180 / Math.PI);
            using var path = new SKPath();
            path.MoveTo(centre);
            // With forceMoveTo false, ArcTo adds a line from the centre to the arc start, and
            // Close returns to the centre, so the path is a filled wedge.
            path.ArcTo(new SKRect(centre.X - radiusPx, centre.Y - radiusPx, centre.X + radiusPx, centre.Y + radiusPx), startDeg, sweepDeg, false);
            path.Close();
            canvas.DrawPath(path, fill);
            canvas.DrawPath(path, outline);
            if (angle.HasMeasureLabel)
            {
                // The anchor comes back in math units and is mapped to pixels; the baseline is
                // moved down by 0.35 of the font size to centre the text on the anchor.
                var (lx, ly) = GeometryAngles.MeasureLabelAnchor(angle, radiusMath, mathPerPixel, angle.LabelOffset, fontPx);
                var label = GeometryLabelText.FallbackText(angle.Label.Trim());
                canvas.DrawText(label, (float)map.X(lx), (float)(map.Y(ly) + fontPx * 0.35), SKTextAlign.Center, font, ink);
            }
        }
    }

    private static void DrawPoints(SKCanvas canvas, Map map, GeometryScene scene)
    {
        using var fill = new SKPaint { Color = SKColor.Parse("#C45C26"), IsAntialias = true };
        using var rim = new SKPaint { Color = SKColor.Parse("#8B3A12"), StrokeWidth = 1.2f, Style = SKPaintStyle.Stroke, IsAntialias = true };
        var fontPx = GeometryVectorLabel.ScaleFontSize(13, map.Width);
        using var font = new SKFont(SKTypeface.Default, (float)fontPx) { Embolden = true };
        using var ink = new SKPaint { Color = SKColor.Parse("#2F4A6E"), IsAntialias = true };
        // An index loop is used because the label placement is given the point's index in
        // scene.Points.
        for (var i = 0; i < scene.Points.Count; i++)
        {
            var point = scene.Points[i];
            var centre = map.Point(point.X, point.Y);
            canvas.DrawCircle(centre, 5.5f, fill);
            canvas.DrawCircle(centre, 5.5f, rim);
            // A point with a blank label still gets its marker, just no text.
            if (string.IsNullOrWhiteSpace(point.Label))
            {
                continue;
            }

            var text = GeometryLabelText.FallbackText(point.Label);
            var (w, h) = Measure(font, text);
            GeometryLabelPlacement.ResolvePointLabelTopLeft(point, w, h, map.Left, map.Top, map.Width, map.Height,
                map.XMin, map.XMax, map.YMin, map.YMax, out var labelLeft, out var labelTop, out _, out _, scene, i);
            // The baseline sits 0.8 of the measured height below the resolved top edge.
            canvas.DrawText(text, (float)labelLeft, (float)(labelTop + h * 0.8), SKTextAlign.Left, font, ink);
        }
    }

    private static void DrawEdgeLabels(SKCanvas canvas, Map map, GeometryScene scene)
    {
        var fontPx = GeometryVectorLabel.ScaleFontSize(16, map.Width);
        using var font = new SKFont(SKTypeface.Default, (float)fontPx);
        using var ink = new SKPaint { Color = SKColor.Parse("#2F4A6E"), IsAntialias = true };
        // strokePx and edges both list segments first and then vectors in the same order, so index
        // i refers to the same edge in each.
        var pointPx = scene.Points.Select(p => (map.X(p.X), map.Y(p.Y))).ToList();
        var strokePx = scene.Segments.Select(s => (map.X(s.X1), map.Y(s.Y1), map.X(s.X2), map.Y(s.Y2)))
            .Concat(scene.Vectors.Select(v => (map.X(v.X1), map.Y(v.Y1), map.X(v.X2), map.Y(v.Y2))))
            .ToList();
        // Labels are placed in order, segments first, each avoiding the ones placed before it.
        var placed = new List<GeometryVectorLabel.Obstacle>();
        // Segment and vector labels are both trimmed, with null treated as empty, so a blank label
        // is skipped below.
        var edges = scene.Segments.Select(s => (s.X1, s.Y1, s.X2, s.Y2, Text: (s.Label ?? string.Empty).Trim(), s.LabelOffset))
            .Concat(scene.Vectors.Select(v => (v.X1, v.Y1, v.X2, v.Y2, Text: GeometryVectorLabel.DisplayText(v.Label), v.LabelOffset)))
            .ToList();
        for (var i = 0; i < edges.Count; i++)
        {
            var edge = edges[i];
            if (edge.Text.Length == 0)
            {
                continue;
            }

            var text = GeometryLabelText.FallbackText(edge.Text);
            var (w, h) = Measure(font, text);
            if (!GeometryLabelPlacement.TryResolveEdgeLabelCenter(edge.X1, edge.Y1, edge.X2, edge.Y2, edge.LabelOffset, w, h,
                    pointPx, strokePx, i, placed, map.Left, map.Top, map.Width, map.Height, map.XMin, map.XMax, map.YMin, map.YMax,
                    out var cx, out var cy, out var angleDeg, out _, out _, scene))
            {
                // A label that cannot be placed is skipped and not added to placed, so it does not
                // block later labels.
                continue;
            }

            // The label's obstacle is a disc with half the label's diagonal as radius, which
            // covers it at any rotation.
            placed.Add(new GeometryVectorLabel.Obstacle(cx, cy, Math.Sqrt(w * w + h * h) * 0.5));
            canvas.Save();
            canvas.Translate((float)cx, (float)cy);
            canvas.RotateDegrees((float)angleDeg);
            // The text is rotated about its centre; 0.3 of the height moves the baseline so the
            // text sits centred on that point.
            canvas.DrawText(text, 0, (float)(h * 0.3), SKTextAlign.Center, font, ink);
            canvas.Restore();
        }
    }

    private static void DrawCurveAndStrokeLabels(SKCanvas canvas, Map map, GeometryScene scene)
    {
        var fontPx = GeometryVectorLabel.ScaleFontSize(13, map.Width);
        using var font = new SKFont(SKTypeface.Default, (float)fontPx);
        using var ink = new SKPaint { Color = SKColor.Parse("#2F4A6E"), IsAntialias = true };

        // Curve and stroke labels are placed as if they were point labels at the anchor.
        void DrawOne(double x, double y, string? label, GeometryLabelOffset? offset)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            var text = GeometryLabelText.FallbackText(label);
            var (w, h) = Measure(font, text);
            GeometryLabelPlacement.ResolvePointLabelTopLeft(GeometryCurveLabel.AsPoint(x, y, label, offset), w, h, map.Left, map.Top,
                map.Width, map.Height, map.XMin, map.XMax, map.YMin, map.YMax, out var labelLeft, out var labelTop, out _, out _, scene, -1);
            canvas.DrawText(text, (float)labelLeft, (float)(labelTop + h * 0.8), SKTextAlign.Left, font, ink);
        }

        foreach (var curve in scene.Curves)
        {
            // A curve or stroke for which TryAnchor fails gets no label.
            if (GeometryCurveLabel.TryAnchor(curve, out var x, out var y))
            {
                DrawOne(x, y, curve.Label, curve.LabelOffset);
            }
        }

        foreach (var stroke in scene.Strokes)
        {
            if (GeometryCurveLabel.TryAnchor(stroke, out var x, out var y))
            {
                DrawOne(x, y, stroke.Label, stroke.LabelOffset);
            }
        }
    }

    /// <summary>
    /// Width is the measured advance; height is estimated as 1.2 times the font size.
    /// </summary>
    private static (double W, double H) Measure(SKFont font, string text) => (font.MeasureText(text), font.Size * 1.2);
}
