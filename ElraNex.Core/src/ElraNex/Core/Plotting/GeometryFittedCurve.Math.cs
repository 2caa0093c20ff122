namespace ElraNex.Core.Plotting;

/// <summary>
/// The behaviour half of the curve. With u = x − H, an open kind is the graph over XMin..XMax of
/// line K + M·u; parabola and quadratic K + M·u + A·u²; cubic K + M·u + Q·u² + A·u³; the trig kinds
/// K + Baseline + Amp·g(Omega·u + Phase) with g = sin, cos, tan, cot or sec; exponential
/// K + A·e^(M·u); logarithm K + A·ln(LogSign·u); hyperbola and rational K + A/u; horizontal line K.
/// Circle and ellipse are centred on (H, K) with radii Rx and Ry; a vertical line stands at x = H
/// from K − Ry to K + Ry.
/// </summary>
public sealed partial record GeometryFittedCurve
{
    /// <summary>Number of samples when the caller names none.</summary>
    public const int DefaultSampleCount = 256;

    /// <summary>
    /// A branch that runs into a pole is cut where it leaves its centre line by this many times
    /// its scale (A or Amp, at least 1), outside the usual view.
    /// </summary>
    private const double PoleClampFactor = 25;

    public bool IsClosed => Kind is GeometryCurveKind.Circle or GeometryCurveKind.Ellipse;

    /// <summary>A parabola (or quadratic) with a positive leading coefficient.</summary>
    public bool OpensUpward => IsQuadraticKind && A > 0;

    /// <summary>The turning point of a parabola or quadratic; null for every other kind.</summary>
    public (double X, double Y)? Vertex
    {
        get
        {
            if (!IsQuadraticKind || Math.Abs(A) < 1e-12)
                return null;
            var x = H - M / (2 * A);
            return (x, EvaluateY(x));
        }
    }

    /// <summary>
    /// The crest (where the wave reaches K + Baseline + Amp) of a sinusoid, sine, cosine or secant
    /// nearest the middle of the domain; null for other kinds or a flat wave.
    /// </summary>
    public (double X, double Y)? AmplitudeTip =>
        Kind is GeometryCurveKind.Sinusoid or GeometryCurveKind.Sine or GeometryCurveKind.Cosine or GeometryCurveKind.Sec
            ? KeyPoint()
            : null;

    private bool IsQuadraticKind => Kind is GeometryCurveKind.Parabola or GeometryCurveKind.Quadratic;

    private bool IsTrigKind => Kind is GeometryCurveKind.Sinusoid or GeometryCurveKind.Sine or GeometryCurveKind.Cosine
        or GeometryCurveKind.Tangent or GeometryCurveKind.Tan or GeometryCurveKind.Cot or GeometryCurveKind.Sec;

    public static GeometryFittedCurve CreateExponential(double a, double m, double h, double k, double xMin, double xMax) =>
        new(Guid.NewGuid(), GeometryCurveKind.Exponential, xMin, xMax, a, h, k, m, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>y = k + a·ln(logSign·(x − h)); the sign is kept in M.</summary>
    public static GeometryFittedCurve CreateLogarithm(double a, double h, double k, double xMin, double xMax, int logSign = 1) =>
        new(Guid.NewGuid(), GeometryCurveKind.Logarithm, xMin, xMax, a, h, k, logSign < 0 ? -1 : 1, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// The curve's y at x, without regard to the domain: NaN where the kind is undefined (a
    /// logarithm left of its asymptote, outside a closed curve, a vertical line), infinite at a
    /// pole. A closed curve gives its upper half.
    /// </summary>
    public double EvaluateY(double x)
    {
        var u = x - H;
        var wave = K + Baseline;
        var theta = Omega * u + Phase;
        switch (Kind)
        {
            case GeometryCurveKind.Line:
            case GeometryCurveKind.PerpendicularIntersection:
                return K + M * u;
            case GeometryCurveKind.HorizontalLine:
                return K;
            case GeometryCurveKind.Parabola:
            case GeometryCurveKind.Quadratic:
                return K + u * (M + u * A);
            case GeometryCurveKind.Cubic:
                return K + u * (M + u * (Q + u * A));
            case GeometryCurveKind.Sinusoid:
            case GeometryCurveKind.Sine:
                return wave + Amp * Math.Sin(theta);
            case GeometryCurveKind.Cosine:
                return wave + Amp * Math.Cos(theta);
            case GeometryCurveKind.Tangent:
            case GeometryCurveKind.Tan:
                return wave + Amp * Math.Tan(theta);
            case GeometryCurveKind.Cot:
                return wave + Amp * Math.Cos(theta) / Math.Sin(theta);
            case GeometryCurveKind.Sec:
                return wave + Amp / Math.Cos(theta);
            case GeometryCurveKind.Exponential:
                return K + A * Math.Exp(M * u);
            case GeometryCurveKind.Logarithm:
                return K + A * Math.Log(LogSign * u);
            case GeometryCurveKind.Hyperbola:
            case GeometryCurveKind.Rational:
                return K + A / u;
            case GeometryCurveKind.Circle:
            case GeometryCurveKind.Ellipse:
                var t = u / Rx;
                var r = 1 - t * t;
                return r < 0 ? double.NaN : K + Math.Abs(Ry) * Math.Sqrt(r);
            default:
                return double.NaN;
        }
    }

    /// <summary>
    /// The curve as one polyline of about n points (at least two). A closed curve is sampled
    /// round from angle 0 and closes on its first point. A graph is cut short of its poles, and
    /// its branches are joined where they were cut: outside the view when two branches run off
    /// on the same side, otherwise along the asymptote.
    /// </summary>
    public IReadOnlyList<(double X, double Y)> Sample(int n = DefaultSampleCount)
    {
        var pieces = SamplePieces(n);
        if (pieces.Count == 1)
            return pieces[0];
        var all = new List<(double X, double Y)>();
        foreach (var piece in pieces)
        {
            // Where the last branch ended off the top (or bottom) and this one has an end there
            // too, it is walked from that end, so the join runs outside the view instead of
            // across it (the branches of a tangent or cotangent).
            if (all.Count > 0 && piece.Count > 1)
            {
                var side = all[^1].Y >= ClampCentre ? 1 : -1;
                if (AtClamp(all[^1], side) && !AtClamp(piece[0], side) && AtClamp(piece[^1], side))
                    piece.Reverse();
            }

            all.AddRange(piece);
        }

        return all;
    }

    /// <summary>
    /// Distance from (x, y) to the curve, measured on a polyline of the given number of samples;
    /// the joins across poles do not count. A curve with nothing to draw is infinitely far.
    /// </summary>
    public double DistanceTo(double x, double y, int samples = DefaultSampleCount)
    {
        var best = double.PositiveInfinity;
        foreach (var piece in SamplePieces(samples))
        {
            if (piece.Count == 1)
            {
                best = Math.Min(best, Math.Sqrt((x - piece[0].X) * (x - piece[0].X) + (y - piece[0].Y) * (y - piece[0].Y)));
                continue;
            }

            for (var i = 1; i < piece.Count; i++)
            {
                var (x1, y1) = piece[i - 1];
                var (x2, y2) = piece[i];
                best = Math.Min(best, GeometryArrowHead.DistanceToSegment(x, y, x1, y1, x2, y2));
            }
        }

        return best;
    }

    /// <summary>The x of every vertical asymptote of a tangent, cotangent or secant inside the domain.</summary>
    public IReadOnlyList<double> TangentAsymptotes() =>
        Kind is GeometryCurveKind.Tangent or GeometryCurveKind.Tan or GeometryCurveKind.Cot or GeometryCurveKind.Sec
            ? TrigPoles(Math.Min(XMin, XMax), Math.Max(XMin, XMax))
            : [];

    /// <summary>
    /// The point of a trig kind that its first handle sits on, nearest the middle of the domain:
    /// the crest of a sine, cosine or secant, the centre (where the curve crosses its midline)
    /// of a tangent or cotangent.
    /// </summary>
    internal (double X, double Y)? KeyPoint()
    {
        if (!IsTrigKind || Math.Abs(Omega) < 1e-12)
            return null;
        var (theta0, period) = Kind switch
        {
            GeometryCurveKind.Sinusoid or GeometryCurveKind.Sine => (Math.PI / 2, 2 * Math.PI),
            GeometryCurveKind.Cosine or GeometryCurveKind.Sec => (0.0, 2 * Math.PI),
            GeometryCurveKind.Cot => (Math.PI / 2, Math.PI),
            _ => (0.0, Math.PI),
        };
        var middle = (XMin + XMax) / 2;
        var k = Math.Round((Omega * (middle - H) + Phase - theta0) / period);
        var x = H + (theta0 + k * period - Phase) / Omega;
        return (x, EvaluateY(x));
    }

    /// <summary>
    /// The curve's continuous pieces in its own parameter: x for a graph (split at its poles and
    /// cut short of them), the angle for a closed curve, y for a vertical line.
    /// </summary>
    internal IReadOnlyList<(double S0, double S1)> ParameterRanges()
    {
        if (IsClosed)
            return [(0, 2 * Math.PI)];
        if (Kind == GeometryCurveKind.VerticalLine)
            return [(K - Math.Abs(Ry), K + Math.Abs(Ry))];

        var lo = Math.Min(XMin, XMax);
        var hi = Math.Max(XMin, XMax);
        var cuts = new List<double>();
        var poleAtLo = false;
        var poleAtHi = false;
        if (Kind == GeometryCurveKind.Logarithm)
        {
            // Only the side of the asymptote that the sign names is drawn.
            if (LogSign > 0 && lo <= H)
                (lo, poleAtLo) = (H, true);
            else if (LogSign < 0 && hi >= H)
                (hi, poleAtHi) = (H, true);
        }
        else if (Kind is GeometryCurveKind.Hyperbola or GeometryCurveKind.Rational)
        {
            if (H > lo && H < hi)
                cuts.Add(H);
            poleAtLo = H == lo;
            poleAtHi = H == hi;
        }
        else if (IsTrigKind)
        {
            // A pole on an end of the domain cuts that end.
            var tol = 1e-9 * Math.Max(1, hi - lo);
            foreach (var pole in TrigPoles(lo - tol, hi + tol))
            {
                if (pole <= lo + tol)
                    poleAtLo = true;
                else if (pole >= hi - tol)
                    poleAtHi = true;
                else
                    cuts.Add(pole);
            }
        }

        var ranges = new List<(double, double)>();
        if (!(hi > lo))
        {
            if (hi == lo && WithinClamp(lo))
                ranges.Add((lo, lo));
            return ranges;
        }

        cuts.Add(hi);
        var start = lo;
        for (var i = 0; i < cuts.Count; i++)
        {
            var end = cuts[i];
            var trimStart = i == 0 ? poleAtLo : true;
            var trimEnd = i < cuts.Count - 1 || poleAtHi;
            if (end - start > 1e-12 && TryTrim(start, end, trimStart, trimEnd, out var a, out var b))
                ranges.Add((a, b));
            start = end;
        }

        return ranges;
    }

    /// <summary>The point at parameter s of <see cref="ParameterRanges"/>.</summary>
    internal (double X, double Y) PointAt(double s)
    {
        if (IsClosed)
            return (H + Rx * Math.Cos(s), K + Math.Abs(Ry) * Math.Sin(s));
        if (Kind == GeometryCurveKind.VerticalLine)
            return (H, s);
        return (s, EvaluateY(s));
    }

    /// <summary>
    /// Signed measure of where (x, y) lies against the curve, zero on it: y − f(x) for a graph,
    /// the normalised ellipse equation for a closed curve, x − H for a vertical line. NaN where
    /// the point is beyond the curve's extent (outside the domain, or where the curve is undefined).
    /// </summary>
    internal double Implicit(double x, double y)
    {
        if (IsClosed)
        {
            var ex = (x - H) / Rx;
            var ey = (y - K) / Ry;
            return ex * ex + ey * ey - 1;
        }

        if (Kind == GeometryCurveKind.VerticalLine)
            return Math.Abs(y - K) <= Math.Abs(Ry) * (1 + 1e-12) + 1e-12 ? x - H : double.NaN;

        var slack = 1e-9 * Math.Max(1, Math.Abs(XMax - XMin));
        if (x < Math.Min(XMin, XMax) - slack || x > Math.Max(XMin, XMax) + slack)
            return double.NaN;
        var f = EvaluateY(x);
        return double.IsFinite(f) ? y - f : double.NaN;
    }

    private List<List<(double X, double Y)>> SamplePieces(int n)
    {
        n = Math.Max(2, n);
        var ranges = ParameterRanges();
        var total = 0.0;
        foreach (var (s0, s1) in ranges)
            total += s1 - s0;

        var pieces = new List<List<(double X, double Y)>>(ranges.Count);
        foreach (var (s0, s1) in ranges)
        {
            var count = ranges.Count == 1 || total <= 0
                ? n
                : Math.Max(2, (int)Math.Round(n * (s1 - s0) / total));
            if (s1 <= s0)
                count = 1;
            var piece = new List<(double X, double Y)>(count);
            for (var i = 0; i < count; i++)
            {
                var s = count == 1 ? s0 : s0 + (s1 - s0) * i / (count - 1);
                var p = PointAt(s);
                if (double.IsFinite(p.X) && double.IsFinite(p.Y))
                    piece.Add(p);
            }

            if (piece.Count > 1 && !IsClosed && (AtClamp(piece[0]) || AtClamp(piece[^1])))
                piece = Refine(piece);
            if (piece.Count > 0)
                pieces.Add(piece);
        }

        return pieces;
    }

    /// <summary>
    /// Adds points where a branch bends away from the chord between two samples, as it does
    /// towards a pole, so the polyline follows it.
    /// </summary>
    private List<(double X, double Y)> Refine(List<(double X, double Y)> piece)
    {
        var tolerance = 0.002 * Math.Max(1, Math.Max(Math.Abs(A), Math.Abs(Amp)));
        var refined = new List<(double X, double Y)>(piece.Count * 2) { piece[0] };
        for (var i = 1; i < piece.Count; i++)
        {
            Split(piece[i - 1], piece[i], 0);
            refined.Add(piece[i]);
        }

        return refined;

        void Split((double X, double Y) a, (double X, double Y) b, int depth)
        {
            if (depth >= 12)
                return;
            var m = PointAt((a.X + b.X) / 2);
            if (!double.IsFinite(m.Y) || GeometryArrowHead.DistanceToSegment(m.X, m.Y, a.X, a.Y, b.X, b.Y) <= tolerance)
                return;
            Split(a, m, depth + 1);
            refined.Add(m);
            Split(m, b, depth + 1);
        }
    }

    private List<double> TrigPoles(double lo, double hi)
    {
        var poles = new List<double>();
        if (Math.Abs(Omega) < 1e-12 || Kind is GeometryCurveKind.Sinusoid or GeometryCurveKind.Sine or GeometryCurveKind.Cosine)
            return poles;

        // tan and sec blow up where the argument is π/2 + kπ, cot where it is kπ.
        var baseTheta = Kind == GeometryCurveKind.Cot ? 0 : Math.PI / 2;
        var t1 = Omega * (lo - H) + Phase;
        var t2 = Omega * (hi - H) + Phase;
        var kFrom = Math.Ceiling((Math.Min(t1, t2) - baseTheta) / Math.PI);
        var kTo = Math.Floor((Math.Max(t1, t2) - baseTheta) / Math.PI);
        for (var k = kFrom; k <= kTo && poles.Count < 4096; k++)
        {
            var x = H + (baseTheta + k * Math.PI - Phase) / Omega;
            if (x > lo && x < hi)
                poles.Add(x);
        }

        poles.Sort();
        return poles;
    }

    private double ClampCentre => IsTrigKind ? K + Baseline : K;

    private double ClampLimit => PoleClampFactor * Math.Max(1, Math.Max(Math.Abs(A), Math.Abs(Amp)));

    private bool WithinClamp(double x)
    {
        var y = EvaluateY(x);
        return double.IsFinite(y) && Math.Abs(y - ClampCentre) <= ClampLimit;
    }

    private bool AtClamp((double X, double Y) p, int side) =>
        side * (p.Y - ClampCentre) >= ClampLimit * 0.999;

    private bool AtClamp((double X, double Y) p) => AtClamp(p, 1) || AtClamp(p, -1);

    /// <summary>
    /// Cuts an interval's pole ends (and any end where the curve is undefined) to where the curve
    /// leaves the clamp band; false when none of it is inside.
    /// </summary>
    private bool TryTrim(double a, double b, bool poleAtA, bool poleAtB, out double from, out double to)
    {
        from = a;
        to = b;
        var inner = double.NaN;
        // The middle is inside for every kind's branch; the other probes cover very steep ones.
        for (var i = 0; i <= 16 && double.IsNaN(inner); i++)
        {
            var probe = a + (b - a) * (i == 0 ? 0.5 : i / 17.0);
            if (WithinClamp(probe))
                inner = probe;
        }

        if (double.IsNaN(inner))
            return false;
        if (poleAtA ? !WithinClamp(a) : !double.IsFinite(EvaluateY(a)))
            from = Bisect(inner, a);
        if (poleAtB ? !WithinClamp(b) : !double.IsFinite(EvaluateY(b)))
            to = Bisect(inner, b);
        return to > from;
    }

    private double Bisect(double good, double bad)
    {
        for (var i = 0; i < 80; i++)
        {
            var m = (good + bad) / 2;
            if (m == good || m == bad)
                break;
            if (WithinClamp(m))
                good = m;
            else
                bad = m;
        }

        return good;
    }
}
