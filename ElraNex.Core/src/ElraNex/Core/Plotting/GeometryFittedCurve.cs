namespace ElraNex.Core.Plotting;

/// <summary>
/// A curve of one of the <see cref="GeometryCurveKind"/> families over the x-domain XMin..XMax.
/// Every kind is placed by (H, K): it is drawn as y = f(x − H) + K, a closed kind is centred on
/// (H, K) with radii Rx and Ry, and a vertical line stands at x = H. The other parameters (A, M, Q,
/// Omega, Phase, Amp, Baseline) shape f; a logarithm keeps its branch sign in M. This file holds the
/// data and the copies; GeometryFittedCurve.Math.cs evaluates, samples and measures the curve.
/// </summary>
public sealed partial record GeometryFittedCurve(
    Guid Id,
    GeometryCurveKind Kind,
    double XMin,
    double XMax,
    double A,
    double H,
    double K,
    double M,
    double Q,
    double Rx,
    double Ry,
    double Omega,
    double Phase,
    double Amp,
    double Baseline,
    GeometryStrokeStyle StrokeStyle = default,
    bool Locked = false,
    Guid? GroupId = null,
    string? Label = null,
    GeometryLabelOffset? LabelOffset = null)
{
    public bool HasCustomLabelOffset => LabelOffset is not null;

    /// <summary>+1 for the branch right of the asymptote x = H, −1 for the mirrored one on the left.</summary>
    public int LogSign => M < 0 ? -1 : 1;

    public static GeometryFittedCurve From(
        Guid id,
        GeometryCurveKind kind,
        double xMin,
        double xMax,
        double a,
        double h,
        double k,
        double m,
        double q,
        double rx,
        double ry,
        double omega,
        double phase,
        double amp,
        double baseline,
        GeometryStrokeStyle style,
        bool locked,
        Guid? groupId,
        string? label,
        GeometryLabelOffset? labelOffset) =>
        new(id, kind, xMin, xMax, a, h, k, m, q, rx, ry, omega, phase, amp, baseline, style, locked, groupId, label, labelOffset);

    /// <summary>Moves the whole curve, its domain included; the shape parameters stay.</summary>
    public GeometryFittedCurve Translate(double dx, double dy) =>
        this with { H = H + dx, K = K + dy, XMin = XMin + dx, XMax = XMax + dx };

    public GeometryFittedCurve WithGroup(Guid? groupId) => this with { GroupId = groupId };

    public GeometryFittedCurve WithLabel(string? label, GeometryLabelOffset? labelOffset) =>
        this with { Label = label, LabelOffset = labelOffset };

    public GeometryFittedCurve WithLocked(bool locked) => this with { Locked = locked };

    public GeometryFittedCurve WithStrokeStyle(GeometryStrokeStyle style) => this with { StrokeStyle = style };
}
