/*
 * Holds a freehand stroke as an immutable record whose Translate and With… methods return changed
 * copies, and measures how far a point lies from its polyline.
 */
namespace ElraNex.Core.Plotting;

/// <summary>A freehand stroke: a polyline in plot units.</summary>
public sealed record GeometryStroke(
    IReadOnlyList<(double X, double Y)> Points,
    GeometryStrokeStyle StrokeStyle = default,
    bool Locked = false,
    Guid? GroupId = null,
    string? Label = null,
    GeometryLabelOffset? LabelOffset = null)
{
    /// <summary>Two points make the shortest path that can be drawn.</summary>
    public bool HasRenderablePath => Points.Count >= 2;

    public bool HasCustomLabelOffset => LabelOffset is not null;

    /// <summary>Distance to the nearest piece of the polyline; a lone point counts as a dot.</summary>
    public double DistanceTo(double x, double y)
    {
        // An empty stroke returns +∞, so any finite distance beats it in a nearest comparison.
        if (Points.Count == 0)
        {
            return double.PositiveInfinity;
        }

        if (Points.Count == 1)
        {
            return Math.Sqrt((x - Points[0].X) * (x - Points[0].X) + (y - Points[0].Y) * (y - Points[0].Y));
        }

        var best = double.PositiveInfinity;
        // Each consecutive pair of points is one piece; e.g. points (0,0), (2,0), (2,2) and query
        // (3,1) give 1.414 and 1, so the result is 1.
        for (var i = 1; i < Points.Count; i++)
        {
            best = Math.Min(best, GeometryArrowHead.DistanceToSegment(x, y, Points[i - 1].X, Points[i - 1].Y, Points[i].X, Points[i].Y));
        }

        return best;
    }

    /// <summary>
    /// The moved points go into a new array, so the original list is not changed.
    /// </summary>
    public GeometryStroke Translate(double dx, double dy) =>
        this with { Points = Points.Select(p => (p.X + dx, p.Y + dy)).ToArray() };

    public GeometryStroke WithGroup(Guid? groupId) => this with { GroupId = groupId };

    public GeometryStroke WithLabel(string? label, GeometryLabelOffset? labelOffset) =>
        this with { Label = label, LabelOffset = labelOffset };

    public GeometryStroke WithLocked(bool locked) => this with { Locked = locked };

    public GeometryStroke WithStrokeStyle(GeometryStrokeStyle style) => this with { StrokeStyle = style };
}
