/*
 * Places labels for a geometry scene in plot pixel space and finds which label lies under a pixel.
 * Math coordinates are mapped linearly onto the plot rectangle, with y flipped so that yMax is at
 * plotTop. For placement, obstacle circles are collected from the scene: point markers, segment
 * and vector strokes, infinite lines, sampled curves and freehand strokes, padlock icons, labels
 * already placed and any extras. A label is then put at the first candidate spot clear of all of
 * them. A stored label offset skips the search entirely, and the OffsetFrom methods turn a dragged
 * position back into such an offset. HitTest repeats the placement in a fixed order (points,
 * segments, vectors, curves, strokes) and keeps the nearest label whose box contains the pixel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraNex.Core.Plotting;

public static class GeometryLabelPlacement
{
    /// <summary>
    /// Horizontal gap between a point and the nearest side of its label in the default upper-left
    /// and upper-right spots; the vertical gap above the point is the next constant.
    /// </summary>
    public const double PointDefaultGapXPx = 8;
    public const double PointDefaultGapAbovePx = 2;
    /// <summary>
    /// Offset of a point's padlock icon from the point's pixel anchor; negative y is upward on
    /// screen, so the icon sits up and to the right.
    /// </summary>
    public const double PointPadlockOffsetXPx = 10;
    public const double PointPadlockOffsetYPx = -12;
    /// <summary>
    /// Offset of a segment or vector padlock from the pixel midpoint of its stroke.
    /// </summary>
    public const double EdgePadlockOffsetXPx = 6;
    public const double EdgePadlockOffsetYPx = -10;
    /// <summary>
    /// Every padlock obstacle uses this radius, whether it belongs to a point, segment, vector,
    /// curve or stroke.
    /// </summary>
    public const double LockIconObstacleRadiusPx = 14;
    /// <summary>
    /// Default radius of each sample circle along a fitted curve; sample centres are spaced at most
    /// ObstacleSampleSpacingPx apart, so neighbouring circles overlap into a continuous band.
    /// </summary>
    private const double CurveObstacleRadiusPx = 5;
    private const double ObstacleSampleSpacingPx = 4;

    /// <summary>
    /// Rough size estimate, used when no measuring function is supplied. Example: "AB" at 13 px
    /// gives width max(7.15, 2 * 13 * 0.62 = 16.12) = 16.12 and height 15.6. Null or empty text, or
    /// a non-positive font size, gives (0, 0).
    /// </summary>
    public static (double W, double H) EstimateTextSize(string? text, double fontSizePx)
    {
        if (string.IsNullOrEmpty(text) || fontSizePx <= 0)
        {
            return (0, 0);
        }

        var w = Math.Max(fontSizePx * 0.55, text.Length * fontSizePx * 0.62);
        var h = fontSizePx * 1.2;
        return (w, h);
    }

    /// <summary>
    /// Linear map from math x to pixel x, so xMin lands on plotLeft and xMax on plotLeft +
    /// plotWidth. Example: range -10..10 over 400 px from left 0 maps x = 0 to 200. xMax must
    /// differ from xMin.
    /// </summary>
    public static double MapX(double mathX, double plotLeft, double plotWidth, double xMin, double xMax) =>
        plotLeft + (mathX - xMin) / (xMax - xMin) * plotWidth;

    /// <summary>
    /// y is inverted because pixel rows grow downward: yMax maps to plotTop and yMin to plotTop +
    /// plotHeight.
    /// </summary>
    public static double MapY(double mathY, double plotTop, double plotHeight, double yMin, double yMax) =>
        plotTop + (yMax - mathY) / (yMax - yMin) * plotHeight;

    /// <summary>
    /// Inverse of MapX, so UnmapX(MapX(x)) returns x when plotWidth is non-zero.
    /// </summary>
    public static double UnmapX(double plotX, double plotLeft, double plotWidth, double xMin, double xMax) =>
        xMin + (plotX - plotLeft) / plotWidth * (xMax - xMin);

    /// <summary>
    /// Inverse of MapY, including its flip of the y axis.
    /// </summary>
    public static double UnmapY(double plotY, double plotTop, double plotHeight, double yMin, double yMax) =>
        yMax - (plotY - plotTop) / plotHeight * (yMax - yMin);

    /// <summary>
    /// Converts a displacement rather than a position, so the plot origin does not matter. The y
    /// component changes sign: a math dy of +1 over a y range of 10 drawn 400 px tall becomes -40
    /// px, which is upward on screen.
    /// </summary>
    public static void MathToPlotDelta(
        double mathDx,
        double mathDy,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        out double plotDx,
        out double plotDy)
    {
        plotDx = mathDx / (xMax - xMin) * plotWidth;
        plotDy = -mathDy / (yMax - yMin) * plotHeight;
    }

    /// <summary>
    /// Inverse of MathToPlotDelta, used to turn pixel drags into math-space offsets; y changes sign
    /// the same way.
    /// </summary>
    public static void PlotToMathDelta(
        double plotDx,
        double plotDy,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        out double mathDx,
        out double mathDy)
    {
        mathDx = plotDx / plotWidth * (xMax - xMin);
        mathDy = -plotDy / plotHeight * (yMax - yMin);
    }

    /// <summary>
    /// Sets the pixel top-left of a point-style label and the point's pixel anchor. A stored
    /// LabelOffset is added to the anchor and used as is, with no collision check. Otherwise
    /// obstacles come from the whole scene when one is given, with the point's own marker excluded
    /// through skipPointIndex. Without a scene, only this point's padlock, placedLabels and
    /// extraObstacles are considered.
    /// </summary>
    public static void ResolvePointLabelTopLeft(
        GeometryPoint point,
        double textWidth,
        double textHeight,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        out double left,
        out double top,
        out double anchorX,
        out double anchorY,
        GeometryScene? scene = null,
        int skipPointIndex = -1,
        IReadOnlyList<GeometryVectorLabel.Obstacle>? placedLabels = null,
        IReadOnlyList<GeometryVectorLabel.Obstacle>? extraObstacles = null,
        bool includeLockIcons = true)
    {
        anchorX = MapX(point.X, plotLeft, plotWidth, xMin, xMax);
        anchorY = MapY(point.Y, plotTop, plotHeight, yMin, yMax);

        if (point.LabelOffset is { } offset)
        {
            // The offset is kept in math units, so it is converted to pixels here; the label
            // therefore stays at the same math position relative to the point when the view is
            // zoomed.
            MathToPlotDelta(offset.X, offset.Y, plotWidth, plotHeight, xMin, xMax, yMin, yMax, out var plotDx, out var plotDy);
            left = anchorX + plotDx;
            top = anchorY + plotDy;
            return;
        }

        var obstacles = scene is null
            ? BuildPointMarkerObstacles(anchorX, anchorY, placedLabels, extraObstacles, includeLockIcons)
            : BuildSceneObstacles(
                scene,
                plotLeft,
                plotTop,
                plotWidth,
                plotHeight,
                xMin,
                xMax,
                yMin,
                yMax,
                skipPointIndex: skipPointIndex,
                placedLabels: placedLabels,
                extraObstacles: extraObstacles,
                includeLockIcons: includeLockIcons);

        // The bool result is dropped: even when no spot is fully clear, left and top still receive
        // the best candidate found.
        TryPlacePointLabelTopLeft(anchorX, anchorY, textWidth, textHeight, obstacles, out left, out top);
    }

    /// <summary>
    /// Tries 14 fixed candidate top-left spots around the anchor in order: upper-left, upper-right,
    /// lower-right, lower-left, right, left, above, below, then wider diagonal and vertical spots.
    /// It returns true for the first spot whose clearance is positive. If none is clear, it returns
    /// false and the spot with the largest clearance, and earlier candidates win ties.
    /// </summary>
    public static bool TryPlacePointLabelTopLeft(
        double anchorX,
        double anchorY,
        double textWidth,
        double textHeight,
        IReadOnlyList<GeometryVectorLabel.Obstacle> obstacles,
        out double left,
        out double top)
    {
        // Example: with the anchor at (100, 50) and text 40 x 16, the first candidate is (100 - 40
        // - 8, 50 - 16 - 2) = (52, 32), the upper-left spot whose lower-right corner sits 8 px
        // left of the point and 2 px above it.
        var candidates = new[]
        {
            (anchorX - textWidth - PointDefaultGapXPx, anchorY - textHeight - PointDefaultGapAbovePx),
            (anchorX + PointDefaultGapXPx, anchorY - textHeight - PointDefaultGapAbovePx),
            (anchorX + PointDefaultGapXPx, anchorY + 2 + 1.6),
            (anchorX - textWidth - PointDefaultGapXPx, anchorY + 2 + 1.6),
            (anchorX + PointDefaultGapXPx + 1.6, anchorY - textHeight * 0.5),
            (anchorX - textWidth - PointDefaultGapXPx - 1.6, anchorY - textHeight * 0.5),
            (anchorX - textWidth * 0.5, anchorY - textHeight - PointDefaultGapAbovePx - 3.2),
            (anchorX - textWidth * 0.5, anchorY + 2 + 3.2),
            (anchorX - textWidth - 11.2, anchorY - textHeight - 8.8),
            (anchorX + 11.2, anchorY - textHeight - 8.8),
            (anchorX + 11.2, anchorY + 8.8),
            (anchorX - textWidth - 11.2, anchorY + 8.8),
            (anchorX - textWidth * 0.5, anchorY - textHeight - 16),
            (anchorX - textWidth * 0.5, anchorY + 16),
        };

        // Starting fallback equal to the first candidate; it is replaced as soon as any
        // candidate's clearance beats negative infinity.
        var bestLeft = anchorX - textWidth - PointDefaultGapXPx;
        var bestTop = anchorY - textHeight - PointDefaultGapAbovePx;
        var bestClearance = double.NegativeInfinity;

        foreach (var (l, t) in candidates)
        {
            var cx = l + textWidth * 0.5;
            var cy = t + textHeight * 0.5;
            // Clearance is measured from the label's centre with angle 0, because point labels are
            // never rotated.
            var clearAny = GeometryVectorLabel.Clearance(cx, cy, 0, textWidth, textHeight, obstacles);
            if (clearAny > 0)
            {
                left = l;
                top = t;
                return true;
            }

            if (clearAny > bestClearance)
            {
                bestClearance = clearAny;
                bestLeft = l;
                bestTop = t;
            }
        }

        left = bestLeft;
        top = bestTop;
        return false;
    }

    /// <summary>
    /// Sets the centre and rotation of a segment or vector label, with the anchor at the edge's
    /// pixel midpoint. A stored offset always returns true and uses the edge's own angle. Otherwise
    /// the result of GeometryVectorLabel.TryPlace is returned, tested against obstacles that
    /// exclude this edge's own stroke through strokeIndex.
    /// </summary>
    public static bool TryResolveEdgeLabelCenter(
        double x1,
        double y1,
        double x2,
        double y2,
        GeometryLabelOffset? labelOffset,
        double textWidth,
        double textHeight,
        IReadOnlyList<(double X, double Y)> pointPx,
        IReadOnlyList<(double X1, double Y1, double X2, double Y2)> strokePx,
        int strokeIndex,
        IReadOnlyList<GeometryVectorLabel.Obstacle>? placedLabels,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        out double centerX,
        out double centerY,
        out double angleDegrees,
        out double anchorX,
        out double anchorY,
        GeometryScene? scene = null,
        IReadOnlyList<GeometryVectorLabel.Obstacle>? extraObstacles = null,
        bool includeLockIcons = true)
    {
        var midX = (x1 + x2) * 0.5;
        var midY = (y1 + y2) * 0.5;
        anchorX = MapX(midX, plotLeft, plotWidth, xMin, xMax);
        anchorY = MapY(midY, plotTop, plotHeight, yMin, yMax);

        var px1 = MapX(x1, plotLeft, plotWidth, xMin, xMax);
        var py1 = MapY(y1, plotTop, plotHeight, yMin, yMax);
        var px2 = MapX(x2, plotLeft, plotWidth, xMin, xMax);
        var py2 = MapY(y2, plotTop, plotHeight, yMin, yMax);

        if (labelOffset is { } offset)
        {
            MathToPlotDelta(offset.X, offset.Y, plotWidth, plotHeight, xMin, xMax, yMin, yMax, out var plotDx, out var plotDy);
            centerX = anchorX + plotDx;
            centerY = anchorY + plotDy;
            // The angle is computed from the pixel endpoints, so it follows the on-screen slope
            // after the y flip and any unequal x and y scaling.
            angleDegrees = EdgeAngleDegrees(px1, py1, px2, py2);
            return true;
        }

        IReadOnlyList<GeometryVectorLabel.Obstacle> obstacles;
        if (scene is null)
        {
            // Without a scene, the caller's pointPx and strokePx lists define the obstacles, so
            // strokeIndex must index into the caller's strokePx.
            var edgeObstacles = GeometryVectorLabel.BuildObstacles(pointPx, strokePx, strokeIndex, placedLabels);
            GeometryVectorLabel.Obstacle? padlockObstacle = includeLockIcons
                ? BuildPadlockObstacle(anchorX, anchorY, EdgePadlockOffsetXPx, EdgePadlockOffsetYPx)
                : null;
            obstacles = AppendExtraObstacles(edgeObstacles, padlockObstacle, extraObstacles);
        }
        else
        {
            obstacles = BuildSceneObstacles(
                scene,
                plotLeft,
                plotTop,
                plotWidth,
                plotHeight,
                xMin,
                xMax,
                yMin,
                yMax,
                skipPointIndex: -1,
                skipStrokeIndex: strokeIndex,
                placedLabels: placedLabels,
                extraObstacles: extraObstacles,
                includeLockIcons: includeLockIcons);
        }

        // The edge endpoints are passed in pixel space, so TryPlace works entirely in plot pixels.
        return GeometryVectorLabel.TryPlace(px1, py1, px2, py2, textWidth, textHeight, obstacles, out centerX, out centerY, out angleDegrees);
    }

    /// <summary>Points, strokes, curves, placed labels, and optional padlock icons.</summary>
    public static List<GeometryVectorLabel.Obstacle> BuildSceneObstacles(
        GeometryScene scene,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        int skipPointIndex = -1,
        int skipStrokeIndex = -1,
        IReadOnlyList<GeometryVectorLabel.Obstacle>? placedLabels = null,
        IReadOnlyList<GeometryVectorLabel.Obstacle>? extraObstacles = null,
        bool includeLockIcons = true)
    {
        // Both lists keep the scene's order: points by index, then segments followed by vectors.
        // The padlock loops below rely on that order.
        var pointPx = MapScenePointsToPlot(scene, plotLeft, plotTop, plotWidth, plotHeight, xMin, xMax, yMin, yMax);
        var strokePx = MapSceneStrokesToPlot(scene, plotLeft, plotTop, plotWidth, plotHeight, xMin, xMax, yMin, yMax);

        // Only the marker of the point being labelled is removed from the points. pointPx itself
        // stays unfiltered, so pointPx[i] still matches scene.Points[i] in the lock-icon loop.
        var obstacles = GeometryVectorLabel.BuildObstacles(
            ExcludeAt(pointPx, skipPointIndex),
            strokePx,
            skipStrokeIndex,
            placedLabels ?? Array.Empty<GeometryVectorLabel.Obstacle>());

        AddInfiniteRayObstacles(obstacles, scene, plotLeft, plotTop, plotWidth, plotHeight, xMin, xMax, yMin, yMax);

        foreach (var curve in scene.Curves)
        {
            // Each fitted curve is sampled at 64 math points, and the gaps between samples are
            // filled in by AddSampledCurveObstacles.
            AddSampledCurveObstacles(
                obstacles,
                curve.Sample(64),
                plotLeft,
                plotTop,
                plotWidth,
                plotHeight,
                xMin,
                xMax,
                yMin,
                yMax);
        }

        foreach (var stroke in scene.Strokes)
        {
            // The value passed as obstacleRadiusPx becomes each sample's obstacle radius. Freehand
            // strokes therefore reserve 10 px around the line, against 5 px for fitted curves.
            AddSampledCurveObstacles(
                obstacles,
                stroke.Points,
                plotLeft,
                plotTop,
                plotWidth,
                plotHeight,
                xMin,
                xMax,
                yMin,
                yMax,
                obstacleRadiusPx: PointPadlockOffsetXPx);
        }

        if (includeLockIcons)
        {
            // Each locked point gets a padlock obstacle at the same offset
            // BuildPointMarkerObstacles uses, so the obstacle lines up whether or not a scene is
            // given.
            for (var i = 0; i < scene.Points.Count; i++)
            {
                if (!scene.Points[i].Locked)
                {
                    continue;
                }

                var (icx, icy) = pointPx[i];
                obstacles.Add(new GeometryVectorLabel.Obstacle(
                    icx + PointPadlockOffsetXPx,
                    icy + PointPadlockOffsetYPx,
                    LockIconObstacleRadiusPx));
            }

            // strokeIndex runs across both loops: segments occupy strokePx[0 .. Segments.Count -
            // 1] and vectors follow. It is advanced before the Locked check so that it stays
            // aligned even for unlocked items.
            var strokeIndex = 0;
            for (var i = 0; i < scene.Segments.Count; i++)
            {
                var (x1, y1, x2, y2) = strokePx[strokeIndex++];
                if (!scene.Segments[i].Locked)
                {
                    continue;
                }

                obstacles.Add(new GeometryVectorLabel.Obstacle(
                    (x1 + x2) * 0.5 + EdgePadlockOffsetXPx,
                    (y1 + y2) * 0.5 + EdgePadlockOffsetYPx,
                    LockIconObstacleRadiusPx));
            }

            for (var i = 0; i < scene.Vectors.Count; i++)
            {
                var (x1, y1, x2, y2) = strokePx[strokeIndex++];
                if (!scene.Vectors[i].Locked)
                {
                    continue;
                }

                obstacles.Add(new GeometryVectorLabel.Obstacle(
                    (x1 + x2) * 0.5 + EdgePadlockOffsetXPx,
                    (y1 + y2) * 0.5 + EdgePadlockOffsetYPx,
                    LockIconObstacleRadiusPx));
            }

            foreach (var curve in scene.Curves)
            {
                if (!curve.Locked)
                {
                    continue;
                }

                // The padlock of a curve is placed relative to its label anchor from
                // GetCurveLabelAnchorMath, offset by +8 px in x and -12 px in y.
                var (ax, ay) = GetCurveLabelAnchorMath(curve);
                obstacles.Add(new GeometryVectorLabel.Obstacle(
                    MapX(ax, plotLeft, plotWidth, xMin, xMax) + 8,
                    MapY(ay, plotTop, plotHeight, yMin, yMax) - 12,
                    LockIconObstacleRadiusPx));
            }

            foreach (var stroke in scene.Strokes)
            {
                if (!stroke.Locked || stroke.Points.Count == 0)
                {
                    continue;
                }

                // A stroke's padlock hangs off its middle sample point (index Count / 2). Empty
                // strokes are skipped above because that index would not exist.
                var (mx, my) = stroke.Points[stroke.Points.Count / 2];
                obstacles.Add(new GeometryVectorLabel.Obstacle(
                    MapX(mx, plotLeft, plotWidth, xMin, xMax) + 8,
                    MapY(my, plotTop, plotHeight, yMin, yMax) - 12,
                    LockIconObstacleRadiusPx));
            }
        }

        // Extra obstacles are appended last; the list is built fresh on each call, so callers own
        // the returned list.
        if (extraObstacles != null && extraObstacles.Count > 0)
        {
            obstacles.AddRange(extraObstacles);
        }

        return obstacles;
    }

    /// <summary>
    /// Listed function-like kinds anchor at the middle of their x domain, evaluated on the curve.
    /// For example, XMin = 0 and XMax = 4 give x = 2 and y = EvaluateY(2). Every other kind uses
    /// Vertex, or (H, K) when Vertex is null.
    /// </summary>
    private static (double X, double Y) GetCurveLabelAnchorMath(GeometryFittedCurve curve)
    {
        var (vx, vy) = curve.Vertex ?? (curve.H, curve.K);

        switch (curve.Kind)
        {
            case GeometryCurveKind.Line:
            case GeometryCurveKind.Parabola:
            case GeometryCurveKind.Sinusoid:
            case GeometryCurveKind.Exponential:
            case GeometryCurveKind.Logarithm:
            case GeometryCurveKind.Hyperbola:
            case GeometryCurveKind.Cubic:
            case GeometryCurveKind.Tangent:
                var xm = (curve.XMin + curve.XMax) * 0.5;
                return (xm, curve.EvaluateY(xm));
            default:
                return (vx, vy);
        }
    }

    /// <summary>
    /// Only segments marked Infinite are handled here. Each solid or dashed part returned by
    /// BuildParts is treated as a two-point polyline with 8 px sample circles.
    /// </summary>
    private static void AddInfiniteRayObstacles(List<GeometryVectorLabel.Obstacle> obstacles, GeometryScene scene,
        double plotLeft, double plotTop, double plotWidth, double plotHeight,
        double xMin, double xMax, double yMin, double yMax)
    {
        const double obstacleRadiusPx = 8;
        foreach (var seg in scene.Segments)
        {
            if (!seg.Infinite)
            {
                continue;
            }

            // The through-points depend on the scene's points, segments and curves, so they are
            // collected again on every call.
            var through = GeometryInfiniteLineStroke.CollectSolidThroughPoints(
                seg, scene.Points, scene.Segments, scene.Curves);
            foreach (var part in GeometryInfiniteLineStroke.BuildParts(
                         seg.X1, seg.Y1, seg.X2, seg.Y2, seg.Dashed, through))
            {
                var pts = new[] { (part.X1, part.Y1), (part.X2, part.Y2) };
                AddSampledCurveObstacles(obstacles, pts, plotLeft, plotTop, plotWidth, plotHeight, xMin, xMax, yMin, yMax, obstacleRadiusPx);
            }
        }
    }

    /// <summary>
    /// Adds a circle at the first point, then circles along each pixel-space chord at most
    /// ObstacleSampleSpacingPx apart, including the chord's end. Example: a 10 px chord needs
    /// ceil(10 / 4) = 3 steps, so circles go at t = 1/3, 2/3 and 1, about 3.3 px apart. A
    /// zero-length chord still gives one step and one repeated circle. An empty list adds nothing.
    /// </summary>
    private static void AddSampledCurveObstacles(
        List<GeometryVectorLabel.Obstacle> obstacles,
        IReadOnlyList<(double X, double Y)> mathPoints,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        double obstacleRadiusPx = CurveObstacleRadiusPx)
    {
        if (mathPoints.Count == 0)
        {
            return;
        }

        // Spacing is measured after mapping to pixels, so zooming in adds more circles for the
        // same curve.
        var prevX = MapX(mathPoints[0].X, plotLeft, plotWidth, xMin, xMax);
        var prevY = MapY(mathPoints[0].Y, plotTop, plotHeight, yMin, yMax);
        obstacles.Add(new GeometryVectorLabel.Obstacle(prevX, prevY, obstacleRadiusPx));

        for (var i = 1; i < mathPoints.Count; i++)
        {
            var cx = MapX(mathPoints[i].X, plotLeft, plotWidth, xMin, xMax);
            var cy = MapY(mathPoints[i].Y, plotTop, plotHeight, yMin, yMax);
            var dx = cx - prevX;
            var dy = cy - prevY;
            var len = Math.Sqrt(dx * dx + dy * dy);
            var steps = Math.Max(1, (int)Math.Ceiling(len / ObstacleSampleSpacingPx));
            for (var s = 1; s <= steps; s++)
            {
                var t = s / (double)steps;
                obstacles.Add(new GeometryVectorLabel.Obstacle(prevX + dx * t, prevY + dy * t, obstacleRadiusPx));
            }

            prevX = cx;
            prevY = cy;
        }
    }

    /// <summary>
    /// An index out of range, including -1, means nothing is skipped. In that case a List argument
    /// is returned as the same instance, and any other list is copied with ToList.
    /// </summary>
    private static IReadOnlyList<(double X, double Y)> ExcludeAt(IReadOnlyList<(double X, double Y)> pointPx, int skipIndex)
    {
        if (skipIndex < 0 || skipIndex >= pointPx.Count)
        {
            return pointPx is List<(double X, double Y)> list ? list : pointPx.ToList();
        }

        // Capacity Count - 1 is safe here because an index in range implies Count >= 1.
        var filtered = new List<(double X, double Y)>(pointPx.Count - 1);
        for (var j = 0; j < pointPx.Count; j++)
        {
            if (j != skipIndex)
            {
                filtered.Add(pointPx[j]);
            }
        }

        return filtered;
    }

    /// <summary>
    /// Obstacles for a lone point label with no scene: its own padlock (when includeLockIcon is
    /// set), then placed labels, then extras. The point marker itself is not added.
    /// </summary>
    private static List<GeometryVectorLabel.Obstacle> BuildPointMarkerObstacles(
        double anchorX,
        double anchorY,
        IReadOnlyList<GeometryVectorLabel.Obstacle>? placedLabels,
        IReadOnlyList<GeometryVectorLabel.Obstacle>? extraObstacles,
        bool includeLockIcon = true)
    {
        var obstacles = new List<GeometryVectorLabel.Obstacle>();
        if (includeLockIcon)
        {
            obstacles.Add(BuildPadlockObstacle(anchorX, anchorY, PointPadlockOffsetXPx, PointPadlockOffsetYPx));
        }

        if (placedLabels != null && placedLabels.Count > 0)
        {
            obstacles.AddRange(placedLabels);
        }

        if (extraObstacles != null && extraObstacles.Count > 0)
        {
            obstacles.AddRange(extraObstacles);
        }

        return obstacles;
    }

    private static GeometryVectorLabel.Obstacle BuildPadlockObstacle(double anchorX, double anchorY, double dx, double dy)
    {
        return new GeometryVectorLabel.Obstacle(anchorX + dx, anchorY + dy, LockIconObstacleRadiusPx);
    }

    /// <summary>
    /// Mutates and returns the list it was given rather than a copy.
    /// </summary>
    private static List<GeometryVectorLabel.Obstacle> AppendExtraObstacles(
        List<GeometryVectorLabel.Obstacle> obstacles,
        GeometryVectorLabel.Obstacle? padlockObstacle,
        IReadOnlyList<GeometryVectorLabel.Obstacle>? extraObstacles)
    {
        if (padlockObstacle is { } padlock)
        {
            obstacles.Add(padlock);
        }

        if (extraObstacles != null && extraObstacles.Count > 0)
        {
            obstacles.AddRange(extraObstacles);
        }

        return obstacles;
    }

    /// <summary>
    /// Folds the direction into the range -90..90 degrees, so the label's baseline follows the edge
    /// without turning upside down. Example: a tip directly left of the start gives atan2(0, -10) =
    /// 180, which becomes 0. The values exactly +90 and -90 are left as they are.
    /// </summary>
    public static double EdgeAngleDegrees(double startX, double startY, double tipX, double tipY)
    {
        const double clampDeg = 90d;
        var dx = tipX - startX;
        var angle = Math.Atan2(tipY - startY, dx) * 180 / Math.PI;
        if (angle > clampDeg)
        {
            angle -= 180;
        }
        else if (angle < -clampDeg)
        {
            angle += 180;
        }

        return angle;
    }

    /// <summary>
    /// Compares squared distances, which avoids a square root; the result is true when the label is
    /// at least LeaderThresholdPx from its anchor.
    /// </summary>
    public static bool ShouldDrawLeader(double anchorX, double anchorY, double labelX, double labelY)
    {
        var dx = labelX - anchorX;
        var dy = labelY - anchorY;
        return dx * dx + dy * dy >= GeometryLabelOffset.LeaderThresholdPx * GeometryLabelOffset.LeaderThresholdPx;
    }

    /// <summary>
    /// The math-space counterpart of the offset branch in ResolvePointLabelTopLeft: the offset runs
    /// from the point to the label's top-left corner and is passed through Clamped.
    /// </summary>
    public static GeometryLabelOffset OffsetFromPointTopLeft(GeometryPoint point, double topLeftMathX, double topLeftMathY) =>
        new GeometryLabelOffset(topLeftMathX - point.X, topLeftMathY - point.Y).Clamped();

    /// <summary>
    /// The edge offset is measured from the midpoint of the math endpoints to the label centre,
    /// matching the anchor used in TryResolveEdgeLabelCenter.
    /// </summary>
    public static GeometryLabelOffset OffsetFromEdgeCenter(double x1, double y1, double x2, double y2, double centerMathX, double centerMathY)
    {
        var midX = (x1 + x2) * 0.5;
        var midY = (y1 + y2) * 0.5;
        return new GeometryLabelOffset(centerMathX - midX, centerMathY - midY).Clamped();
    }

    /// <summary>
    /// Convenience overload that discards the hit distance.
    /// </summary>
    public static GeometryLabelTargetKind HitTest(
        GeometryScene scene,
        double plotX,
        double plotY,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        out int index,
        Func<string, double, (double W, double H)>? measureText = null)
        => HitTest(scene, plotX, plotY, plotLeft, plotTop, plotWidth, plotHeight, xMin, xMax, yMin, yMax, out index, out _, measureText);

    /// <summary>Hit-test labels; returns nearest match when multiple bounds overlap (smaller <paramref name="distancePlotPx"/>).</summary>
    public static GeometryLabelTargetKind HitTest(
        GeometryScene scene,
        double plotX,
        double plotY,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        out int index,
        out double distancePlotPx,
        Func<string, double, (double W, double H)>? measureText = null)
    {
        // The outputs are reset first, so index is -1 and the distance infinite whenever None is
        // returned, including for a null scene or a plot with zero size.
        index = -1;
        distancePlotPx = double.PositiveInfinity;
        if (scene is null || plotWidth <= 0 || plotHeight <= 0)
        {
            return GeometryLabelTargetKind.None;
        }

        var bestKind = GeometryLabelTargetKind.None;
        var bestIndex = -1;
        var bestDist = double.PositiveInfinity;
        const double hitPadding = 4;
        // Without a measuring function, EstimateTextSize supplies the sizes, so hit boxes can
        // differ from text measured by the renderer.
        Func<string, double, (double W, double H)> measure = measureText ?? EstimateTextSize;

        for (var i = 0; i < scene.Points.Count; i++)
        {
            var point = scene.Points[i];
            if (string.IsNullOrWhiteSpace(point.Label))
            {
                continue;
            }

            var label = point.Label!;
            var fs = GeometryVectorLabel.ScaleFontSize(13, plotWidth);
            var (pointTextW, pointTextH) = measure(label, fs);
            // Passing the scene and index i places this label against all scene obstacles except
            // its own marker, but with no placedLabels, so point labels do not avoid one another
            // here.
            ResolvePointLabelTopLeft(
                point,
                pointTextW,
                pointTextH,
                plotLeft,
                plotTop,
                plotWidth,
                plotHeight,
                xMin,
                xMax,
                yMin,
                yMax,
                out var pointLeft,
                out var pointTop,
                out _,
                out _,
                scene,
                i);
            // The box is grown by hitPadding (4 px) on every side for the hit check, while the
            // distance is taken to the unpadded box. A click inside the box therefore scores 0,
            // and a click in the padding scores up to 4.
            if (HitsRect(plotX, plotY, pointLeft, pointTop, pointTextW, pointTextH, hitPadding))
            {
                var d = DistancePointToRect(plotX, plotY, pointLeft, pointTop, pointTextW, pointTextH);
                ApplyHit(GeometryLabelTargetKind.Point, i, d);
            }
        }

        var pointPx = MapScenePointsToPlot(scene, plotLeft, plotTop, plotWidth, plotHeight, xMin, xMax, yMin, yMax);
        var strokePx = MapSceneStrokesToPlot(scene, plotLeft, plotTop, plotWidth, plotHeight, xMin, xMax, yMin, yMax);

        // Each segment or vector label that is placed is added here, so later edge labels steer
        // around earlier ones. Their positions therefore depend on this order: segments by index,
        // then vectors.
        var placed = new List<GeometryVectorLabel.Obstacle>();

        for (var i = 0; i < scene.Segments.Count; i++)
        {
            var seg = scene.Segments[i];
            var label = (seg.Label ?? string.Empty).Trim();
            if (label.Length == 0)
            {
                continue;
            }

            var fs = GeometryVectorLabel.ScaleFontSize(16, plotWidth);
            var (tw, th) = measure(label, fs);
            if (!TryResolveEdgeLabelCenter(
                    seg.X1,
                    seg.Y1,
                    seg.X2,
                    seg.Y2,
                    seg.LabelOffset,
                    tw,
                    th,
                    pointPx,
                    strokePx,
                    i,
                    placed,
                    plotLeft,
                    plotTop,
                    plotWidth,
                    plotHeight,
                    xMin,
                    xMax,
                    yMin,
                    yMax,
                    out var lx,
                    out var ly,
                    out var angle,
                    out _,
                    out _,
                    scene))
            {
                // A label that TryResolveEdgeLabelCenter cannot place is skipped entirely: it is
                // neither hittable nor added to placed.
                continue;
            }

            // The placed label is stored as a circle with half the label's diagonal as its radius,
            // which covers the box at any rotation. A 40 x 30 label becomes a circle of radius 25.
            placed.Add(new GeometryVectorLabel.Obstacle(lx, ly, Math.Sqrt(tw * tw + th * th) * 0.5));
            if (HitsRotatedLabel(plotX, plotY, lx, ly, tw, th, angle, hitPadding))
            {
                var d = DistanceToRotatedRect(plotX, plotY, lx, ly, tw, th, angle);
                ApplyHit(GeometryLabelTargetKind.Segment, i, d);
            }
        }

        for (var i = 0; i < scene.Vectors.Count; i++)
        {
            var vec = scene.Vectors[i];
            var display = GeometryVectorLabel.DisplayText(vec.Label);
            if (display.Length == 0)
            {
                continue;
            }

            // Vectors follow all segments in strokePx, so vector i is stroke Segments.Count + i.
            var stroke = scene.Segments.Count + i;
            var fs = GeometryVectorLabel.ScaleFontSize(16, plotWidth);
            var (tw, th) = measure(display, fs);
            if (!TryResolveEdgeLabelCenter(
                    vec.X1,
                    vec.Y1,
                    vec.X2,
                    vec.Y2,
                    vec.LabelOffset,
                    tw,
                    th,
                    pointPx,
                    strokePx,
                    stroke,
                    placed,
                    plotLeft,
                    plotTop,
                    plotWidth,
                    plotHeight,
                    xMin,
                    xMax,
                    yMin,
                    yMax,
                    out var lx,
                    out var ly,
                    out var angle,
                    out _,
                    out _,
                    scene))
            {
                continue;
            }

            placed.Add(new GeometryVectorLabel.Obstacle(lx, ly, Math.Sqrt(tw * tw + th * th) * 0.5));
            if (HitsRotatedLabel(plotX, plotY, lx, ly, tw, th, angle, hitPadding))
            {
                var d = DistanceToRotatedRect(plotX, plotY, lx, ly, tw, th, angle);
                ApplyHit(GeometryLabelTargetKind.Vector, i, d);
            }
        }

        HitTestCurveAndStrokeLabels(
            scene,
            plotX,
            plotY,
            plotLeft,
            plotTop,
            plotWidth,
            plotHeight,
            xMin,
            xMax,
            yMin,
            yMax,
            measure,
            ApplyHit);

        // When nothing is hit, index and distancePlotPx keep the -1 and infinity set at entry.
        if (bestKind == GeometryLabelTargetKind.None)
        {
            return GeometryLabelTargetKind.None;
        }

        index = bestIndex;
        distancePlotPx = bestDist;
        return bestKind;

        // Uses a strict comparison, so on equal distances the earlier candidate keeps the hit.
        // Points beat segments, segments beat vectors, and so on down to strokes.
        void ApplyHit(GeometryLabelTargetKind kind, int i, double dist)
        {
            if (dist >= bestDist)
            {
                return;
            }

            bestKind = kind;
            bestIndex = i;
            bestDist = dist;
        }
    }

    /// <summary>
    /// Curve and stroke labels are placed like point labels: at the anchor from
    /// GeometryCurveLabel.TryAnchor, wrapped as a point, with all scene obstacles. Hits are
    /// reported through applyHit, so they compete with the nearest-match state kept in HitTest.
    /// </summary>
    private static void HitTestCurveAndStrokeLabels(
        GeometryScene scene,
        double plotX,
        double plotY,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        Func<string, double, (double W, double H)> measure,
        Action<GeometryLabelTargetKind, int, double> applyHit)
    {
        const double hitPadding = 4;
        for (var i = 0; i < scene.Curves.Count; i++)
        {
            var curve = scene.Curves[i];
            // A curve or stroke with no anchor has no label position and cannot be hit.
            if (!GeometryCurveLabel.TryAnchor(curve, out var mathX, out var mathY))
            {
                continue;
            }

            TryHitFunctionLabel(
                GeometryLabelTargetKind.Curve,
                i,
                mathX,
                mathY,
                curve.Label,
                curve.LabelOffset);
        }

        for (var i = 0; i < scene.Strokes.Count; i++)
        {
            var stroke = scene.Strokes[i];
            if (!GeometryCurveLabel.TryAnchor(stroke, out var mathX, out var mathY))
            {
                continue;
            }

            TryHitFunctionLabel(
                GeometryLabelTargetKind.Stroke,
                i,
                mathX,
                mathY,
                stroke.Label,
                stroke.LabelOffset);
        }

        void TryHitFunctionLabel(
            GeometryLabelTargetKind kind,
            int index,
            double mathX,
            double mathY,
            string? label,
            GeometryLabelOffset? labelOffset)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            var fs = GeometryVectorLabel.ScaleFontSize(13, plotWidth);
            var (tw, th) = measure(label, fs);
            // No skip index is given, so every scene point, including any point that sits at the
            // anchor, counts as an obstacle.
            ResolvePointLabelTopLeft(
                GeometryCurveLabel.AsPoint(mathX, mathY, label, labelOffset),
                tw,
                th,
                plotLeft,
                plotTop,
                plotWidth,
                plotHeight,
                xMin,
                xMax,
                yMin,
                yMax,
                out var tlx,
                out var tly,
                out _,
                out _,
                scene);
            if (!HitsRect(plotX, plotY, tlx, tly, tw, th, hitPadding))
            {
                return;
            }

            var d = DistancePointToRect(plotX, plotY, tlx, tly, tw, th);
            applyHit(kind, index, d);
        }
    }

    /// <summary>
    /// Indices in the result match scene.Points one to one.
    /// </summary>
    private static List<(double X, double Y)> MapScenePointsToPlot(
        GeometryScene scene,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        var list = new List<(double X, double Y)>(scene.Points.Count);
        foreach (var point in scene.Points)
        {
            list.Add((
                MapX(point.X, plotLeft, plotWidth, xMin, xMax),
                MapY(point.Y, plotTop, plotHeight, yMin, yMax)));
        }

        return list;
    }

    /// <summary>
    /// Segments come first and vectors follow. Stroke indices used elsewhere, such as
    /// skipStrokeIndex and Segments.Count + i, depend on this order.
    /// </summary>
    private static List<(double X1, double Y1, double X2, double Y2)> MapSceneStrokesToPlot(
        GeometryScene scene,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        double xMin,
        double xMax,
        double yMin,
        double yMax)
    {
        var list = new List<(double X1, double Y1, double X2, double Y2)>(scene.Segments.Count + scene.Vectors.Count);
        foreach (var seg in scene.Segments)
        {
            list.Add((
                MapX(seg.X1, plotLeft, plotWidth, xMin, xMax),
                MapY(seg.Y1, plotTop, plotHeight, yMin, yMax),
                MapX(seg.X2, plotLeft, plotWidth, xMin, xMax),
                MapY(seg.Y2, plotTop, plotHeight, yMin, yMax)));
        }

        foreach (var vec in scene.Vectors)
        {
            list.Add((
                MapX(vec.X1, plotLeft, plotWidth, xMin, xMax),
                MapY(vec.Y1, plotTop, plotHeight, yMin, yMax),
                MapX(vec.X2, plotLeft, plotWidth, xMin, xMax),
                MapY(vec.Y2, plotTop, plotHeight, yMin, yMax)));
        }

        return list;
    }

    /// <summary>
    /// Inclusive on all four edges of the padded rectangle.
    /// </summary>
    private static bool HitsRect(double px, double py, double left, double top, double width, double height, double padding)
    {
        return px >= left - padding
            && px <= left + width + padding
            && py >= top - padding
            && py <= top + height + padding;
    }

    /// <summary>
    /// Zero inside or on the rectangle. Otherwise it is the Euclidean distance to the nearest edge
    /// or corner, computed from the clamped x and y gaps.
    /// </summary>
    private static double DistancePointToRect(double px, double py, double left, double top, double width, double height)
    {
        var dx = 0.0;
        if (px < left)
        {
            dx = left - px;
        }
        else if (px > left + width)
        {
            dx = px - (left + width);
        }

        var dy = 0.0;
        if (py < top)
        {
            dy = top - py;
        }
        else if (py > top + height)
        {
            dy = py - (top + height);
        }

        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Moves the click into the label's own unrotated frame, then runs an axis-aligned test against
    /// the padded half-extents around the centre.
    /// </summary>
    private static bool HitsRotatedLabel(
        double px,
        double py,
        double centerX,
        double centerY,
        double textWidth,
        double textHeight,
        double angleDegrees,
        double padding)
    {
        RotatePointAroundCenter(px, py, centerX, centerY, angleDegrees, out var localX, out var localY);
        var halfW = textWidth / 2 + padding;
        var halfH = textHeight / 2 + padding;
        return Math.Abs(localX) <= halfW && Math.Abs(localY) <= halfH;
    }

    /// <summary>
    /// Same frame change as HitsRotatedLabel. Negative gaps are clamped to 0, so any point inside
    /// the unpadded box scores 0.
    /// </summary>
    private static double DistanceToRotatedRect(
        double px,
        double py,
        double centerX,
        double centerY,
        double textWidth,
        double textHeight,
        double angleDegrees)
    {
        RotatePointAroundCenter(px, py, centerX, centerY, angleDegrees, out var localX, out var localY);
        var halfW = textWidth / 2;
        var halfH = textHeight / 2;
        var dx = Math.Abs(localX) - halfW;
        var dy = Math.Abs(localY) - halfH;
        var ox = Math.Max(dx, 0);
        var oy = Math.Max(dy, 0);
        return Math.Sqrt(ox * ox + oy * oy);
    }

    /// <summary>
    /// Rotates the offset from the centre by -angleDegrees, which undoes the label's rotation.
    /// Example: with angle 90, a point 10 px along +y from the centre gives local (10, 0).
    /// </summary>
    private static void RotatePointAroundCenter(
        double px,
        double py,
        double centerX,
        double centerY,
        double angleDegrees,
        out double localX,
        out double localY)
    {
        var radians = -angleDegrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var dx = px - centerX;
        var dy = py - centerY;
        localX = dx * cos - dy * sin;
        localY = dx * sin + dy * cos;
    }
}
