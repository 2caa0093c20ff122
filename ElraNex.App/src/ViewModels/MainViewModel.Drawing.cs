/*
 * Handles dragging the control handles of drawn curves, and inserting preset shapes into the
 * drawing. When a handle moves, TryReshapeCurveFromControls finds the curve. Logarithm,
 * exponential and hyperbola curves go to their own reshapers. Other kinds are rebuilt through
 * GeometryCurveFitter, and their handles are then snapped back onto the result. Every reshape path
 * replaces the curve in _drawCurves through KeepCurveGroup, rewrites the handle points in
 * _drawPoints, and ends with RefreshIntersectionPoints so intersections follow the new geometry.
 * InsertDrawShape adds a default shape variant that does not coincide with any existing curve,
 * then adds its control points and updates selection, status text and command states.
 */
using ElraNex.App.Localization;
using ElraNex.Core.Plotting;
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    private void TryReshapeCurveFromControls(Guid curveId, GeometryPointRole movedRole)
    {
        // A negative index means no curve has this id, so the drag changes nothing.
        var index = FindCurveIndexById(curveId);
        if (index < 0) return;

        var kind = _drawCurves[index].Kind;

        if (kind == GeometryCurveKind.Logarithm)
        {
            ReshapeLogarithmFromHandle(index, movedRole);
            return;
        }

        if (kind == GeometryCurveKind.Exponential)
        {
            ReshapeExponentialFromHandle(index, movedRole);
            return;
        }

        if (kind == GeometryCurveKind.Hyperbola)
        {
            ReshapeHyperbolaFromHandle(index, movedRole);
            return;
        }

        // Collects the handles attached to this curve by role; if two points share a role, the
        // later one in _drawPoints wins.
        GeometryPoint? m1 = null, m2 = null, m3 = null;
        foreach (var p in _drawPoints)
        {
            if (p.AttachedCurveId != curveId) continue;
            switch (p.Role)
            {
                case GeometryPointRole.ControlM1: m1 = p; break;
                case GeometryPointRole.ControlM2: m2 = p; break;
                case GeometryPointRole.ControlM3: m3 = p; break;
            }
        }
        // M2 and M3 are required for the rebuild, while M1 is optional and is passed as null to
        // TryRebuildFromControls when absent.
        if (m2 is null || m3 is null) return;

        // A role other than M1–M3 leaves moved null, which sends parabolas and sinusoids down the
        // generic rebuild path.
        GeometryPoint? moved = movedRole switch
        {
            GeometryPointRole.ControlM1 => m1,
            GeometryPointRole.ControlM2 => m2,
            GeometryPointRole.ControlM3 => m3,
            _ => null,
        };
        GeometryFittedCurve? rebuilt;
        // Parabolas and sinusoids are rebuilt from the existing curve plus the single moved
        // handle, rather than from all three handles.
        if (kind == GeometryCurveKind.Parabola
            && moved != null)
        {
            rebuilt = GeometryCurveFitter.RebuildParabolaFromHandle(_drawCurves[index], movedRole, (moved.Value.X, moved.Value.Y));
        }
        else if (kind == GeometryCurveKind.Sinusoid
                 && moved != null)
        {
            rebuilt = GeometryCurveFitter.RebuildSinusoidFromHandle(_drawCurves[index], movedRole, (moved.Value.X, moved.Value.Y));
        }
        else
        {
            rebuilt = GeometryCurveFitter.TryRebuildFromControls(
                curveId, kind,
                m1 is null ? null : (m1.Value.X, m1.Value.Y),
                (m2.Value.X, m2.Value.Y),
                (m3.Value.X, m3.Value.Y),
                movedRole);
        }
        // A null rebuild leaves both the curve and its handles exactly as they were.
        if (rebuilt is null) return;

        _drawCurves[index] = KeepCurveGroup(index, rebuilt);

        // Every control point of the curve, including the dragged one, is moved onto the rebuilt
        // geometry, so the handles always sit where the curve puts them.
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            var p = _drawPoints[i];
            if (p.AttachedCurveId != curveId) continue;
            if (!p.IsCurveControl) continue;
            _drawPoints[i] = SnapControlPoint(p, rebuilt);
        }
        RefreshIntersectionPoints();
    }

    private void ReshapeExponentialFromHandle(int curveIndex, GeometryPointRole movedRole)
    {
        // Only M1 and M3 drive an exponential; dragging any other role is ignored.
        if (movedRole != GeometryPointRole.ControlM1 && movedRole != GeometryPointRole.ControlM3)
            return;

        var curve = _drawCurves[curveIndex];
        var curvePts = _drawPoints.Where(p => p.AttachedCurveId == curve.Id && p.IsCurveControl).ToArray();
        // UpgradeCurveControls supplies an M1 and an M3 from the current points and the curve;
        // First throws if either role is missing from its result.
        var upgraded = GeometryCurveFitter.UpgradeCurveControls(curvePts, [curve]);
        var p1 = upgraded.First(p => p.Role == GeometryPointRole.ControlM1);
        var p2 = upgraded.First(p => p.Role == GeometryPointRole.ControlM3);
        // The dragged point's own position is preferred; the upgraded handle of that role is used
        // only when the curve has no such point yet.
        var moving = curvePts.Any(p => p.Role == movedRole)
            ? curvePts.First(p => p.Role == movedRole)
            : movedRole == GeometryPointRole.ControlM1 ? p1! : p2!;

        var reshaped = GeometryCurveFitter.RebuildExponentialFromHandle(
            curve, movedRole, (moving.X, moving.Y), (p1.X, p1.Y), (p2.X, p2.Y));
        _drawCurves[curveIndex] = KeepCurveGroup(curveIndex, reshaped.Curve);
        // Both handles are written from the reshape result and are created if absent, so the curve
        // ends with exactly the two handles the fitter chose.
        ApplyCurveHandle(curve.Id, GeometryPointRole.ControlM1, reshaped.P1);
        ApplyCurveHandle(curve.Id, GeometryPointRole.ControlM3, reshaped.P2);
        RefreshIntersectionPoints();
    }

    private void ReshapeHyperbolaFromHandle(int curveIndex, GeometryPointRole movedRole)
    {
        // A hyperbola is reshaped only through its M1 handle.
        if (movedRole != GeometryPointRole.ControlM1)
            return;

        var curve = _drawCurves[curveIndex];
        var curvePts = _drawPoints.Where(p => p.AttachedCurveId == curve.Id && p.IsCurveControl).ToArray();
        var m1 = curvePts.FirstOrDefault(p => p.Role == GeometryPointRole.ControlM1);
        // GeometryPoint is a value type, so FirstOrDefault cannot signal absence; this Any check
        // is what stops a missing M1 from being read as a default point.
        if (!curvePts.Any(p => p.Role == GeometryPointRole.ControlM1))
            return;

        // The curve's default hyperbola point is handed to the rebuild as a fallback.
        var fallback = GeometryCurveFitter.DefaultHyperbolaPoint(curve);
        var updated = GeometryCurveFitter.RebuildHyperbolaFromHandle(
            curve,
            (m1.X, m1.Y),
            fallback);
        _drawCurves[curveIndex] = KeepCurveGroup(curveIndex, updated.Curve);
        ApplyCurveHandle(curve.Id, GeometryPointRole.ControlM1, updated.P);
        RefreshIntersectionPoints();
    }

    /// <summary>Sposta la maniglia della curva con il ruolo dato nella posizione indicata, creandola se manca.</summary>
    private void ApplyCurveHandle(Guid curveId, GeometryPointRole role, (double X, double Y) at)
    {
        // Only the first matching handle is moved; any later duplicates with the same role stay
        // where they are.
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            var p = _drawPoints[i];
            if (p.AttachedCurveId != curveId || !p.IsCurveControl || p.Role != role) continue;
            _drawPoints[i] = p with { X = at.X, Y = at.Y };
            return;
        }

        // No handle of this role exists, so one is created with an empty label.
        AddRealDrawPoint(new GeometryPoint(at.X, at.Y, string.Empty, curveId, role));
    }

    private void ReshapeLogarithmFromHandle(int curveIndex, GeometryPointRole movedRole)
    {
        if (movedRole != GeometryPointRole.ControlM1 && movedRole != GeometryPointRole.ControlM3)
            return;

        var curve = _drawCurves[curveIndex];
        var curvePts = _drawPoints.Where(p => p.AttachedCurveId == curve.Id && p.IsCurveControl).ToArray();

        // Same flow as the exponential reshape, but the controls are upgraded with
        // UpgradeLogarithmControls.
        var upgraded = GeometryCurveFitter.UpgradeLogarithmControls(curvePts, [curve]);
        var m1 = upgraded.First(p => p.Role == GeometryPointRole.ControlM1);
        var m3 = upgraded.First(p => p.Role == GeometryPointRole.ControlM3);

        var moving = curvePts.Any(p => p.Role == movedRole)
            ? curvePts.First(p => p.Role == movedRole)
            : movedRole == GeometryPointRole.ControlM1 ? m1! : m3!;

        var reshaped = GeometryCurveFitter.RebuildLogarithmFromHandle(
            curve, movedRole, (moving.X, moving.Y), (m1.X, m1.Y), (m3.X, m3.Y));

        _drawCurves[curveIndex] = KeepCurveGroup(curveIndex, reshaped.Curve);

        // has1 and has3 record whether any M1 or M3 handle was found. Unlike ApplyCurveHandle,
        // every matching handle is moved, and a missing role is added after the loop.
        var has1 = false;
        var has3 = false;
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            var p = _drawPoints[i];
            if (p.AttachedCurveId != curve.Id || !p.IsCurveControl) continue;
            if (p.Role == GeometryPointRole.ControlM1)
            {
                _drawPoints[i] = p with { X = reshaped.P1.X, Y = reshaped.P1.Y };
                has1 = true;
            }
            else if (p.Role == GeometryPointRole.ControlM3)
            {
                _drawPoints[i] = p with { X = reshaped.P2.X, Y = reshaped.P2.Y };
                has3 = true;
            }
        }

        if (!has1)
            AddRealDrawPoint(new GeometryPoint(reshaped.P1.X, reshaped.P1.Y, string.Empty, curve.Id, GeometryPointRole.ControlM1));
        if (!has3)
            AddRealDrawPoint(new GeometryPoint(reshaped.P2.X, reshaped.P2.Y, string.Empty, curve.Id, GeometryPointRole.ControlM3));

        RefreshIntersectionPoints();
    }

    private static GeometryPoint SnapControlPoint(GeometryPoint p, GeometryFittedCurve curve)
    {
        // Closed curves put M1 at the centre, M3 at the end of the x radius and M2 at the end of
        // the y radius; for example H=1, K=2, Rx=3, Ry=1 gives M1 (1,2), M3 (4,2) and M2 (1,3).
        if (curve.IsClosed)
        {
            return p.Role switch
            {
                GeometryPointRole.ControlM1 => p with { X = curve.H, Y = curve.K },
                GeometryPointRole.ControlM3 => p with { X = curve.H + curve.Rx, Y = curve.K },
                GeometryPointRole.ControlM2 => p with { X = curve.H, Y = curve.K + curve.Ry },
                _ => p,
            };
        }

        switch (p.Role)
        {
            // For open curves, M1 goes to the sinusoid amplitude tip, to the exponential's mid
            // snap, or to the hyperbola's y at its current x; otherwise it goes to the vertex if
            // there is one, and if not it stays unchanged.
            case GeometryPointRole.ControlM1:
                if (curve.Kind == GeometryCurveKind.Sinusoid
                    && curve.AmplitudeTip is { } ampTip)
                    return p with { X = ampTip.X, Y = ampTip.Y };
                if (curve.Kind == GeometryCurveKind.Exponential)
                    return SnapOpenCurveMid(p, curve);
                if (curve.Kind == GeometryCurveKind.Hyperbola)
                    return p with { Y = curve.EvaluateY(p.X) };
                if (curve.Vertex is { } v) return p with { X = v.X, Y = v.Y };
                break;
            // M2 and M3 are pinned to the curve's endpoints at XMin and XMax.
            case GeometryPointRole.ControlM2:
                return p with { X = curve.XMin, Y = curve.EvaluateY(curve.XMin) };
            case GeometryPointRole.ControlM3:
                return p with { X = curve.XMax, Y = curve.EvaluateY(curve.XMax) };
        }

        return p;
    }

    /// <summary>Riporta M1 sulla curva; se è troppo vicino agli estremi lo sposta al centro dell’intervallo.</summary>
    private static GeometryPoint SnapOpenCurveMid(GeometryPoint p, GeometryFittedCurve curve)
    {
        var m1x = p.X;
        // The inset is 2% of the x range, with a floor of 1e-6. For example, with XMin=-5 and
        // XMax=5 the inset is 0.2, so an M1 at x=4.9 (≥4.8) is moved to x=0.
        var insetWorld = Math.Max(1e-6, (curve.XMax - curve.XMin) * 0.02);
        if (m1x <= curve.XMin + insetWorld || m1x >= curve.XMax - insetWorld)
            m1x = (curve.XMin + curve.XMax) * 0.5;

        return p with
        {
            X = m1x,
            Y = curve.EvaluateY(m1x),
        };
    }

    /// <summary>
    /// Exposed as a generated relay command. The shape name is parsed case-insensitively, and an
    /// unknown name does nothing.
    /// </summary>
    [RelayCommand]
    private void InsertDrawShape(string kindName)
    {
        if (!Enum.TryParse(kindName, ignoreCase: true, out GeometryCurveKind kind)) return;

        // Switches into draw mode only when neither draw mode nor the draw panel is already
        // active.
        if (!IsDrawMode && !IsDrawPanelOpen)
            SelectDrawMode();

        DrawTool = DrawTool.Select;
        CancelPendingFreehand();
        DiscardOpenEndpoint();
        // The undo snapshot is taken before the curve is added, so one undo removes the inserted
        // shape.
        PushDrawUndo();
        var curve = PickNonOverlappingDrawShape(kind, _drawCurves);
        _drawCurves.Add(curve);

        foreach (var cp in GeometryCurveFitter.CreateControlPoints(curve))
            AddRealDrawPoint(cp);

        RefreshIntersectionPoints();
        ClearDrawPointSelection();
        ClearDrawCurveSelection();
        ClearDrawEdgeSelection();
        SyncSelectedPointLabelUi();
        // The status messages and command notifications reflect the new curve and the cleared
        // selection.
        DrawStatus = Localizer.Tf("Draw.ShapeInserted", Localizer.T(ShapeNameKey(kind)));
        StatusText = Localizer.T("Msg.Forma_inserita_sposta_i_punti");
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    /// <summary>Sceglie la prima variante della forma che non coincide con nessuna curva già presente.</summary>
    internal static GeometryFittedCurve PickNonOverlappingDrawShape(
        GeometryCurveKind kind,
        IReadOnlyList<GeometryFittedCurve> existing)
    {
        // Exponential, logarithm and hyperbola variants are tried from 0. Other kinds start at the
        // current curve count, so with three curves a parabola first tries variant 3.
        var startOrdinal = kind is GeometryCurveKind.Exponential or GeometryCurveKind.Logarithm or GeometryCurveKind.Hyperbola
            ? 0
            : existing.Count;

        var curve = GeometryCurveFitter.CreateDefault(kind);
        // Up to 500 variants are tried; if all of them coincide with existing curves, the last one
        // tried is returned anyway.
        for (var n = startOrdinal; n < startOrdinal + 500; n++)
        {
            curve = DrawShapeVariant(kind, n);
            // Copies the curve into a local so the lambda captures this iteration's value.
            var c = curve;
            if (!existing.Any(e => CurvesCoincide(e, c)))
                return curve;
        }

        return curve;
    }

    /// <summary>Variante n-esima della forma predefinita; n = 0 restituisce la forma base.</summary>
    private static GeometryFittedCurve DrawShapeVariant(GeometryCurveKind kind, int n)
    {
        var baseCurve = GeometryCurveFitter.CreateDefault(kind);
        if (n <= 0)
            return baseCurve;

        // A logarithm variant raises K by n.
        if (kind == GeometryCurveKind.Logarithm)
        {
            return GeometryFittedCurve.CreateLogarithm(
                baseCurve.A,
                baseCurve.H,
                baseCurve.K + n,
                baseCurve.XMin,
                baseCurve.XMax,
                logSign: baseCurve.LogSign);
        }

        // An exponential variant scales A by n+1.
        if (kind == GeometryCurveKind.Exponential)
        {
            return GeometryFittedCurve.CreateExponential(
                baseCurve.A * (n + 1),
                baseCurve.M,
                baseCurve.H,
                baseCurve.K,
                baseCurve.XMin,
                baseCurve.XMax);
        }

        if (kind == GeometryCurveKind.Hyperbola)
        {
            // A hyperbola variant is fitted through a point chosen from n: n=1 gives k=1 and side
            // -1, so the point is (-1, 1); n=2 gives (√2, √2); n=3 gives (-√2, √2).
            var k = n / 2 + 1;
            var side = n % 2 == 1 ? -k : k;
            var m0 = Math.Sqrt(k);
            var mNeg = side < 0 ? -m0 : m0;
            return GeometryCurveFitter.FitHyperbolaThroughPoint(Guid.NewGuid(), 0, 0, (mNeg, m0));
        }

        // Other kinds are translated on a grid of five columns 1.75 apart, with each row 1.75
        // lower. For example, n=7 gives column 2 and row 1, so dx=3.5 and dy=-1.75; for n=25 (row
        // 5, column 0) dx also gains 0.5.
        var column = n % 5;
        var row = n / 5;
        var dx = column * 1.75;
        var dy = -row * 1.75;
        if (column == 0 && row > 0 && row % 5 == 0)
            dx += 0.5 * (row / 5);

        return baseCurve.Translate(dx, dy);
    }

    private static bool CurvesCoincide(GeometryFittedCurve a, GeometryFittedCurve b)
    {
        // Uses a relative tolerance of 1e-6 times max(1, |x|+|y|). For example, 1000 and 1000.001
        // compare equal because the allowed gap is 0.002.
        static bool Eq(double x, double y) =>
            Math.Abs(x - y) <= 1e-6 * Math.Max(1, Math.Abs(x) + Math.Abs(y));

        // XMin and XMax are not compared, so the same curve over a different x range still counts
        // as coinciding.
        return a.Kind == b.Kind
               && Eq(a.A, b.A) && Eq(a.H, b.H) && Eq(a.K, b.K)
               && Eq(a.M, b.M) && Eq(a.Q, b.Q)
               && Eq(a.Rx, b.Rx) && Eq(a.Ry, b.Ry)
               && Eq(a.Omega, b.Omega) && Eq(a.Phase, b.Phase)
               && Eq(a.Amp, b.Amp) && Eq(a.Baseline, b.Baseline);
    }

    /// <summary>
    /// Maps each shape kind to its localization key; any kind not listed falls back to the line
    /// key.
    /// </summary>
    private static string ShapeNameKey(GeometryCurveKind kind) => kind switch
    {
        GeometryCurveKind.Line => "Draw.Shape.Line",
        GeometryCurveKind.Parabola => "Draw.Shape.Parabola",
        GeometryCurveKind.Circle => "Draw.Shape.Circle",
        GeometryCurveKind.Ellipse => "Draw.Shape.Ellipse",
        GeometryCurveKind.Sinusoid => "Draw.Shape.Sinusoid",
        GeometryCurveKind.Tangent => "Draw.Shape.Tangent",
        GeometryCurveKind.Exponential => "Draw.Shape.Exponential",
        GeometryCurveKind.Logarithm => "Draw.Shape.Logarithm",
        GeometryCurveKind.Hyperbola => "Draw.Shape.Hyperbola",
        GeometryCurveKind.Cubic => "Draw.Shape.Cubic",
        _ => "Draw.Shape.Line",
    };
}
