/*
 * Matching and distance helpers: building labels for incident lines, testing whether a point lies
 * on a segment or a whole line, measuring distance to a ray of limited length, and tolerance-based
 * point equality. FindIncidentLines uses the labels and the on-segment tests, and DistanceToArc
 * uses the ray distance.
 */
namespace ElraNex.Core.Plotting;

public static partial class GeometryAngles
{
    #region Point-on-scene matchers

    /// <summary>
    /// The edge's own label wins. Otherwise the labels of the points at both ends are joined, e.g.
    /// "A" and "B" give "AB".
    /// </summary>
    private static string BuildSegmentPairLabel(
        GeometryScene scene,
        double fromX,
        double fromY,
        double toX,
        double toY,
        string edgeLabel,
        bool infinite)
    {
        if (!string.IsNullOrWhiteSpace(edgeLabel))
            return GeometryLabelText.ToPlainText(edgeLabel);

        var fromEnd = BuildPointLabelForVectorEnd(scene, fromX, fromY);
        var toEnd = BuildPointLabelForVectorEnd(scene, toX, toY);
        return fromEnd + toEnd;
    }

    /// <summary>
    /// The first labelled point within DefaultCoordTolerance wins; an unlabelled end gives "·".
    /// </summary>
    private static string BuildPointLabelForVectorEnd(GeometryScene scene, double x, double y)
    {
        foreach (var point in scene.Points)
        {
            if (IsNear(point.X, point.Y, x, y, DefaultCoordTolerance) && !string.IsNullOrWhiteSpace(point.Label))
                return GeometryLabelText.ToPlainText(point.Label);
        }
        return "·";
    }

    /// <summary>
    /// The projection parameter is not limited, so this measures distance to the whole line through
    /// the segment. FindIncidentLines uses it for infinite segments.
    /// </summary>
    private static bool PointOnSegment(
        double px, double py, GeometrySegment seg, double tol)
    {
        var dx = seg.X2 - seg.X1;
        var dy = seg.Y2 - seg.Y1;
        var len2 = dx * dx + dy * dy;
        if (len2 < 1e-18)
            return false;
        var t = ((px - seg.X1) * dx + (py - seg.Y1) * dy) / len2;
        var qx = seg.X1 + t * dx;
        var qy = seg.Y1 + t * dy;
        return DistSq(px, py, qx, qy) <= tol * tol;
    }

    private static bool PointOnSegment(
        double px, double py,
        double x1, double y1, double x2, double y2,
        bool infinite,
        double tol)
    {
        // Being near either endpoint counts as a hit even for a zero-length segment.
        if (IsNear(px, py, x1, y1, tol) || IsNear(px, py, x2, y2, tol))
            return true;
        var dx = x2 - x1;
        var dy = y2 - y1;
        var len2 = dx * dx + dy * dy;
        if (len2 < 1e-18)
            return false;
        var t = ((px - x1) * dx + (py - y1) * dy) / len2;
        // A finite segment needs the projection to fall between the ends, with 1e-6 slack on each
        // side.
        if (!infinite && (t < -1e-6 || t > 1.000001))
            return false;
        var qx = x1 + t * dx;
        var qy = y1 + t * dy;
        return DistSq(px, py, qx, qy) <= tol * tol;
    }

    /// <summary>
    /// t is used directly as a length along dir, so dir must be a unit vector. DistanceToArc
    /// returns early when the radius is 1e-9 or less, so maxLength is positive here.
    /// </summary>
    private static double DistanceToSegment(
        double px, double py,
        double originX, double originY,
        double dirX, double dirY,
        double maxLength)
    {
        var dx = px - originX;
        var dy = py - originY;
        var t = Math.Clamp(dx * dirX + dy * dirY, 0, maxLength);
        var qx = originX + dirX * t;
        var qy = originY + dirY * t;
        return Math.Sqrt((px - qx) * (px - qx) + (py - qy) * (py - qy));
    }

    /// <summary>
    /// Compares squared distances so no square root is needed; a point exactly at the tolerance
    /// counts as near.
    /// </summary>
    private static bool IsNear(double x, double y, double tx, double ty, double tol)
        => DistSq(x, y, tx, ty) <= tol * tol;

    private static double DistSq(double ax, double ay, double bx, double by)
    {
        var dx = ax - bx;
        var dy = ay - by;
        return dx * dx + dy * dy;
    }

    #endregion
}
