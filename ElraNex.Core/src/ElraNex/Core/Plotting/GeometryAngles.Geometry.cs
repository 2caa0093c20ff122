/*
 * Vector math behind GeometryAngles: it turns a segment through a vertex into incident lines,
 * normalizes angles, and matches an angle's arms to scene segments and vectors. FindIncidentLines
 * feeds AppendSegmentLines. IsStillSupported and SnapToSupportingLines use TryProjectArmOntoScene
 * and SameLineVectors to find two distinct lines under the arms; SnapToSupportingLines then
 * crosses them with TryLineLineIntersection and places each arm with MoveOntoRayForward.
 * ResyncArms uses PickForwardMostFarPoint. Nothing here keeps state between calls.
 */
namespace ElraNex.Core.Plotting;

public static partial class GeometryAngles
{
    #region Collection helpers

    /// <summary>
    /// Emits two incident lines for a segment the vertex lies on, one toward each side. If an end
    /// coincides with the vertex, that end is replaced by the other end mirrored through the
    /// vertex. Example: vertex (0,0) and segment (0,0)-(2,1) emit far points (-2,-1) and (2,1).
    /// </summary>
    private static void AppendSegmentLines(
        GeometryScene scene,
        GeometrySegment seg,
        int index,
        double vertexX,
        double vertexY,
        Action<IncidentLine> add)
    {
        var segLen = Math.Sqrt((seg.X2 - seg.X1) * (seg.X2 - seg.X1)
            + (seg.Y2 - seg.Y1) * (seg.Y2 - seg.Y1));
        // A degenerate segment has no direction, so it contributes nothing.
        if (segLen < 1e-9)
            return;

        var tol = DefaultCoordTolerance;
        var startCoincident = IsNear(seg.X1, seg.Y1, vertexX, vertexY, tol);
        var endCoincident = IsNear(seg.X2, seg.Y2, vertexX, vertexY, tol);

        if (!startCoincident)
            Emit(seg.X1, seg.Y1);
        else
            Emit(
                vertexX - (seg.X2 - vertexX),
                vertexY - (seg.Y2 - vertexY));

        if (!endCoincident)
            Emit(seg.X2, seg.Y2);
        else
            Emit(
                vertexX - (seg.X1 - vertexX),
                vertexY - (seg.Y1 - vertexY));

        // Every emitted line is flagged infinite and labelled from the vertex to its far point;
        // the add callback decides whether to keep it.
        void Emit(double farX, double farY)
            => add(new IncidentLine(
                IncidentKind.Segment,
                index,
                farX,
                farY,
                true,
                BuildSegmentPairLabel(scene, vertexX, vertexY, farX, farY, seg.Label, true)));
    }

    /// <summary>
    /// Example: (0,0) to (3,4) gives (0.6, 0.8). A zero-length input falls back to (1,0), so
    /// callers always get a unit vector.
    /// </summary>
    private static (double Dx, double Dy) UnitVector(double x1, double y1, double x2, double y2)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-12)
            return (1, 0);
        return (dx / len, dy / len);
    }

    /// <summary>True when two unit vectors point in the same direction.</summary>
    private static bool AreDuplicateUnitVectors(double dx1, double dy1, double dx2, double dy2)
        => Math.Abs(dx1 * dx2 + dy1 * dy2 - 1) < 1e-5;

    /// <summary>Normalize an angle to (-π, π].</summary>
    private static double NormalizeRad(double rad)
    {
        // Example: 3π/2 becomes -π/2, and -π becomes π.
        while (rad <= -Math.PI)
            rad += 2 * Math.PI;
        while (rad > Math.PI)
            rad -= 2 * Math.PI;
        return rad;
    }

    /// <summary>
    /// For a positive sweep, the azimuth is measured counter-clockwise from start in [0, 2π). A
    /// value just under 2π counts as lying on the start edge. A negative sweep runs clockwise,
    /// which equals sweeping |sweep| counter-clockwise from start+sweep. Example: start 0, sweep
    /// -π/2, azimuth -π/4 gives π/4 ≤ π/2, so the azimuth is inside.
    /// </summary>
    private static bool AngleWithinSweep(double azimuth, double start, double sweep)
    {
        var a = NormalizeRadPositive(azimuth - start);
        if (sweep >= 0)
            return a <= sweep + 1e-9 || Math.Abs(a - 2 * Math.PI) < 1e-9;
        var abs = -sweep;
        return NormalizeRadPositive(azimuth - (start + sweep)) <= abs + 1e-9;
    }

    /// <summary>
    /// Result lies in [0, 2π). FindWedges relies on this to get the counter-clockwise gap between
    /// neighbouring lines.
    /// </summary>
    private static double NormalizeRadPositive(double rad)
    {
        while (rad < 0)
            rad += 2 * Math.PI;
        while (rad >= 2 * Math.PI)
            rad -= 2 * Math.PI;
        return rad;
    }

    #endregion

    #region Arm projection & intersection

    /// <summary>
    /// Finds the segment or vector the arm endpoint lies on whose direction best parallels the arm.
    /// The parallel test uses the absolute cosine, so a line's orientation does not matter. It
    /// returns that line's own endpoints, not the arm point.
    /// </summary>
    private static bool TryProjectArmOntoScene(
        GeometryScene scene,
        double armX,
        double armY,
        double dirX,
        double dirY,
        double tolerance,
        out double x1,
        out double y1,
        out double x2,
        out double y2)
    {
        // Starting at 0.5 rejects lines more than 60° from the arm direction.
        var best = 0.5;
        var bestX1 = 0.0;
        var bestY1 = 0.0;
        var bestX2 = 0.0;
        var bestY2 = 0.0;
        var found = false;

        foreach (var seg in scene.Segments)
            TrySegmentRay(seg.X1, seg.Y1, seg.X2, seg.Y2, seg.Infinite);

        foreach (var vec in scene.Vectors)
            TrySegmentRay(vec.X1, vec.Y1, vec.X2, vec.Y2, false);

        x1 = bestX1;
        y1 = bestY1;
        x2 = bestX2;
        y2 = bestY2;
        return found;

        void TrySegmentRay(double sx1, double sy1, double sx2, double sy2, bool infinite)
        {
            if (!PointOnSegment(armX, armY, sx1, sy1, sx2, sy2, infinite, tolerance))
                return;
            var dx = sx2 - sx1;
            var dy = sy2 - sy1;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9)
                return;
            var score = Math.Abs(dx / len * dirX + dy / len * dirY);
            // An equal score passes, so on a tie the later candidate wins, and vectors are checked
            // after segments.
            if (score < best)
                return;
            best = score;
            bestX1 = sx1;
            bestY1 = sy1;
            bestX2 = sx2;
            bestY2 = sy2;
            found = true;
        }
    }

    /// <summary>
    /// Both inputs are treated as infinite lines. det is the cross product of the directions, and t
    /// comes from the cross product of the start offset with b's direction. Example: a (0,0)-(2,0),
    /// b (1,-1)-(1,1) give det 4, t 0.5, crossing (1,0).
    /// </summary>
    private static bool TryLineLineIntersection(
        double ax1, double ay1,
        double ax2, double ay2,
        double bx1, double by1,
        double bx2, double by2,
        out double cx,
        out double cy)
    {
        cx = cy = 0;
        var dax = ax2 - ax1;
        var day = ay2 - ay1;
        var dbx = bx2 - bx1;
        var dby = by2 - by1;
        var det = dax * dby - day * dbx;
        if (Math.Abs(det) < 1e-12)
            return false;
        var t = ((bx1 - ax1) * dby - (by1 - ay1) * dbx) / det;
        cx = ax1 + t * dax;
        cy = ay1 + t * day;
        // A near-parallel pair can still give a huge t, so non-finite results are reported as no
        // intersection.
        return double.IsFinite(cx) && double.IsFinite(cy);
    }

    /// <summary>
    /// Picks the line endpoint farthest ahead of the vertex along the reference direction. Example:
    /// vertex (1,0), endpoints (0,0) and (3,0), direction (1,0) give scores -1 and 2, so (3,0) is
    /// chosen.
    /// </summary>
    private static (double X, double Y) MoveOntoRayForward(
        double vx, double vy,
        double x1, double y1,
        double x2, double y2,
        double refDx, double refDy)
    {
        var fwd1 = (x1 - vx) * refDx + (y1 - vy) * refDy;
        var fwd2 = (x2 - vx) * refDx + (y2 - vy) * refDy;
        // If neither endpoint is ahead, it falls back to whichever endpoint is farther from the
        // vertex.
        if (fwd1 <= 1e-9 && fwd2 <= 1e-9)
        {
            return DistSq(vx, vy, x1, y1) >= DistSq(vx, vy, x2, y2)
                ? (x1, y1)
                : (x2, y2);
        }
        return fwd1 >= fwd2 ? (x1, y1) : (x2, y2);
    }

    /// <summary>
    /// The segments match if their endpoints coincide in either order, or if they are parallel
    /// within 1e-5 and b's start lies within tolerance of a's line. A zero-length segment matches
    /// only through the endpoint test.
    /// </summary>
    private static bool SameLineVectors(
        double ax1, double ay1, double ax2, double ay2,
        double bx1, double by1, double bx2, double by2,
        double tolerance)
    {
        if (IsNear(ax1, ay1, bx1, by1, tolerance) && IsNear(ax2, ay2, bx2, by2, tolerance)
            || IsNear(ax1, ay1, bx2, by2, tolerance) && IsNear(ax2, ay2, bx1, by1, tolerance))
            return true;

        var dax = ax2 - ax1;
        var day = ay2 - ay1;
        var aLen = Math.Sqrt(dax * dax + day * day);
        if (aLen < 1e-9)
            return false;
        var aux = dax / aLen;
        var auy = day / aLen;

        var dbx = bx2 - bx1;
        var dby = by2 - by1;
        var bLen = Math.Sqrt(dbx * dbx + dby * dby);
        if (bLen < 1e-9)
            return false;
        var bux = dbx / bLen;
        var buy = dby / bLen;

        if (Math.Abs(Math.Abs(aux * bux + auy * buy) - 1) > 1e-5)
            return false;

        var dx = bx1 - ax1;
        var dy = by1 - ay1;
        // The cross product of a's unit direction with the start offset gives the perpendicular
        // distance from b's start to line a.
        return Math.Abs(aux * dy - auy * dx) <= Math.Max(tolerance, DefaultCoordTolerance);
    }

    /// <summary>
    /// An arm matches when some incident far point lies in exactly its direction from the vertex
    /// (cosine within 1e-5 of 1), whatever the distance. An opposite direction never matches.
    /// </summary>
    private static bool TryMatchArm(
        IReadOnlyList<IncidentLine> lines,
        double vertexX,
        double vertexY,
        double wantX,
        double wantY,
        double tolerance)
    {
        var minLen = Math.Max(tolerance, 1e-9);
        var ax = wantX - vertexX;
        var ay = wantY - vertexY;
        var armLen = Math.Sqrt(ax * ax + ay * ay);
        if (armLen < minLen)
            return false;
        var ux = ax / armLen;
        var uy = ay / armLen;

        foreach (var line in lines)
        {
            var dx = line.FarX - vertexX;
            var dy = line.FarY - vertexY;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist < minLen)
                continue;
            if (Math.Abs(dx / dist * ux + dy / dist * uy - 1) < 1e-5)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the index of the incident line best aligned with dir, required to be within 60°
    /// (cosine above 0.5), or -1 if none is. avoid keeps the second arm off the line already chosen
    /// for the first.
    /// </summary>
    private static int PickForwardMostFarPoint(
        IReadOnlyList<IncidentLine> lines,
        double vertexX,
        double vertexY,
        double dirX,
        double dirY,
        int avoid = -1)
    {
        var best = -1;
        var bestDot = 0.5;
        for (var i = 0; i < lines.Count; i++)
        {
            if (i == avoid)
                continue;
            var ax = lines[i].FarX - vertexX;
            var ay = lines[i].FarY - vertexY;
            var len = Math.Sqrt(ax * ax + ay * ay);
            if (len < 1e-9)
                continue;
            var dot = ax / len * dirX + ay / len * dirY;
            // The comparison is strict, so among tied lines the first one keeps the place.
            if (dot > bestDot)
            {
                bestDot = dot;
                best = i;
            }
        }
        return best;
    }

    #endregion
}
