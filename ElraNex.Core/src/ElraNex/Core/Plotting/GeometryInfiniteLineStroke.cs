/*
 * Turns two defining points into the drawn pieces of an infinite line. TryResolveFrame finds a
 * unit direction and a solid core that runs past both endpoints and past any through point lying
 * close to the line. BuildParts emits that core plus a fading dashed trail on each side, and
 * DistanceToDrawnStroke measures hits against the same extent. CollectSolidThroughPoints gathers
 * candidate through points: given points, curve crossings and crossings with other segments. The
 * two stroke methods agree only when they are passed the same point set.
 */
namespace ElraNex.Core.Plotting;

/// <summary>
/// Rendering for infinite segments: a solid core through known on-line intersections
/// plus a trailing faded dash pattern on each side. The on-screen core can be longer than
/// the true island between intersections so the line reads easily as extended beyond the hit set.
/// </summary>
public static class GeometryInfiniteLineStroke
{
    /// <summary>Extra solid units beyond either collinear intersection hit.</summary>
    public const double SolidExtensionUnits = 1.25;

    /// <summary>Nominal length of faded trail past the solid core on each side.</summary>
    public const double FadeLengthUnits = 9.0;

    /// <summary>
    /// Dashes per side; with FadeLengthUnits of 9 each dash slot is 9/14 ≈ 0.643 units.
    /// </summary>
    public const int FadeDashCount = 14;

    /// <summary>
    /// Largest perpendicular distance at which a through point still counts as on the line; it is
    /// compared squared (0.0144).
    /// </summary>
    public const double OnLineTolerance = 0.12;

    public static IReadOnlyList<Part> BuildParts(
        double x1, double y1, double x2, double y2,
        bool styleDashed = false,
        IEnumerable<(double X, double Y)>? solidThroughPoints = null)
    {
        if (!TryResolveFrame(x1, y1, x2, y2, solidThroughPoints, out var f))
            return Array.Empty<Part>();

        // Capacity covers one core plus FadeDashCount dashes on each side, 1 + 14 + 14.
        var parts = new List<Part>(29);
        parts.Add(new Part(f.CoreX1, f.CoreY1, f.CoreX2, f.CoreY2, 1.0, styleDashed));

        AppendFadeTrail(parts, f.CoreX1, f.CoreY1, -f.Ux, -f.Uy, FadeLengthUnits);
        AppendFadeTrail(parts, f.CoreX2, f.CoreY2, +f.Ux, +f.Uy, FadeLengthUnits);

        return parts;
    }

    public static double DistanceToDrawnStroke(
        double px, double py,
        double x1, double y1, double x2, double y2,
        IEnumerable<(double X, double Y)>? solidThroughPoints = null)
    {
        // A zero-length definition has no direction, so the distance falls back to the plain
        // segment between the given points.
        if (!TryResolveFrame(x1, y1, x2, y2, solidThroughPoints, out var f))
            return GeometryArrowHead.DistanceToSegment(px, py, x1, y1, x2, y2);

        // The hit extent runs the full nominal fade length on each side, slightly past the last
        // dash, which ends near 8.86.
        var extA1X = f.CoreX1 - f.Ux * FadeLengthUnits;
        var extA1Y = f.CoreY1 - f.Uy * FadeLengthUnits;
        var extA2X = f.CoreX2 + f.Ux * FadeLengthUnits;
        var extA2Y = f.CoreY2 + f.Uy * FadeLengthUnits;

        return GeometryArrowHead.DistanceToSegment(px, py, extA1X, extA1Y, extA2X, extA2Y);
    }

    /// <summary>Collects points and crossings the on-line core should always span.</summary>
    public static List<(double X, double Y)> CollectSolidThroughPoints(
        GeometrySegment infinite,
        IReadOnlyList<GeometryPoint> points,
        IReadOnlyList<GeometrySegment> segments,
        IReadOnlyList<GeometryFittedCurve> curves)
    {
        var list = new List<(double, double)>(points.Count + 8);
        foreach (var p in points)
            list.Add((p.X, p.Y));

        if (curves.Count > 0) {
            foreach (var hit in GeometryIntersections.SegmentCurveCrossings(new[] { infinite }, curves))
                list.Add(hit);
        }

        if (segments.Count > 1) {
            foreach (var other in segments) {
                // Skips the infinite segment itself, or any copy with the same endpoints in either
                // order, so the line is not intersected with itself.
                if (IsSameInfiniteLine(infinite, other))
                    continue;
                foreach (var hit in GeometryIntersections.SegmentCrossings(new[] { infinite, other }))
                    list.Add(hit);
            }
        }

        return list;
    }

    private readonly record struct StrokeFrame(
        double Ux, double Uy,
        double CoreX1, double CoreY1,
        double CoreX2, double CoreY2);

    public readonly record struct Part(
        double X1, double Y1,
        double X2, double Y2,
        double Opacity, bool Dashed);

    private static bool TryResolveFrame(
        double ax, double ay, double bx, double by,
        IEnumerable<(double X, double Y)>? solidThroughPoints,
        out StrokeFrame f)
    {
        f = default;
        var dx = bx - ax;
        var dy = by - ay;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // Below this length the unit direction would divide by almost zero.
        if (dist < 1e-9)
            return false;

        var ux = dx / dist;
        var uy = dy / dist;

        // Default core covers the segment plus 1.25 on each end; for (0,0)→(4,0), t runs from
        // -1.25 to 5.25.
        var tMin = -SolidExtensionUnits;
        var tMax = dist + SolidExtensionUnits;

        if (solidThroughPoints != null) {
            var tol = OnLineTolerance * OnLineTolerance;
            foreach (var (px, py) in solidThroughPoints) {
                var rx = px - ax;
                var ry = py - ay;
                // t is the projection along the line; (fx, fy) is the perpendicular remainder used
                // for the on-line test.
                var t = rx * ux + ry * uy;
                var fx = rx - t * ux;
                var fy = ry - t * uy;
                if (fx * fx + fy * fy > tol)
                    continue;

                // Each accepted point widens the core to stay 1.25 past it; a point at t = 8 moves
                // tMax to 9.25.
                if (t - SolidExtensionUnits < tMin)
                    tMin = t - SolidExtensionUnits;
                if (t + SolidExtensionUnits > tMax)
                    tMax = t + SolidExtensionUnits;
            }
        }

        f = new StrokeFrame(
            ux, uy,
            ax + ux * tMin,
            ay + uy * tMin,
            ax + ux * tMax,
            ay + uy * tMax);
        return true;
    }

    private static void AppendFadeTrail(
        List<Part> parts,
        double ox, double oy,
        double dirX, double dirY,
        double length)
    {
        // Each dash starts after a 0.35-slot gap and spans 0.42 of a slot; for length 9, dash i
        // covers 0.225 + 0.643i to +0.27.
        var seg = length / FadeDashCount;
        var gap = seg * 0.35;
        for (var i = 0; i < FadeDashCount; i++) {
            var t0 = gap + i * seg;
            var t1 = Math.Min(length, t0 + seg * 0.42);
            // Guards against dashes collapsed by the clip to length when length is small.
            if (t1 <= t0)
                continue;
            // Fades from about 0.926 for the first dash to about 0.304 for the last; the clamp
            // caps the range if the constants change.
            var opacity = 0.95 - 0.67 * ((i + 0.5) / FadeDashCount);
            opacity = Math.Clamp(opacity, 0.28, 1.0);
            parts.Add(new Part(
                ox + dirX * t0, oy + dirY * t0,
                ox + dirX * t1, oy + dirY * t1,
                opacity, Dashed: true));
        }
    }

    /// <summary>
    /// Requires equal endpoints in either order and matching Infinite flags; collinear segments
    /// with other endpoints do not match.
    /// </summary>
    private static bool IsSameInfiniteLine(GeometrySegment a, GeometrySegment b)
        => ((NearlyEqual(a.X1, b.X1) && NearlyEqual(a.Y1, b.Y1) && NearlyEqual(a.X2, b.X2) && NearlyEqual(a.Y2, b.Y2))
        || (NearlyEqual(a.X1, b.X2) && NearlyEqual(a.Y1, b.Y2) && NearlyEqual(a.X2, b.X1) && NearlyEqual(a.Y2, b.Y1)))
            && a.Infinite == b.Infinite;

    private static bool NearlyEqual(double a, double b) => Math.Abs(a - b) < 1e-9;
}
