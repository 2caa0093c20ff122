namespace ElraNex.Core.Plotting;

/// <summary>
/// Default shapes, their control handles, and the curve rebuilt after a handle is dragged.
/// An open curve has M2 and M3 on the ends of its domain and M1 inside it (parabola vertex,
/// sinusoid crest, cubic turning point, tangent centre); a closed curve has M1 at the centre, M3
/// at the end of the x radius and M2 at the end of the y radius. An exponential and a logarithm
/// have M1 inside the domain and M3 on its far end, a hyperbola only M1. The function kinds
/// (sine, cosine, tan, cot, sec, rational) and the horizontal, vertical and perpendicular lines
/// have no handles: their parameters cannot be read back from three points.
/// </summary>
public static class GeometryCurveFitter
{
    /// <summary>A rebuilt curve and where its two handles go.</summary>
    public readonly record struct HandlePairFit(GeometryFittedCurve Curve, (double X, double Y) P1, (double X, double Y) P2);

    /// <summary>A rebuilt curve and where its one handle goes.</summary>
    public readonly record struct HandleFit(GeometryFittedCurve Curve, (double X, double Y) P);

    /// <summary>The Tangent shape shows one branch, out to this argument (radians) on each side of its centre.</summary>
    private const double TangentEdgeAngle = 1.3;

    private const double Eps = 1e-9;

    /// <summary>Closest a dragged exponential or logarithm handle may come to the asymptote.</summary>
    private const double AsymptoteGap = 1e-3;

    public static GeometryFittedCurve CreateDefault(GeometryCurveKind kind) => kind switch
    {
        GeometryCurveKind.Line => Make(kind, -3, 3, m: 0.5),
        GeometryCurveKind.PerpendicularIntersection => Make(kind, -2, 2, m: -2),
        GeometryCurveKind.HorizontalLine => Make(kind, -4, 4, k: 1),
        GeometryCurveKind.VerticalLine => Make(kind, 1, 1, h: 1, ry: 4),
        GeometryCurveKind.Parabola => Make(kind, -3, 3, a: 0.5, k: -2),
        GeometryCurveKind.Quadratic => Make(kind, -2, 4, a: 0.5, k: -1, m: -1),
        GeometryCurveKind.Cubic => Make(kind, -2.5, 2.5, a: 0.5, h: -1, k: 1, q: -1.5),
        GeometryCurveKind.Circle => Make(kind, -2, 2, rx: 2, ry: 2),
        GeometryCurveKind.Ellipse => Make(kind, -3, 3, rx: 3, ry: 2),
        GeometryCurveKind.Tangent => Make(kind, -TangentEdgeAngle, TangentEdgeAngle, omega: 1, amp: 1),
        GeometryCurveKind.Sinusoid or GeometryCurveKind.Sine or GeometryCurveKind.Cosine or GeometryCurveKind.Tan
            or GeometryCurveKind.Cot or GeometryCurveKind.Sec => Make(kind, -2 * Math.PI, 2 * Math.PI, omega: 1, amp: 1),
        GeometryCurveKind.Exponential => GeometryFittedCurve.CreateExponential(1, 1, 0, 0, -3, 2),
        GeometryCurveKind.Logarithm => GeometryFittedCurve.CreateLogarithm(1, 0, 0, 0.05, 8, logSign: 1),
        GeometryCurveKind.Hyperbola => FitHyperbolaThroughPoint(Guid.NewGuid(), 0, 0, (1, 1)),
        GeometryCurveKind.Rational => Make(kind, -4, 6, a: 1, h: 1),
        _ => Make(GeometryCurveKind.Line, -3, 3, m: 0.5),
    };

    /// <summary>The handles of a curve, attached to it, in the places the class summary gives.</summary>
    public static IReadOnlyList<GeometryPoint> CreateControlPoints(GeometryFittedCurve curve)
    {
        var id = curve.Id;
        var list = new List<GeometryPoint>(3);
        void Add((double X, double Y) at, GeometryPointRole role) =>
            list.Add(new GeometryPoint(at.X, at.Y, string.Empty, id, role));
        void AddEnds()
        {
            Add((curve.XMin, curve.EvaluateY(curve.XMin)), GeometryPointRole.ControlM2);
            Add((curve.XMax, curve.EvaluateY(curve.XMax)), GeometryPointRole.ControlM3);
        }

        switch (curve.Kind)
        {
            case GeometryCurveKind.Circle:
            case GeometryCurveKind.Ellipse:
                Add((curve.H, curve.K), GeometryPointRole.ControlM1);
                Add((curve.H, curve.K + curve.Ry), GeometryPointRole.ControlM2);
                Add((curve.H + curve.Rx, curve.K), GeometryPointRole.ControlM3);
                break;
            case GeometryCurveKind.Line:
                AddEnds();
                break;
            case GeometryCurveKind.Parabola:
            case GeometryCurveKind.Quadratic:
                if (curve.Vertex is { } vertex)
                    Add(vertex, GeometryPointRole.ControlM1);
                AddEnds();
                break;
            case GeometryCurveKind.Cubic:
                Add((curve.H, curve.EvaluateY(curve.H)), GeometryPointRole.ControlM1);
                AddEnds();
                break;
            case GeometryCurveKind.Sinusoid:
            case GeometryCurveKind.Tangent:
                if (curve.KeyPoint() is { } key)
                    Add(key, GeometryPointRole.ControlM1);
                AddEnds();
                break;
            case GeometryCurveKind.Exponential:
            case GeometryCurveKind.Logarithm:
                Add(DefaultHandle(curve, GeometryPointRole.ControlM1), GeometryPointRole.ControlM1);
                Add(DefaultHandle(curve, GeometryPointRole.ControlM3), GeometryPointRole.ControlM3);
                break;
            case GeometryCurveKind.Hyperbola:
                Add(DefaultHyperbolaPoint(curve), GeometryPointRole.ControlM1);
                break;
        }

        return list;
    }

    /// <summary>
    /// Every point as given, plus the handles a curve should have and lacks (drawings saved
    /// before a kind had them).
    /// </summary>
    public static IEnumerable<GeometryPoint> UpgradeCurveControls(
        IReadOnlyList<GeometryPoint> points,
        IReadOnlyList<GeometryFittedCurve> curves) => Upgrade(points, curves, logarithmsOnly: false);

    /// <summary>
    /// As <see cref="UpgradeCurveControls"/> for the logarithms only; a logarithm handle found on
    /// the wrong side of the asymptote is put back in its default place.
    /// </summary>
    public static IEnumerable<GeometryPoint> UpgradeLogarithmControls(
        IReadOnlyList<GeometryPoint> points,
        IReadOnlyList<GeometryFittedCurve> curves) => Upgrade(points, curves, logarithmsOnly: true);

    /// <summary>
    /// The curve through the handles of a line, parabola, quadratic, cubic, circle, ellipse or
    /// tangent, with the given id; null when the handles do not make one (ends crossed or
    /// coinciding, a flat parabola, a kind that is not rebuilt from its handles).
    /// </summary>
    public static GeometryFittedCurve? TryRebuildFromControls(
        Guid curveId,
        GeometryCurveKind kind,
        (double X, double Y)? m1,
        (double X, double Y) m2,
        (double X, double Y) m3,
        GeometryPointRole movedRole)
    {
        switch (kind)
        {
            case GeometryCurveKind.Line:
            {
                if (m3.X - m2.X < Eps)
                    return null;
                var slope = (m3.Y - m2.Y) / (m3.X - m2.X);
                return Make(kind, m2.X, m3.X, h: (m2.X + m3.X) / 2, k: (m2.Y + m3.Y) / 2, m: slope, id: curveId);
            }
            case GeometryCurveKind.Parabola:
            case GeometryCurveKind.Quadratic:
            {
                // The quadratic through all three handles, in vertex form for the parabola.
                if (m1 is not { } v || m3.X - m2.X < Eps || Math.Abs(v.X - m2.X) < Eps || Math.Abs(v.X - m3.X) < Eps)
                    return null;
                var s12 = (m2.Y - v.Y) / (m2.X - v.X);
                var s13 = (m3.Y - v.Y) / (m3.X - v.X);
                var a = (s13 - s12) / (m3.X - m2.X);
                if (Math.Abs(a) < Eps)
                    return null;
                var b = s12 - a * (v.X + m2.X);
                var c = v.Y - a * v.X * v.X - b * v.X;
                return kind == GeometryCurveKind.Parabola
                    ? Make(kind, m2.X, m3.X, a: a, h: -b / (2 * a), k: c - b * b / (4 * a), id: curveId)
                    : Make(kind, m2.X, m3.X, a: a, k: c, m: b, id: curveId);
            }
            case GeometryCurveKind.Cubic:
            {
                // M1 is a stationary point: y = K + Q·u² + A·u³ with u = x − M1.X.
                if (m1 is not { } t || m3.X - m2.X < Eps)
                    return null;
                var u2 = m2.X - t.X;
                var u3 = m3.X - t.X;
                var det = u2 * u2 * u3 * u3 * (u3 - u2);
                if (Math.Abs(det) < Eps)
                    return null;
                var v2 = m2.Y - t.Y;
                var v3 = m3.Y - t.Y;
                var q = (v2 * u3 * u3 * u3 - v3 * u2 * u2 * u2) / det;
                var a = (u2 * u2 * v3 - u3 * u3 * v2) / det;
                return Make(kind, m2.X, m3.X, a: a, h: t.X, k: t.Y, q: q, id: curveId);
            }
            case GeometryCurveKind.Circle:
            case GeometryCurveKind.Ellipse:
            {
                // Unmoved, M2 is straight above the centre and M3 straight right of it.
                var (cx, cy) = m1 ?? (m2.X, m3.Y);
                double rx, ry;
                if (movedRole == GeometryPointRole.ControlM1 || m1 is null)
                {
                    rx = Math.Abs(m3.X - m2.X);
                    ry = Math.Abs(m2.Y - m3.Y);
                }
                else
                {
                    rx = Math.Abs(m3.X - cx);
                    ry = Math.Abs(m2.Y - cy);
                }

                if (kind == GeometryCurveKind.Circle)
                {
                    var r = movedRole switch
                    {
                        GeometryPointRole.ControlM2 => Distance(m2, (cx, cy)),
                        GeometryPointRole.ControlM3 => Distance(m3, (cx, cy)),
                        _ => rx,
                    };
                    rx = ry = r;
                }

                if (rx < Eps || ry < Eps)
                    return null;
                return Make(kind, cx - rx, cx + rx, h: cx, k: cy, rx: rx, ry: ry, id: curveId);
            }
            case GeometryCurveKind.Tangent:
            {
                // One branch through the centre M1, out to an end handle, on a domain symmetric about M1.
                if (m1 is not { } c)
                    return null;
                double half, rise;
                switch (movedRole)
                {
                    case GeometryPointRole.ControlM1:
                        half = (m3.X - m2.X) / 2;
                        rise = (m3.Y - m2.Y) / 2;
                        break;
                    case GeometryPointRole.ControlM2:
                        half = c.X - m2.X;
                        rise = c.Y - m2.Y;
                        break;
                    default:
                        half = m3.X - c.X;
                        rise = m3.Y - c.Y;
                        break;
                }

                var amp = rise / Math.Tan(TangentEdgeAngle);
                if (half < Eps || Math.Abs(amp) < Eps)
                    return null;
                return Make(kind, c.X - half, c.X + half, h: c.X, k: c.Y, omega: TangentEdgeAngle / half, amp: amp, id: curveId);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// A parabola after one handle moved to p: M1 carries the whole curve, M2 or M3 keeps the
    /// vertex, opens the curve through p and moves that end of the domain to p.X. Null when p
    /// gives no parabola (level with the vertex, above it, or past the other end).
    /// </summary>
    public static GeometryFittedCurve? RebuildParabolaFromHandle(
        GeometryFittedCurve curve,
        GeometryPointRole role,
        (double X, double Y) p)
    {
        if (curve.Vertex is not { } v)
            return null;
        if (role == GeometryPointRole.ControlM1)
            return curve.Translate(p.X - v.X, p.Y - v.Y);
        if (role is not (GeometryPointRole.ControlM2 or GeometryPointRole.ControlM3))
            return null;

        var u = p.X - v.X;
        if (Math.Abs(u) < Eps)
            return null;
        var a = (p.Y - v.Y) / (u * u);
        var xMin = role == GeometryPointRole.ControlM2 ? p.X : curve.XMin;
        var xMax = role == GeometryPointRole.ControlM3 ? p.X : curve.XMax;
        if (Math.Abs(a) < Eps || xMax - xMin < Eps)
            return null;
        return curve with { A = a, H = v.X, K = v.Y, M = 0, XMin = xMin, XMax = xMax };
    }

    /// <summary>
    /// A sinusoid after one handle moved to p: M1 moves the crest to p (shifting the wave and
    /// setting its amplitude); M2 or M3 keeps the crest, moves that end of the domain to p.X and
    /// stretches the period so the wave passes through p (or as near as its amplitude allows).
    /// </summary>
    public static GeometryFittedCurve? RebuildSinusoidFromHandle(
        GeometryFittedCurve curve,
        GeometryPointRole role,
        (double X, double Y) p)
    {
        if (curve.Kind is not (GeometryCurveKind.Sinusoid or GeometryCurveKind.Sine or GeometryCurveKind.Cosine)
            || curve.AmplitudeTip is not { } tip)
            return null;
        var wave = curve.K + curve.Baseline;

        if (role == GeometryPointRole.ControlM1)
        {
            var amp = p.Y - wave;
            if (Math.Abs(amp) < Eps)
                return null;
            return curve with { H = curve.H + (p.X - tip.X), Amp = amp };
        }

        if (role is not (GeometryPointRole.ControlM2 or GeometryPointRole.ControlM3) || Math.Abs(curve.Amp) < Eps)
            return null;
        var d = Math.Abs(p.X - tip.X);
        var xMin = role == GeometryPointRole.ControlM2 ? p.X : curve.XMin;
        var xMax = role == GeometryPointRole.ControlM3 ? p.X : curve.XMax;
        if (d < Eps || xMax - xMin < Eps)
            return null;

        // Around the crest the wave is wave + Amp·cos(ω·(x − tip.X)); of the ω·d that meet p,
        // take the one nearest the current one.
        var r = Math.Clamp((p.Y - wave) / curve.Amp, -1, 1);
        var angle = Math.Acos(r);
        var current = Math.Abs(curve.Omega) * d;
        var best = double.NaN;
        var kFrom = Math.Max(0, Math.Floor(current / (2 * Math.PI)) - 1);
        for (var k = kFrom; k <= kFrom + 3; k++)
        {
            foreach (var candidate in (ReadOnlySpan<double>)[2 * Math.PI * k + angle, 2 * Math.PI * k - angle])
            {
                if (candidate > Eps && (double.IsNaN(best) || Math.Abs(candidate - current) < Math.Abs(best - current)))
                    best = candidate;
            }
        }

        var omega = best / d;
        var theta0 = curve.Kind == GeometryCurveKind.Cosine ? 0 : Math.PI / 2;
        var phase = theta0 - omega * (tip.X - curve.H);
        phase += 2 * Math.PI * Math.Round((curve.Phase - phase) / (2 * Math.PI));
        return curve with { Omega = omega, Phase = phase, XMin = xMin, XMax = xMax };
    }

    /// <summary>
    /// An exponential through its handles M1 and M3, the one that moved being first kept inside
    /// the domain (M1) or beyond M1 (M3, which carries the end of the domain) and on the side of
    /// the asymptote y = K where the other handle is. The asymptote stays.
    /// </summary>
    public static HandlePairFit RebuildExponentialFromHandle(
        GeometryFittedCurve curve,
        GeometryPointRole role,
        (double X, double Y) moving,
        (double X, double Y) p1,
        (double X, double Y) p2)
    {
        if (role is not (GeometryPointRole.ControlM1 or GeometryPointRole.ControlM3))
            return new HandlePairFit(curve, p1, p2);

        var lo = Math.Min(curve.XMin, curve.XMax);
        var hi = Math.Max(curve.XMin, curve.XMax);
        var inset = Math.Max(1e-6, (hi - lo) * 0.02);
        var still = role == GeometryPointRole.ControlM1 ? p2 : p1;
        var side = Side(still.Y - curve.K, curve.A);
        if (role == GeometryPointRole.ControlM1)
        {
            var upper = Math.Min(hi, p2.X) - inset;
            p1 = (lo + inset <= upper ? Math.Clamp(moving.X, lo + inset, upper) : (lo + upper) / 2, moving.Y);
        }
        else
        {
            p2 = (Math.Max(moving.X, Math.Max(lo, p1.X) + inset), moving.Y);
            hi = p2.X;
        }

        p1 = (p1.X, KeepSide(p1.Y, curve.K, side));
        p2 = (p2.X, KeepSide(p2.Y, curve.K, side));
        var v1 = p1.Y - curve.K;
        var v2 = p2.Y - curve.K;
        var m = Math.Log(v2 / v1) / (p2.X - p1.X);
        var a = v1 * Math.Exp(-m * (p1.X - curve.H));
        return new HandlePairFit(curve with { A = a, M = m, XMin = lo, XMax = hi }, p1, p2);
    }

    /// <summary>
    /// A logarithm through its handles M1 and M3 (the asymptote x = H stays): the moved handle is
    /// first kept on the branch's side of the asymptote, M1 inside the domain and M3, which
    /// carries the far end of the domain, beyond M1.
    /// </summary>
    public static HandlePairFit RebuildLogarithmFromHandle(
        GeometryFittedCurve curve,
        GeometryPointRole role,
        (double X, double Y) moving,
        (double X, double Y) m1,
        (double X, double Y) m3)
    {
        if (role is not (GeometryPointRole.ControlM1 or GeometryPointRole.ControlM3))
            return new HandlePairFit(curve, m1, m3);

        // t = s·(x − H) is the distance from the asymptote on the branch's side.
        var s = curve.LogSign;
        var (near, far) = LogRange(curve);
        var inset = Math.Max(1e-6, (far - near) * 0.02);
        var t1 = s * (m1.X - curve.H);
        var t3 = s * (m3.X - curve.H);
        if (role == GeometryPointRole.ControlM1)
        {
            var upper = Math.Min(far, t3) - inset;
            var lower = Math.Max(near + inset, AsymptoteGap);
            t1 = lower <= upper ? Math.Clamp(s * (moving.X - curve.H), lower, upper) : (lower + upper) / 2;
            m1 = (curve.H + s * t1, moving.Y);
        }
        else
        {
            t3 = Math.Max(s * (moving.X - curve.H), Math.Max(t1, AsymptoteGap) + inset);
            m3 = (curve.H + s * t3, moving.Y);
            far = t3;
        }

        t1 = Math.Max(t1, AsymptoteGap);
        var a = (m3.Y - m1.Y) / (Math.Log(t3) - Math.Log(t1));
        var k = m1.Y - a * Math.Log(t1);
        var ends = (curve.H + s * near, curve.H + s * far);
        var rebuilt = curve with
        {
            A = a,
            K = k,
            XMin = Math.Min(ends.Item1, ends.Item2),
            XMax = Math.Max(ends.Item1, ends.Item2),
        };
        return new HandlePairFit(rebuilt, (curve.H + s * t1, m1.Y), m3);
    }

    /// <summary>
    /// The point where a hyperbola's handle sits by default: on its branch, where the branch is
    /// nearest its centre (H, K).
    /// </summary>
    public static (double X, double Y) DefaultHyperbolaPoint(GeometryFittedCurve curve)
    {
        var side = (curve.XMin + curve.XMax) / 2 >= curve.H ? 1 : -1;
        var r = Math.Sqrt(Math.Abs(curve.A));
        if (r < Eps)
            return (curve.H + side, curve.K);
        return (curve.H + side * r, curve.K + curve.A / (side * r));
    }

    /// <summary>
    /// The hyperbola y = k + A/(x − h) through the point, drawn on the point's branch only. A
    /// point on an asymptote stands for (h + 1, k + 1).
    /// </summary>
    public static GeometryFittedCurve FitHyperbolaThroughPoint(Guid id, double h, double k, (double X, double Y) point)
    {
        var u = point.X - h;
        var v = point.Y - k;
        if (Math.Abs(u) < Eps || Math.Abs(v) < Eps)
            (u, v) = (1, 1);
        var r = Math.Sqrt(Math.Abs(u * v));
        var near = Math.Min(r / 5, Math.Abs(u));
        var far = Math.Max(5 * r, Math.Abs(u));
        var side = Math.Sign(u);
        var ends = (h + side * near, h + side * far);
        return Make(GeometryCurveKind.Hyperbola, Math.Min(ends.Item1, ends.Item2), Math.Max(ends.Item1, ends.Item2),
            a: u * v, h: h, k: k, id: id);
    }

    /// <summary>
    /// A hyperbola through its dragged handle p, on p's branch (the domain keeps its distances
    /// from the asymptote, widened to reach p). A handle on an asymptote leaves the curve as it
    /// is and goes to the fallback.
    /// </summary>
    public static HandleFit RebuildHyperbolaFromHandle(
        GeometryFittedCurve curve,
        (double X, double Y) p,
        (double X, double Y) fallback)
    {
        var u = p.X - curve.H;
        var v = p.Y - curve.K;
        if (Math.Abs(u) < Eps || Math.Abs(v) < Eps)
            return new HandleFit(curve, fallback);

        var e1 = Math.Abs(curve.XMin - curve.H);
        var e2 = Math.Abs(curve.XMax - curve.H);
        var near = Math.Min(Math.Min(e1, e2), Math.Abs(u));
        var far = Math.Max(Math.Max(e1, e2), Math.Abs(u));
        if (Math.Sign(curve.XMin - curve.H) != Math.Sign(curve.XMax - curve.H))
            near = Math.Min(Math.Abs(u), Math.Sqrt(Math.Abs(u * v))) / 5;
        var side = Math.Sign(u);
        var ends = (curve.H + side * near, curve.H + side * far);
        return new HandleFit(
            curve with { A = u * v, XMin = Math.Min(ends.Item1, ends.Item2), XMax = Math.Max(ends.Item1, ends.Item2) },
            p);
    }

    private static IEnumerable<GeometryPoint> Upgrade(
        IReadOnlyList<GeometryPoint> points,
        IReadOnlyList<GeometryFittedCurve> curves,
        bool logarithmsOnly)
    {
        var result = new List<GeometryPoint>(points);
        foreach (var curve in curves)
        {
            var isLogarithm = curve.Kind == GeometryCurveKind.Logarithm;
            if (logarithmsOnly && !isLogarithm)
                continue;

            var present = new HashSet<GeometryPointRole>();
            for (var i = 0; i < result.Count; i++)
            {
                var p = result[i];
                if (p.AttachedCurveId != curve.Id || !p.IsCurveControl)
                    continue;
                present.Add(p.Role);
                if (isLogarithm && curve.LogSign * (p.X - curve.H) <= 0
                    && p.Role is GeometryPointRole.ControlM1 or GeometryPointRole.ControlM3)
                {
                    var at = DefaultHandle(curve, p.Role);
                    result[i] = p with { X = at.X, Y = at.Y };
                }
            }

            foreach (var handle in CreateControlPoints(curve))
            {
                if (!present.Contains(handle.Role))
                    result.Add(handle);
            }
        }

        return result;
    }

    /// <summary>Default M1 and M3 of an exponential or logarithm.</summary>
    private static (double X, double Y) DefaultHandle(GeometryFittedCurve curve, GeometryPointRole role)
    {
        double x;
        if (curve.Kind == GeometryCurveKind.Logarithm)
        {
            // M1 where the logarithm of 1 is (on K), when that is inside the domain; M3 on the far end.
            var (near, far) = LogRange(curve);
            var t = role == GeometryPointRole.ControlM3 ? far
                : near < 1 && far > 1 ? 1
                : Math.Sqrt(Math.Max(near, AsymptoteGap) * far);
            x = curve.H + curve.LogSign * t;
        }
        else
        {
            var lo = Math.Min(curve.XMin, curve.XMax);
            var hi = Math.Max(curve.XMin, curve.XMax);
            x = role == GeometryPointRole.ControlM3 ? hi
                : curve.H > lo && curve.H < hi ? curve.H
                : (lo + hi) / 2;
        }

        return (x, curve.EvaluateY(x));
    }

    /// <summary>The logarithm's domain as distances from the asymptote on its branch's side.</summary>
    private static (double Near, double Far) LogRange(GeometryFittedCurve curve)
    {
        var t1 = curve.LogSign * (curve.XMin - curve.H);
        var t2 = curve.LogSign * (curve.XMax - curve.H);
        return (Math.Max(0, Math.Min(t1, t2)), Math.Max(t1, t2));
    }

    private static int Side(double offset, double fallback) =>
        offset > 0 ? 1 : offset < 0 ? -1 : fallback < 0 ? -1 : 1;

    private static double KeepSide(double y, double asymptote, int side) =>
        side * (y - asymptote) < AsymptoteGap ? asymptote + side * AsymptoteGap : y;

    private static double Distance((double X, double Y) a, (double X, double Y) b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static GeometryFittedCurve Make(
        GeometryCurveKind kind,
        double xMin,
        double xMax,
        double a = 0,
        double h = 0,
        double k = 0,
        double m = 0,
        double q = 0,
        double rx = 0,
        double ry = 0,
        double omega = 0,
        double amp = 0,
        Guid? id = null) =>
        new(id ?? Guid.NewGuid(), kind, xMin, xMax, a, h, k, m, q, rx, ry, omega, 0, amp, 0);
}
