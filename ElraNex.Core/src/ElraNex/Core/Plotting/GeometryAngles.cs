using System.Collections.Concurrent;
using System.Globalization;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Geometry helpers for drag-to-create graph angles: vertex = line intersection,
/// arms = exit directions along each clicked segment / vector.
/// </summary>
public static partial class GeometryAngles
{
    /// <summary>Default tolerance when matching a clicked point to scene coordinates.</summary>
    public const double DefaultCoordTolerance = 1e-6;

    /// <summary>Looser match for the <em>other line</em> when an edge passes through the vertex.</summary>
    public const double IncidentOnLineTolerance = 0.12;

    /// <summary>Default arc radius in math units (before px scaling at draw time).</summary>
    public const double DefaultArcRadiusMath = 0.9;

    /// <summary>Default measure label size at the reference plot width.</summary>
    public const double MeasureLabelFontSizePx = 11;

    /// <summary>Gap between the arc stroke edge and the measure label, on-screen px.</summary>
    public const double MeasureLabelGapPx = 5;

    /// <summary>Measure label font size for the given plot width (scales down on small screens).</summary>
    public static double ScaledMeasureLabelFontSize(double plotWidthPx)
        => GeometryVectorLabel.ScaleFontSize(MeasureLabelFontSizePx, plotWidthPx);

    /// <summary>
    /// Radial distance (math units) from the vertex to the measure label centre — outside the arc,
    /// past the bisector, without attaching to an arm endpoint.
    /// </summary>
    public static double MeasureLabelDistanceMath(double arcRadiusMath, double unitsPerPx,
        double fontSizePx = MeasureLabelFontSizePx)
    {
        // A zero or negative scale would collapse the label onto the arc, so it is floored at
        // 1e-12 units per px.
        var safe = unitsPerPx > 1e-12 ? unitsPerPx : 1e-12;
        // A non-positive font size falls back to the default size.
        var fontPx = fontSizePx > 0 ? fontSizePx : MeasureLabelFontSizePx;
        // Example: radius 0.9, 11 px font, 5 px gap, 0.01 units/px gives 0.9 + (5.5 + 5) * 0.01 =
        // 1.005.
        return arcRadiusMath + (fontPx * 0.5 + MeasureLabelGapPx) * safe;
    }

    /// <summary>Label anchor in math space: along the wedge bisector outside the arc, plus offset.</summary>
    public static (double X, double Y) MeasureLabelAnchor(GeometryAngle angle, double arcRadiusMath,
        double unitsPerPx, GeometryLabelOffset? offset = null, double fontSizePx = MeasureLabelFontSizePx)
    {
        var dist = MeasureLabelDistanceMath(arcRadiusMath, unitsPerPx, fontSizePx);
        var (x, y) = angle.BisectorPoint(dist);
        // The offset is added in math units after the bisector point is found, so it moves the
        // label off the default spot without changing its radius rule.
        if (offset is { } o)
        {
            x += o.X;
            y += o.Y;
        }
        return (x, y);
    }

    /// <summary>Normalize the measure-label edit field: numeric degrees get a trailing <c>°</c>.</summary>
    public static string NormalizeMeasureLabel(string? raw)
    {
        var text = (raw ?? string.Empty).Trim();
        if (text.Length == 0)
            return string.Empty;
        // Formula mode: preserve the raw entry, including LaTeX.
        if (GeometryLabelText.IsFormula(text))
            return text;

        var core = text;
        // One trailing degree sign is stripped first, so "45°" is not returned as "45°°".
        if (core.EndsWith('°'))
            core = core[..^1].TrimEnd();
        // A bare "°" leaves nothing numeric and yields an empty label.
        if (core.Length == 0)
            return string.Empty;

        // Invariant culture is tried first, then the current one, so both "45.5" and a
        // comma-decimal "45,5" count as numeric. Example: "45 °" becomes "45°".
        if (double.TryParse(core, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ||
            double.TryParse(core, NumberStyles.Float, CultureInfo.CurrentCulture, out _))
            return core + "°";

        // Non-numeric text keeps its own trailing sign, trimmed but otherwise unchanged.
        return text;
    }

    /// <summary>
    /// One arm candidate at a vertex: the arm runs from the vertex toward (FarX, FarY). Index
    /// points into scene.Segments or scene.Vectors, as Kind says.
    /// </summary>
    public readonly record struct IncidentLine(
        IncidentKind Kind,
        int Index,
        double FarX,
        double FarY,
        bool Infinite,
        string PairLabel);

    public readonly record struct IncidentPair(IncidentLine First, IncidentLine Second)
    {
        public string MenuLabel => First.PairLabel + " · " + Second.PairLabel;
    }

    /// <summary>
    /// A sector between two neighbouring arms. FindWedges numbers these from 1, not 0.
    /// </summary>
    public readonly record struct AngleWedge(
        int Index,
        double VertexX,
        double VertexY,
        double Arm1X,
        double Arm1Y,
        double Arm2X,
        double Arm2Y,
        bool Reflex = false)
    {
        public GeometryAngle ToAngle()
            => new GeometryAngle(VertexX, VertexY, Arm1X, Arm1Y, Arm2X, Arm2Y, Reflex);
    }

    /// <summary>
    /// Lists the distinct arm directions leaving a vertex. A line passing through the vertex gives
    /// two opposite arms, and an edge ending there gives one.
    /// </summary>
    public static IReadOnlyList<IncidentLine> FindIncidentLines(
        GeometryScene scene, double vertexX, double vertexY, double tolerance = DefaultCoordTolerance)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var lines = new List<IncidentLine>();
        var seenDir = new List<(double Dx, double Dy)>();
        // Passing through the vertex is judged with at least 0.12 units of slack. Endpoint
        // coincidence still uses the strict tolerance.
        var onLineTol = Math.Max(tolerance, IncidentOnLineTolerance);

        // Drops arms of near-zero length and any arm whose direction repeats an earlier one. The
        // first arm added wins, so segments take precedence over vectors. Opposite directions are
        // both kept.
        void Add(IncidentLine line)
        {
            var dx = line.FarX - vertexX;
            var dy = line.FarY - vertexY;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < Math.Max(tolerance, 1e-9))
                return;
            var udx = dx / len;
            var udy = dy / len;
            foreach (var (sx, sy) in seenDir)
            {
                if (Math.Abs(sx * udx + sy * udy - 1) < DefaultCoordTolerance)
                    return;
            }
            seenDir.Add((udx, udy));
            lines.Add(line);
        }

        for (var i = 0; i < scene.Segments.Count; i++)
        {
            var seg = scene.Segments[i];
            var startCoincident = IsNear(seg.X1, seg.Y1, vertexX, vertexY, tolerance);
            var endCoincident = IsNear(seg.X2, seg.Y2, vertexX, vertexY, tolerance);
            // Both arms are emitted for an infinite line through the vertex, and for a finite
            // segment passing through its interior. A finite segment that only ends at the vertex
            // falls through to the single-arm branches below.
            var touches = (seg.Infinite
                    ? PointOnSegment(vertexX, vertexY, seg, onLineTol)
                    : PointOnSegment(vertexX, vertexY, seg.X1, seg.Y1, seg.X2, seg.Y2, false, onLineTol))
                && (seg.Infinite || !startCoincident && !endCoincident)
                || seg.Infinite && (startCoincident || endCoincident);

            if (touches)
            {
                AppendSegmentLines(scene, seg, i, vertexX, vertexY, Add);
                continue;
            }

            // A segment that neither touches nor ends at the vertex adds nothing.
            if (startCoincident)
                Add(new IncidentLine(
                    IncidentKind.Segment,
                    i,
                    seg.X2,
                    seg.Y2,
                    seg.Infinite,
                    BuildSegmentPairLabel(scene, seg.X1, seg.Y1, seg.X2, seg.Y2, seg.Label, seg.Infinite)));
            else if (endCoincident)
                Add(new IncidentLine(
                    IncidentKind.Segment,
                    i,
                    seg.X1,
                    seg.Y1,
                    seg.Infinite,
                    BuildSegmentPairLabel(scene, seg.X2, seg.Y2, seg.X1, seg.Y1, seg.Label, seg.Infinite)));
        }

        // Vectors count only where an endpoint sits on the vertex, never through their interior.
        // The start is checked first.
        for (var i = 0; i < scene.Vectors.Count; i++)
        {
            var vec = scene.Vectors[i];
            if (IsNear(vec.X1, vec.Y1, vertexX, vertexY, tolerance))
                Add(new IncidentLine(
                    IncidentKind.Vector,
                    i,
                    vec.X2,
                    vec.Y2,
                    false,
                    BuildSegmentPairLabel(scene, vec.X1, vec.Y1, vec.X2, vec.Y2, vec.Label, false)));
            else if (IsNear(vec.X2, vec.Y2, vertexX, vertexY, tolerance))
                Add(new IncidentLine(
                    IncidentKind.Vector,
                    i,
                    vec.X1,
                    vec.Y1,
                    false,
                    BuildSegmentPairLabel(scene, vec.X2, vec.Y2, vec.X1, vec.Y1, vec.Label, false)));
        }

        return lines;
    }

    /// <summary>Every pair of incident lines at a vertex.</summary>
    public static IReadOnlyList<IncidentPair> FindIncidentPairs(
        GeometryScene scene, double vertexX, double vertexY, double tolerance = DefaultCoordTolerance)
    {
        // n arms give n(n-1)/2 pairs in arm order; e.g. 3 arms give 3 pairs.
        var lines = FindIncidentLines(scene, vertexX, vertexY, tolerance);
        if (lines.Count < 2)
            return Array.Empty<IncidentPair>();

        var pairs = new List<IncidentPair>();
        for (var i = 0; i < lines.Count; i++)
        {
            for (var j = i + 1; j < lines.Count; j++)
                pairs.Add(new IncidentPair(lines[i], lines[j]));
        }
        return pairs;
    }

    /// <summary>All angular spaces around the vertex (CCW order), flagged reflex when wider than π.</summary>
    public static IReadOnlyList<AngleWedge> FindWedges(
        GeometryScene scene, double vertexX, double vertexY, double tolerance = DefaultCoordTolerance)
    {
        var lines = FindIncidentLines(scene, vertexX, vertexY, tolerance);
        if (lines.Count < 2)
            return Array.Empty<AngleWedge>();

        // Atan2 puts the arms in counter-clockwise order starting just above -π.
        var sorted = lines
            .Select(l => (Line: l, Angle: Math.Atan2(l.FarY - vertexY, l.FarX - vertexX)))
            .OrderBy(t => t.Angle)
            .ToList();

        var wedges = new List<AngleWedge>(sorted.Count);
        for (var i = 0; i < sorted.Count; i++)
        {
            var a1 = sorted[i].Line;
            // The modulo wraps the last arm back to the first, so n arms give n wedges that close
            // the full turn.
            var a2 = sorted[(i + 1) % sorted.Count].Line;
            var angle1 = sorted[i].Angle;
            var angle2 = sorted[(i + 1) % sorted.Count].Angle;
            // Example: arms at 0 and π/2 give wedges of π/2 and 3π/2, and only the second is
            // reflex.
            var diff = NormalizeRadPositive(angle2 - angle1);
            // A straight angle of exactly π is not reflex; the 1e-9 slack absorbs rounding.
            var reflex = diff > Math.PI + 1e-9;
            wedges.Add(new AngleWedge(i + 1, vertexX, vertexY, a1.FarX, a1.FarY, a2.FarX, a2.FarY, reflex));
        }
        return wedges;
    }

    /// <summary>Same vertex + same drawn sector (by sweep and bisector), not just matching arms.</summary>
    public static bool MatchesWedge(GeometryAngle angle, AngleWedge wedge, double tolerance = DefaultCoordTolerance)
    {
        // The vertex uses the caller's tolerance, but the sector comparison uses a fixed 1e-3 rad.
        if (!IsNear(angle.VertexX, angle.VertexY, wedge.VertexX, wedge.VertexY, tolerance))
            return false;
        return SameDrawnSector(angle, wedge.ToAngle());
    }

    /// <summary>
    /// Index of the first matching wedge, or -1 when none matches.
    /// </summary>
    public static int IndexOfMatchingWedge(
        GeometryAngle angle, IReadOnlyList<AngleWedge> wedges, double tolerance = DefaultCoordTolerance)
    {
        for (var i = 0; i < wedges.Count; i++)
        {
            if (MatchesWedge(angle, wedges[i], tolerance))
                return i;
        }
        return -1;
    }

    public static bool SameDrawnSector(GeometryAngle a, GeometryAngle b)
    {
        var sweepA = a.SignedSweepRadians();
        var sweepB = b.SignedSweepRadians();
        // Only the sweep magnitudes are compared, so arms listed in either order can match the
        // same sector.
        if (Math.Abs(Math.Abs(sweepA) - Math.Abs(sweepB)) > 1e-3)
            return false;
        // Two sectors of equal size are told apart by the direction of their bisector.
        var midA = NormalizeRad(a.StartRadians + sweepA * 0.5);
        var midB = NormalizeRad(b.StartRadians + sweepB * 0.5);
        var diff = Math.Abs(NormalizeRad(midA - midB));
        if (diff > Math.PI)
            diff = 2 * Math.PI - diff;
        return diff < 1e-3;
    }

    public static GeometryAngle CreateSnapped(GeometryScene scene, AngleWedge wedge)
        => SnapToSupportingLines(scene, Create(wedge));

    /// <summary>Create from two incident lines at the given vertex.</summary>
    public static GeometryAngle Create(
        double vertexX, double vertexY,
        IncidentLine first, IncidentLine second, bool reflex = false)
        => new GeometryAngle(vertexX, vertexY, first.FarX, first.FarY, second.FarX, second.FarY, reflex);

    public static GeometryAngle Create(AngleWedge wedge) => wedge.ToAngle();

    /// <summary>
    /// True when both arm directions still match lines through the vertex, or both arms still lie
    /// on two distinct scene lines that pass through the vertex.
    /// </summary>
    public static bool IsStillSupported(GeometryScene scene, GeometryAngle angle, double tolerance = DefaultCoordTolerance)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var lines = FindIncidentLines(scene, angle.VertexX, angle.VertexY, tolerance);
        var m1 = TryMatchArm(lines, angle.VertexX, angle.VertexY, angle.Arm1X, angle.Arm1Y, tolerance);
        var m2 = TryMatchArm(lines, angle.VertexX, angle.VertexY, angle.Arm2X, angle.Arm2Y, tolerance);
        // Fast path: each arm direction still matches an incident line exactly, in the same sense.
        if (m1 && m2)
            return true;

        // Arms that extend past a segment (infinite or dragged endpoint) — follow the line itself.
        return TryProjectArmOntoScene(scene, angle.Arm1X, angle.Arm1Y,
                angle.Arm1Direction.Item1, angle.Arm1Direction.Item2,
                tolerance, out var s0x, out var s0y, out var e0x, out var e0y)
            && TryProjectArmOntoScene(scene, angle.Arm2X, angle.Arm2Y,
                angle.Arm2Direction.Item1, angle.Arm2Direction.Item2,
                tolerance, out var s1x, out var s1y, out var e1x, out var e1y)
            && !SameLineVectors(s0x, s0y, e0x, e0y, s1x, s1y, e1x, e1y, tolerance)
            && PointOnSegment(angle.VertexX, angle.VertexY, s0x, s0y, e0x, e0y, true, tolerance)
            && PointOnSegment(angle.VertexX, angle.VertexY, s1x, s1y, e1x, e1y, true, tolerance);
    }

    /// <summary>Remap arm coordinates when a point moves.</summary>
    public static GeometryAngle RemapPoint(
        GeometryAngle angle,
        double oldX, double oldY,
        double newX, double newY,
        double tolerance = DefaultCoordTolerance)
    {
        // Only arm endpoints follow the moved point; the vertex is left where it is. If both arms
        // sit on the old point, both move.
        var a1x = IsNear(angle.Arm1X, angle.Arm1Y, oldX, oldY, tolerance) ? newX : angle.Arm1X;
        var a1y = IsNear(angle.Arm1X, angle.Arm1Y, oldX, oldY, tolerance) ? newY : angle.Arm1Y;
        var a2x = IsNear(angle.Arm2X, angle.Arm2Y, oldX, oldY, tolerance) ? newX : angle.Arm2X;
        var a2y = IsNear(angle.Arm2X, angle.Arm2Y, oldX, oldY, tolerance) ? newY : angle.Arm2Y;

        // Returns the original value when neither arm moved.
        if (IsNear(a1x, a1y, angle.Arm1X, angle.Arm1Y, tolerance)
            && IsNear(a2x, a2y, angle.Arm2X, angle.Arm2Y, tolerance))
            return angle;

        return angle with { Arm1X = a1x, Arm1Y = a1y, Arm2X = a2x, Arm2Y = a2y };
    }

    /// <summary>
    /// Re-pick the arm endpoints from the lines incident at the vertex: each arm takes the far point
    /// of the line whose direction best matches it.
    /// </summary>
    public static GeometryAngle ResyncArms(
        GeometryScene scene, GeometryAngle angle, double tolerance = DefaultCoordTolerance)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var incident = FindIncidentLines(scene, angle.VertexX, angle.VertexY, tolerance);
        if (incident.Count < 2)
            return angle;

        var (dir1x, dir1y) = angle.Arm1Direction;
        var (dir2x, dir2y) = angle.Arm2Direction;

        // Arm 1 is matched first and its line is excluded for arm 2, so both arms never take the
        // same incident entry. Each needs an arm within 60° (dot > 0.5) or the angle is returned
        // unchanged.
        var i1 = PickForwardMostFarPoint(incident, angle.VertexX, angle.VertexY, dir1x, dir1y, avoid: -1);
        if (i1 < 0)
            return angle;

        var i2 = PickForwardMostFarPoint(incident, angle.VertexX, angle.VertexY, dir2x, dir2y, avoid: i1);
        if (i2 < 0)
            return angle;

        var line1 = incident[i1];
        var line2 = incident[i2];

        if (IsNear(line1.FarX, line1.FarY, angle.Arm1X, angle.Arm1Y, tolerance)
            && IsNear(line2.FarX, line2.FarY, angle.Arm2X, angle.Arm2Y, tolerance))
            return angle;

        return angle with
        {
            Arm1X = line1.FarX,
            Arm1Y = line1.FarY,
            Arm2X = line2.FarX,
            Arm2Y = line2.FarY,
        };
    }

    /// <summary>
    /// Re-seat the angle on the scene lines under its arms: the vertex becomes their intersection and
    /// each arm moves to the line endpoint lying farthest forward along its direction.
    /// Falls back to <see cref="ResyncArms"/> when the arms cannot be matched to two crossing lines.
    /// </summary>
    public static GeometryAngle SnapToSupportingLines(
        GeometryScene scene, GeometryAngle angle, double tolerance = DefaultCoordTolerance)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var (dir1x, dir1y) = angle.Arm1Direction;
        var (dir2x, dir2y) = angle.Arm2Direction;

        if (!TryProjectArmOntoScene(scene, angle.Arm1X, angle.Arm1Y, dir1x, dir1y, tolerance,
                out var s0x, out var s0y, out var e0x, out var e0y))
            return ResyncArms(scene, angle);

        if (!TryProjectArmOntoScene(scene, angle.Arm2X, angle.Arm2Y, dir2x, dir2y, tolerance,
                out var s1x, out var s1y, out var e1x, out var e1y))
            return ResyncArms(scene, angle);

        // Both arms resting on one line have no single crossing point to use as the vertex.
        if (SameLineVectors(s0x, s0y, e0x, e0y, s1x, s1y, e1x, e1y, tolerance))
            return ResyncArms(scene, angle);

        // Parallel supporting lines have no intersection.
        if (!TryLineLineIntersection(s0x, s0y, e0x, e0y, s1x, s1y, e1x, e1y, out var vx, out var vy))
            return ResyncArms(scene, angle);

        // Each arm moves to the endpoint of its line lying farthest forward along its old
        // direction, so the wedge keeps facing the same way.
        var (sa1x, sa1y) = MoveOntoRayForward(vx, vy, s0x, s0y, e0x, e0y, dir1x, dir1y);
        var (sa2x, sa2y) = MoveOntoRayForward(vx, vy, s1x, s1y, e1x, e1y, dir2x, dir2y);

        if (IsNear(vx, vy, angle.VertexX, angle.VertexY, tolerance)
            && IsNear(sa1x, sa1y, angle.Arm1X, angle.Arm1Y, tolerance)
            && IsNear(sa2x, sa2y, angle.Arm2X, angle.Arm2Y, tolerance))
            return angle;

        return angle with
        {
            VertexX = vx,
            VertexY = vy,
            Arm1X = sa1x,
            Arm1Y = sa1y,
            Arm2X = sa2x,
            Arm2Y = sa2y,
        };
    }

    /// <summary>Distance (math units) from (x,y) to the arc stroke of an angle at the given radius.</summary>
    public static double DistanceToArc(GeometryAngle angle, double x, double y, double radius)
    {
        // A degenerate radius returns infinity, so no cursor ever hits that arc.
        if (radius <= 1e-9)
            return double.PositiveInfinity;
        var vx = x - angle.VertexX;
        var vy = y - angle.VertexY;
        var dist = Math.Sqrt(vx * vx + vy * vy);
        // A cursor on the vertex counts as a hit.
        if (dist < 1e-12)
            return 0;
        var start = angle.StartRadians;
        var sweep = angle.SignedSweepRadians();
        var azimuth = Math.Atan2(vy, vx);
        // Outside the sweep, distance is taken to the two arm segments of length radius instead of
        // the arc.
        if (!AngleWithinSweep(azimuth, start, sweep))
        {
            var (d1x, d1y) = angle.Arm1Direction;
            var (d2x, d2y) = angle.Arm2Direction;
            var d1 = DistanceToSegment(x, y, angle.VertexX, angle.VertexY, d1x, d1y, radius);
            var d2 = DistanceToSegment(x, y, angle.VertexX, angle.VertexY, d2x, d2y, radius);
            return Math.Min(d1, d2);
        }
        // Anything inside the disk counts as distance 0, so the whole sector is a hit. Example:
        // radius 0.9, cursor 1.2 from the vertex inside the sweep gives 0.3.
        return dist <= radius ? 0 : dist - radius;
    }

}
