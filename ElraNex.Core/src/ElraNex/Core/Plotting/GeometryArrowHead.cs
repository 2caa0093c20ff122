namespace ElraNex.Core.Plotting;

/// <summary>Arrow heads of vectors, and the distances used to pick segments and vectors.</summary>
public static class GeometryArrowHead
{
    /// <summary>Length of each head line, in the units of the coordinates passed in (pixels).</summary>
    public const double HeadLength = 12.0;

    /// <summary>Half-angle between the shaft and each head line.</summary>
    public const double HeadHalfAngleRadians = Math.PI / 7.0;

    /// <summary>
    /// The two wing ends of the head at (x2, y2), with the middle of the head's base and the point
    /// where a shaft drawn under a filled head should stop. A shaft shorter than 1e-9 has no
    /// direction and no head. A shaft shorter than the head shrinks the head to the shaft length.
    /// </summary>
    public static bool TryCompute(
        double x1,
        double y1,
        double x2,
        double y2,
        out double leftX,
        out double leftY,
        out double rightX,
        out double rightY,
        out (double X, double Y)? baseCenter,
        out (double X, double Y)? shaftEnd)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (!(length > 1e-9))
        {
            leftX = leftY = rightX = rightY = 0;
            baseCenter = null;
            shaftEnd = null;
            return false;
        }

        var ux = dx / length;
        var uy = dy / length;
        var head = Math.Min(HeadLength, length);
        var cos = Math.Cos(HeadHalfAngleRadians);
        var sin = Math.Sin(HeadHalfAngleRadians);
        // The wings point back from the tip, turned by ± the half-angle.
        leftX = x2 - head * (ux * cos - uy * sin);
        leftY = y2 - head * (uy * cos + ux * sin);
        rightX = x2 - head * (ux * cos + uy * sin);
        rightY = y2 - head * (uy * cos - ux * sin);
        baseCenter = ((leftX + rightX) * 0.5, (leftY + rightY) * 0.5);
        shaftEnd = (x2 - ux * head * cos * 0.5, y2 - uy * head * cos * 0.5);
        return true;
    }

    /// <summary>Distance from (px, py) to the closed segment; a zero-length segment is a point.</summary>
    public static double DistanceToSegment(double px, double py, double x1, double y1, double x2, double y2)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var lengthSquared = dx * dx + dy * dy;
        var t = lengthSquared < 1e-24 ? 0 : Math.Clamp(((px - x1) * dx + (py - y1) * dy) / lengthSquared, 0, 1);
        var cx = x1 + t * dx - px;
        var cy = y1 + t * dy - py;
        return Math.Sqrt(cx * cx + cy * cy);
    }

    /// <summary>
    /// Distance to the segment as drawn: an infinite line counts along its solid core and faded
    /// trails (see <see cref="GeometryInfiniteLineStroke"/>), a plain segment between its ends.
    /// </summary>
    public static double DistanceToEdge(
        double px,
        double py,
        GeometrySegment segment,
        IReadOnlyList<(double X, double Y)>? solidThroughPoints) =>
        segment.Infinite
            ? GeometryInfiniteLineStroke.DistanceToDrawnStroke(px, py, segment.X1, segment.Y1, segment.X2, segment.Y2, solidThroughPoints)
            : DistanceToSegment(px, py, segment.X1, segment.Y1, segment.X2, segment.Y2);
}
