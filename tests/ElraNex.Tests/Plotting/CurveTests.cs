/*
 * Tests GeometryCurveFitter and GeometryIntersections on small worked cases. Control handles are
 * made from a default curve and the curve is rebuilt from them, or one handle is moved and the
 * curve refitted. The checks are that the result passes through the handles, keeps the curve's id
 * and asymptote side, and gives null for handles that cannot form a curve. The intersection tests
 * check segment crossings, crossings between segments and curves, the axis hits that are added on
 * request, and the keys that identify the same crossing found twice.
 */
using ElraNex.Core.Plotting;
using Xunit;

namespace ElraNex.Tests.Plotting;

public class CurveTests
{
    /// <summary>
    /// Tolerance for values computed in closed form; the distance checks on sampled points use the
    /// looser 1e-3.
    /// </summary>
    private const double Tol = 1e-6;

    /// <summary>
    /// Single throws if the role is missing or appears twice, so each use also checks that the
    /// handle is unique.
    /// </summary>
    private static (double X, double Y) At(IReadOnlyList<GeometryPoint> handles, GeometryPointRole role)
    {
        var p = handles.Single(h => h.Role == role);
        return (p.X, p.Y);
    }

    [Theory]
    [InlineData(GeometryCurveKind.Line)]
    [InlineData(GeometryCurveKind.Parabola)]
    [InlineData(GeometryCurveKind.Quadratic)]
    [InlineData(GeometryCurveKind.Cubic)]
    [InlineData(GeometryCurveKind.Circle)]
    [InlineData(GeometryCurveKind.Ellipse)]
    [InlineData(GeometryCurveKind.Tangent)]
    public void A_curve_rebuilt_from_its_control_points_is_the_same_curve_and_passes_through_them(GeometryCurveKind kind)
    {
        // The shift by (1.5, −0.75) moves each default curve off its usual place, so the rebuild
        // must work from the handles' actual coordinates.
        var curve = GeometryCurveFitter.CreateDefault(kind).Translate(1.5, -0.75);
        var handles = GeometryCurveFitter.CreateControlPoints(curve);
        Assert.All(handles, h => Assert.Equal(curve.Id, h.AttachedCurveId));

        (double X, double Y)? m1 = handles.Any(h => h.Role == GeometryPointRole.ControlM1)
            ? At(handles, GeometryPointRole.ControlM1)
            : null;
        // M1 is passed only if the kind has that handle. M3 is named as the moved handle.
        var rebuilt = GeometryCurveFitter.TryRebuildFromControls(
            curve.Id, kind, m1, At(handles, GeometryPointRole.ControlM2), At(handles, GeometryPointRole.ControlM3),
            GeometryPointRole.ControlM3);

        Assert.NotNull(rebuilt);
        Assert.Equal(curve.Id, rebuilt.Id);
        // A closed curve's M1 is its centre; every other handle lies on the curve.
        foreach (var h in handles.Where(h => !(curve.IsClosed && h.Role == GeometryPointRole.ControlM1)))
            Assert.True(rebuilt.DistanceTo(h.X, h.Y) < 1e-3, $"{kind}: handle {h.Role} off the rebuilt curve");
        // The reverse check: 16 samples of the original all lie on the rebuilt curve, which rules
        // out a different curve that merely passes through the handles.
        foreach (var (x, y) in curve.Sample(16))
            Assert.True(rebuilt.DistanceTo(x, y) < 1e-3, $"{kind}: ({x}, {y}) of the original is off the rebuilt curve");
    }

    [Fact]
    public void Handles_that_make_no_curve_leave_the_fit_undone()
    {
        // Ends crossed over, and a parabola whose handles are level (no curvature).
        Assert.Null(GeometryCurveFitter.TryRebuildFromControls(Guid.NewGuid(), GeometryCurveKind.Line, null, (2, 0), (1, 1), GeometryPointRole.ControlM2));
        Assert.Null(GeometryCurveFitter.TryRebuildFromControls(Guid.NewGuid(), GeometryCurveKind.Parabola, (0, 1), (-1, 1), (1, 1), GeometryPointRole.ControlM3));
        var parabola = GeometryCurveFitter.CreateDefault(GeometryCurveKind.Parabola);
        // Dragging the default parabola's M3 to (−4, 5) also leaves no fit, so the call returns
        // null.
        Assert.Null(GeometryCurveFitter.RebuildParabolaFromHandle(parabola, GeometryPointRole.ControlM3, (-4, 5)));
    }

    [Fact]
    public void A_dragged_handle_gives_a_curve_through_its_new_place()
    {
        var parabola = GeometryCurveFitter.CreateDefault(GeometryCurveKind.Parabola);
        var p = GeometryCurveFitter.RebuildParabolaFromHandle(parabola, GeometryPointRole.ControlM3, (2, 4))!;
        // M3 moved to (2, 4): the new parabola passes through it and keeps the old vertex, and its
        // x range now ends at the handle's x.
        Assert.Equal(4, p.EvaluateY(2), Tol);
        Assert.Equal(parabola.Vertex, p.Vertex);
        Assert.Equal(2, p.XMax);

        var wave = GeometryCurveFitter.CreateDefault(GeometryCurveKind.Sinusoid);
        // The sinusoid refitted to M3 at (5, 0.3) still passes through the old amplitude tip.
        var w = GeometryCurveFitter.RebuildSinusoidFromHandle(wave, GeometryPointRole.ControlM3, (5, 0.3))!;
        Assert.Equal(0.3, w.EvaluateY(5), Tol);
        var tip = wave.AmplitudeTip!.Value;
        Assert.Equal(tip.Y, w.EvaluateY(tip.X), Tol);
        var crest = GeometryCurveFitter.RebuildSinusoidFromHandle(wave, GeometryPointRole.ControlM1, (2, 2.5))!;
        // Both coordinates are rounded to 9 digits so the tuples can be compared exactly.
        Assert.Equal((2, 2.5), (Math.Round(crest.AmplitudeTip!.Value.X, 9), Math.Round(crest.AmplitudeTip.Value.Y, 9)));

        var hyperbola = GeometryCurveFitter.CreateDefault(GeometryCurveKind.Hyperbola);
        var h = GeometryCurveFitter.RebuildHyperbolaFromHandle(hyperbola, (-2, 3), GeometryCurveFitter.DefaultHyperbolaPoint(hyperbola));
        Assert.Equal((-2, 3), h.P);
        Assert.Equal(3, h.Curve.EvaluateY(-2), Tol);
        // The handle is at x = −2 and the curve's x range stays below H.
        Assert.True(h.Curve.XMax < h.Curve.H, "the hyperbola is drawn on the handle's branch");
    }

    [Fact]
    public void Exponential_and_logarithm_go_through_both_handles_and_keep_to_their_side_of_the_asymptote()
    {
        var exp = GeometryCurveFitter.CreateDefault(GeometryCurveKind.Exponential);
        var eh = GeometryCurveFitter.CreateControlPoints(exp);
        var m1 = At(eh, GeometryPointRole.ControlM1);
        var m3 = At(eh, GeometryPointRole.ControlM3);
        // Feeding the curve its own handles must give back the same A and M.
        var same = GeometryCurveFitter.RebuildExponentialFromHandle(exp, GeometryPointRole.ControlM1, m1, m1, m3);
        Assert.Equal(exp.A, same.Curve.A, Tol);
        Assert.Equal(exp.M, same.Curve.M, Tol);

        // M1 dragged below the asymptote y = 0 stays just above it; the curve passes both handles.
        var fit = GeometryCurveFitter.RebuildExponentialFromHandle(exp, GeometryPointRole.ControlM1, (0.5, -1), (0.5, -1), m3);
        // The handle was dropped to y = −1, below the asymptote, and its fitted place is moved to
        // just above K.
        Assert.True(fit.P1.Y > exp.K);
        Assert.Equal(fit.P1.Y, fit.Curve.EvaluateY(fit.P1.X), Tol);
        Assert.Equal(fit.P2.Y, fit.Curve.EvaluateY(fit.P2.X), Tol);

        var log = GeometryCurveFitter.CreateDefault(GeometryCurveKind.Logarithm);
        var lh = GeometryCurveFitter.CreateControlPoints(log);
        var l1 = At(lh, GeometryPointRole.ControlM1);
        // M3 moved to (6, 4) while M1 stays. The new logarithm passes through both handles, and
        // its x range ends at 6.
        var moved = GeometryCurveFitter.RebuildLogarithmFromHandle(log, GeometryPointRole.ControlM3, (6, 4), l1, At(lh, GeometryPointRole.ControlM3));
        Assert.Equal((6.0, 4.0), moved.P2);
        Assert.Equal(4, moved.Curve.EvaluateY(6), Tol);
        Assert.Equal(l1.Y, moved.Curve.EvaluateY(l1.X), Tol);
        Assert.Equal(6, moved.Curve.XMax, Tol);

        // Handles lost from an old drawing come back where CreateControlPoints puts them.
        var upgraded = GeometryCurveFitter.UpgradeLogarithmControls([lh[0]], [log]).ToList();
        Assert.Equal(2, upgraded.Count);
        Assert.Contains(upgraded, p => p.Role == GeometryPointRole.ControlM3 && p.AttachedCurveId == log.Id);
    }

    [Fact]
    public void A_tangent_is_sampled_branch_by_branch_and_is_not_near_its_asymptotes()
    {
        var tan = GeometryCurveFitter.CreateDefault(GeometryCurveKind.Tan);
        var asymptotes = tan.TangentAsymptotes();
        // The default tangent has asymptotes at ±π/2 and ±3π/2. Rounding plus a 1e-9 comparer
        // absorbs floating-point error.
        Assert.Equal([-1.5 * Math.PI, -0.5 * Math.PI, 0.5 * Math.PI, 1.5 * Math.PI], asymptotes.Select(x => Math.Round(x, 9)).ToArray(),
            new Func<double, double, bool>((a, b) => Math.Abs(a - b) < 1e-9));
        Assert.All(tan.Sample(), p => Assert.True(double.IsFinite(p.X) && double.IsFinite(p.Y)));
        // (π/2, 5) lies on an asymptote, which must not count as near the curve. (π/4, 1) is on
        // it, since tan(π/4) = 1.
        Assert.True(tan.DistanceTo(Math.PI / 2, 5) > 0.1);
        Assert.True(tan.DistanceTo(Math.PI / 4, 1) < 1e-2);
    }

    [Fact]
    public void Two_segments_cross_once_and_segments_that_share_an_end_do_not()
    {
        // The first two segments form an X that crosses at the origin. The third starts at the
        // first one's end (1, 1), and that shared end is not counted as a crossing.
        GeometrySegment[] segments = [new(-1, -1, 1, 1), new(-1, 1, 1, -1), new(1, 1, 3, 0)];
        var crossings = GeometryIntersections.SegmentCrossings(segments);
        var hit = Assert.Single(crossings);
        Assert.Equal(0, hit.X, Tol);
        Assert.Equal(0, hit.Y, Tol);

        // A line through the first segment's ends, drawn as infinite, reaches the far segment.
        var line = new GeometrySegment(-1, -1, 0, 0, Infinite: true);
        var far = new GeometrySegment(4, 0, 4, 10);
        var onLine = Assert.Single(GeometryIntersections.SegmentCrossings([line, far]));
        Assert.Equal((4.0, 4.0), (Math.Round(onLine.X, 9), Math.Round(onLine.Y, 9)));
    }

    [Fact]
    public void A_segment_crosses_a_curve_and_the_axes_are_collected_on_request()
    {
        var parabola = GeometryCurveFitter.CreateDefault(GeometryCurveKind.Parabola); // y = x²/2 − 2 on −3..3
        GeometrySegment[] edges = [new(-5, 1, 5, 1)];

        var hits = GeometryIntersections.Collect([parabola], edges, includeAxes: false);
        Assert.Equal(2, hits.Count);
        // Setting y = 1 gives x²/2 − 2 = 1, so x² = 6 and x = ±√6 ≈ ±2.449, both inside −3..3.
        Assert.All(hits, h => Assert.Equal(6, h.X * h.X, 1e-6));
        Assert.All(hits, h => Assert.Equal(1, h.Y, Tol));
        Assert.All(hits, h => Assert.False(GeometryIntersections.IsAxisKey(h.Keys)));
        // The two hits have different keys, so they are not taken for the same crossing.
        Assert.False(GeometryIntersections.KeysOverlap(hits[0].Keys, hits[1].Keys));

        var withAxes = GeometryIntersections.Collect([parabola], edges, includeAxes: true);
        // Two zeros of the parabola, its y-intercept, and the segment on the y-axis.
        Assert.Equal(6, withAxes.Count);
        // The 4 axis hits are (±2, 0), (0, −2) and the segment's (0, 1). The other 2 are the √6
        // crossings from before.
        Assert.Equal(4, withAxes.Count(h => GeometryIntersections.IsAxisKey(h.Keys)));
        Assert.Contains(withAxes, h => Math.Abs(h.X - 2) < Tol && Math.Abs(h.Y) < Tol);
        Assert.Contains(withAxes, h => Math.Abs(h.X) < Tol && Math.Abs(h.Y + 2) < Tol);

        // The same crossings again are recognised by their keys.
        Assert.True(GeometryIntersections.KeysOverlap(hits[0].Keys, withAxes.First(h => !GeometryIntersections.IsAxisKey(h.Keys)).Keys));

        var circle = GeometryCurveFitter.CreateDefault(GeometryCurveKind.Circle); // radius 2 about the origin
        // The segment runs from the centre of the radius-2 circle out to x = 5, so it crosses the
        // circle exactly once, at (2, 0).
        var round = GeometryIntersections.SegmentCurveCrossings([new GeometrySegment(0, 0, 5, 0)], [circle]);
        Assert.Equal((2.0, 0.0), (Math.Round(Assert.Single(round).X, 6), Math.Round(round[0].Y, 6)));
    }
}
