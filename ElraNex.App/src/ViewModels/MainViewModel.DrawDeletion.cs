/*
 * Deletes the selected item on the drawing canvas (a curve, a freehand stroke, a standalone point,
 * or a segment or vector), then cleans up the points, angles and intersections that depended on
 * it. The file also holds helpers that manage the point list, find nearby points and curves, and
 * move a point while updating what depends on it. Commands go through a Try method first, which
 * checks draw mode, area or multi selection and locks and sets status text. That method then calls
 * a Now method, which pushes an undo snapshot before changing anything, removes the item, runs the
 * cleanup, publishes the scene and refreshes command availability. All of this works on the shared
 * _drawCurves, _drawStrokes, _drawPoints, _drawSegments and _drawVectors lists and on the
 * selected-index properties, so index bookkeeping after each removal matters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Persistence;
using ElraNex.Core.Plotting;
using SkiaSharp;

namespace ElraNex.App.ViewModels;

/// <summary>
/// Main window view model.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The generated DeleteSelectedDrawCurveCommand discards the bool result; its enabled state
    /// comes from CanDeleteSelectedDrawCurve and is re-evaluated in FinishCurveRemoved.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSelectedDrawCurve))]
    private void DeleteSelectedDrawCurve() => TryDeleteSelectedDrawCurve();

    /// <summary>
    /// Follows the same order as TryDeleteSelectedDrawCurve: area or multi selection, then a
    /// selected stroke, then the selected curve. A locked stroke or curve disables the command
    /// here, while the Try method reports it with a status message instead.
    /// </summary>
    private bool CanDeleteSelectedDrawCurve()
    {
        // Area or multi selection enables the command without any lock check; the actual deletion
        // is handed to TryDeleteAllAreaSelected.
        if (HasAnyDrawAreaSelection || HasDrawMultiSelection)
        {
            return true;
        }

        if (HasDrawSelectedStroke)
        {
            return DrawSelectedStrokeIndex is { } stroke &&
                stroke >= 0 && stroke < _drawStrokes.Count && !_drawStrokes[stroke].Locked;
        }

        // A selected point that is an intersection, a line endpoint or part of a curve refuses
        // curve deletion; a standalone selected point does not.
        if (!HasDrawSelectedCurve || CurveDeleteBlockedBySelectedPoint())
        {
            return false;
        }

        // The index can come from the point selection when no curve is selected, and it is -1 when
        // nothing resolves, hence the bounds check.
        var curveIndex = ResolveSelectedCurveIndex();
        return curveIndex >= 0 && curveIndex < _drawCurves.Count && !_drawCurves[curveIndex].Locked;
    }

    /// <summary>
    /// Returns true when the request was handled, including the locked cases where only the status
    /// texts change. Returns false when both draw mode and the panel are closed, when a
    /// non-standalone point is selected, or when no curve resolves.
    /// </summary>
    public bool TryDeleteSelectedDrawCurve()
    {
        if (!IsDrawMode && !IsDrawPanelOpen)
        {
            return false;
        }

        if (HasDrawMultiSelection || HasAnyDrawAreaSelection)
        {
            return TryDeleteAllAreaSelected();
        }

        if (HasDrawSelectedStroke)
        {
            if (DrawSelectedStrokeIndex is { } stroke &&
                stroke >= 0 && stroke < _drawStrokes.Count &&
                _drawStrokes[stroke].Locked)
            {
                StatusText = Localizer.T("Msg.Elemento_bloccato");
                DrawStatus = Localizer.T("Draw.LockedCannotDelete");
                // Nothing is removed here, but true is still returned.
                return true;
            }

            DeleteSelectedDrawStrokeNow();
            return true;
        }

        if (CurveDeleteBlockedBySelectedPoint())
        {
            return false;
        }

        var curveIndex = ResolveSelectedCurveIndex();
        if (curveIndex < 0 || curveIndex >= _drawCurves.Count)
        {
            if (IsDrawMode || IsDrawPanelOpen)
            {
                StatusText = Localizer.T("Msg.Nessuna_curva_selezionata");
                DrawStatus = Localizer.T("Draw.NoCurveSelected");
            }

            return false;
        }

        if (_drawCurves[curveIndex].Locked)
        {
            StatusText = Localizer.T("Msg.Elemento_bloccato");
            DrawStatus = Localizer.T("Draw.LockedCannotDelete");
            return true;
        }

        DeleteSelectedDrawCurveNow();
        return true;
    }

    /// <summary>
    /// Can be called without the mode check of the Try method, so it repeats the stroke,
    /// blocking-point, bounds and lock checks itself and returns silently when any of them fails.
    /// </summary>
    internal void DeleteSelectedDrawCurveNow()
    {
        if (HasDrawSelectedStroke)
        {
            DeleteSelectedDrawStrokeNow();
            return;
        }

        if (CurveDeleteBlockedBySelectedPoint())
        {
            return;
        }

        var curveIndex = ResolveSelectedCurveIndex();
        if (curveIndex < 0 || curveIndex >= _drawCurves.Count || _drawCurves[curveIndex].Locked)
        {
            return;
        }

        // The undo snapshot is taken only after every guard passes, so a refused delete leaves the
        // undo history unchanged.
        PushDrawUndo();
        RemoveDrawCurveAt(curveIndex);
        // Runs after RemoveDrawCurveAt has already dropped or reattached the curve's points and
        // refreshed intersections.
        PruneUnsupportedAngles();
        FinishCurveRemoved();
    }

    private void DeleteSelectedDrawStrokeNow()
    {
        // Guards every way the stroke index can be unusable: no stroke selected, a null index, out
        // of range, or locked.
        if (!HasDrawSelectedStroke ||
            DrawSelectedStrokeIndex is not { } strokeIndex ||
            strokeIndex < 0 || strokeIndex >= _drawStrokes.Count ||
            _drawStrokes[strokeIndex].Locked)
        {
            return;
        }

        PushDrawUndo();
        _drawStrokes.RemoveAt(strokeIndex);
        // After removal the stroke selection is set to -1, which fails the stroke >= 0 checks used
        // elsewhere in this file.
        DrawSelectedStrokeIndex = -1;
        ResetCurveDragState();
        // Shares the curve tail, so a deleted stroke reports the curve-deleted status messages.
        FinishCurveRemoved();
    }

    /// <summary>
    /// The Id is read before RemoveAt because the entry is gone afterwards.
    /// ReleaseOrDropCurvePoints runs after the removal, so its nearest-curve search can no longer
    /// reattach points to the deleted curve.
    /// </summary>
    private void RemoveDrawCurveAt(int curveIndex)
    {
        var removedId = _drawCurves[curveIndex].Id;
        _drawCurves.RemoveAt(curveIndex);
        ReleaseOrDropCurvePoints(removedId);
        // Intersections are refreshed only after both the curve list and its attached points have
        // been updated; the selections are cleared after that.
        RefreshIntersectionPoints();
        ClearDrawCurveSelection();
        ClearDrawPointSelection();
        SyncSelectedPointLabelUi();
        ResetCurveDragState();
    }

    /// <summary>
    /// Shared tail for curve and stroke removal. It republishes the scene, sets the status and
    /// re-raises availability for the commands and button properties that depend on what is left.
    /// </summary>
    private void FinishCurveRemoved()
    {
        PublishDrawScene();
        DrawStatus = Localizer.T("Draw.CurveDeleted");
        StatusText = Localizer.T("Msg.Curva_eliminata");
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawPointCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedDrawPoint))]
    private void DeleteSelectedDrawPoint() => TryDeleteSelectedDrawPoint();

    /// <summary>
    /// The point command's enabled state is tied to the same property that controls the
    /// delete-point button.
    /// </summary>
    private bool CanDeleteSelectedDrawPoint() => ShowDeleteDrawPointButton;

    /// <summary>
    /// Standalone means the point is not an intersection, not a line endpoint and not part of any
    /// curve; an empty or out-of-range selection counts as not standalone.
    /// </summary>
    private bool SelectedDrawPointIsStandalone()
    {
        if (DrawSelectedPointIndex is not { } index ||
            index < 0 || index >= _drawPoints.Count)
        {
            return false;
        }

        var point = _drawPoints[index];
        return !BelongsToLineOrCurve(point);
    }

    /// <summary>
    /// Intersection role and line endpoints are checked first; curve membership goes to
    /// IsPartOfDrawCurve.
    /// </summary>
    private bool BelongsToLineOrCurve(GeometryPoint point)
    {
        if (point.Role == GeometryPointRole.Intersection || IsLineEndpoint(point))
        {
            return true;
        }

        return IsPartOfDrawCurve(point);
    }

    /// <summary>
    /// True only when a point is selected and that point is not standalone.
    /// </summary>
    private bool CurveDeleteBlockedBySelectedPoint() =>
        HasDrawSelectedPoint && !SelectedDrawPointIsStandalone();

    /// <summary>
    /// False for a missing selection or for any out-of-range index; otherwise compares the point's
    /// AttachedCurveId with that curve's Id.
    /// </summary>
    private bool SelectedPointBelongsToCurve(int curveIndex)
    {
        if (DrawSelectedPointIndex is not { } pointIndex ||
            pointIndex < 0 || pointIndex >= _drawPoints.Count ||
            curveIndex < 0 || curveIndex >= _drawCurves.Count)
        {
            return false;
        }

        var curveId = _drawCurves[curveIndex].Id;
        return _drawPoints[pointIndex].AttachedCurveId == curveId;
    }

    /// <summary>
    /// Three tests in order: the curve-control flag, attachment to a curve that still exists (an Id
    /// of a removed curve does not count), and finally geometric distance within OnCurveTolerance
    /// to any curve, with 64 passed to DistanceTo.
    /// </summary>
    private bool IsPartOfDrawCurve(GeometryPoint point)
    {
        if (point.IsCurveControl)
        {
            return true;
        }

        if (point.AttachedCurveId is { } id &&
            FindCurveIndexById(id) >= 0)
        {
            return true;
        }

        foreach (var curve in _drawCurves)
        {
            if (curve.DistanceTo(point.X, point.Y, 64) <= OnCurveTolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike curve deletion, area or multi selection is checked before the draw-mode guard, so it
    /// proceeds even with draw mode and the panel closed. A non-standalone point returns false with
    /// no status message.
    /// </summary>
    public bool TryDeleteSelectedDrawPoint()
    {
        if (HasDrawMultiSelection || HasAnyDrawAreaSelection)
        {
            return TryDeleteAllAreaSelected();
        }

        if (!IsDrawMode && !IsDrawPanelOpen)
        {
            return false;
        }

        if (DrawSelectedPointIndex is not { } index ||
            index < 0 || index >= _drawPoints.Count)
        {
            return false;
        }

        if (!SelectedDrawPointIsStandalone())
        {
            return false;
        }

        if (_drawPoints[index].Locked)
        {
            StatusText = Localizer.T("Msg.Elemento_bloccato");
            DrawStatus = Localizer.T("Draw.LockedCannotDelete");
            return true;
        }

        DeleteSelectedDrawPointNow();
        return true;
    }

    /// <summary>
    /// Re-checks membership and lock directly, so calling it for a point on a line or curve is a
    /// no-op.
    /// </summary>
    internal void DeleteSelectedDrawPointNow()
    {
        if (DrawSelectedPointIndex is not { } index ||
            index < 0 || index >= _drawPoints.Count)
        {
            return;
        }

        var point = _drawPoints[index];
        if (BelongsToLineOrCurve(point) || point.Locked)
        {
            return;
        }

        PushDrawUndo();
        // If the pending draw start sits on the deleted point's coordinates, the pending state is
        // cleared and the open endpoint disarmed.
        if (_drawPending is { } pending && PointsEqual(pending.X, pending.Y, point.X, point.Y))
        {
            _drawPending = null;
            DisarmOpenEndpoint();
        }

        if (point.Role == GeometryPointRole.Intersection)
        {
            _hiddenIntersections.Add((point.X, point.Y));
        }

        // RemoveDrawPointAt already adjusts or clears the selection; the following clear drops the
        // selection in every case.
        RemoveDrawPointAt(index);
        ClearDrawPointSelection();
        PublishDrawScene();
        DrawStatus = Localizer.T("Draw.PointDeleted");
        StatusText = Localizer.T("Msg.Punto_eliminato");
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawPointCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Handles a selected segment or vector. A lock on either one reports handled with status
    /// messages; both indices are checked independently before deletion.
    /// </summary>
    public bool TryDeleteSelectedDrawEdge()
    {
        if (HasDrawMultiSelection || HasAnyDrawAreaSelection)
        {
            return TryDeleteAllAreaSelected();
        }

        if (!IsDrawMode && !IsDrawPanelOpen)
        {
            return false;
        }

        if (!HasDrawSelectedEdge)
        {
            return false;
        }

        if (DrawSelectedSegmentIndex is { } segIndex &&
            segIndex >= 0 && segIndex < _drawSegments.Count &&
            _drawSegments[segIndex].Locked)
        {
            StatusText = Localizer.T("Msg.Elemento_bloccato");
            DrawStatus = Localizer.T("Draw.LockedCannotDelete");
            return true;
        }

        if (DrawSelectedVectorIndex is { } vecIndex &&
            vecIndex >= 0 && vecIndex < _drawVectors.Count &&
            _drawVectors[vecIndex].Locked)
        {
            StatusText = Localizer.T("Msg.Elemento_bloccato");
            DrawStatus = Localizer.T("Draw.LockedCannotDelete");
            return true;
        }

        DeleteSelectedDrawEdgeNow();
        return true;
    }

    /// <summary>
    /// When both a vector and a segment index are valid, the vector wins. The endpoints are
    /// captured before removal so that points left only at those coordinates can be dropped
    /// afterwards.
    /// </summary>
    internal void DeleteSelectedDrawEdgeNow()
    {
        double x1;
        double y1;
        double x2;
        double y2;

        if (DrawSelectedVectorIndex is { } vecIdx &&
            vecIdx >= 0 && vecIdx < _drawVectors.Count)
        {
            var vector = _drawVectors[vecIdx];
            if (vector.Locked)
            {
                return;
            }

            x1 = vector.X1;
            y1 = vector.Y1;
            x2 = vector.X2;
            y2 = vector.Y2;

            PushDrawUndo();
            _drawVectors.RemoveAt(vecIdx);
            DrawStatus = Localizer.T("Draw.VectorDeleted");
            StatusText = Localizer.T("Msg.Vettore_eliminato");
        }
        else if (DrawSelectedSegmentIndex is { } segIndex &&
            segIndex >= 0 && segIndex < _drawSegments.Count)
        {
            var segment = _drawSegments[segIndex];
            if (segment.Locked)
            {
                return;
            }

            x1 = segment.X1;
            y1 = segment.Y1;
            x2 = segment.X2;
            y2 = segment.Y2;

            PushDrawUndo();
            // The Infinite flag is read before RemoveAt so the status can say line or segment.
            var segInfinite = segment.Infinite;
            _drawSegments.RemoveAt(segIndex);
            DrawStatus = Localizer.T(segInfinite ? "Draw.InfiniteLineDeleted" : "Draw.SegmentDeleted");
            StatusText = Localizer.T(segInfinite ? "Msg.Retta_eliminata" : "Msg.Segmento_eliminato");
        }
        else
        {
            return;
        }

        // Each endpoint is handled separately. Because the edge is already removed, only other
        // segments or vectors sharing the coordinate keep its points alive.
        RemoveExclusiveEndpoints(x1, y1);
        RemoveExclusiveEndpoints(x2, y2);
        PruneBrokenPolygons();
        ClearDrawEdgeSelection();
        PruneUnsupportedAngles();
        // Intersections are recomputed after edges, polygons, endpoint points and angles are
        // settled, and just before publishing.
        RefreshIntersectionPoints();
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
    }

    private bool IsInfiniteSegmentAt(int index)
    {
        return index >= 0 && index < _drawSegments.Count && _drawSegments[index].Infinite;
    }

    /// <summary>
    /// Example: with moved true and an infinite segment, the key is "Draw.InfiniteLineMoved". An
    /// out-of-range index counts as finite.
    /// </summary>
    private string SegmentStatusKey(int index, bool moved = false)
    {
        var infinite = IsInfiniteSegmentAt(index);
        return moved
            ? (infinite ? "Draw.InfiniteLineMoved" : "Draw.SegmentMoved")
            : (infinite ? "Draw.InfiniteLineSelected" : "Draw.SegmentSelected");
    }

    /// <summary>
    /// Chooses keys the same way as SegmentStatusKey; when moved is false, the segment or line
    /// drag-prompt message keys are returned.
    /// </summary>
    private string SegmentMsgKey(int index, bool moved = false)
    {
        var infinite = IsInfiniteSegmentAt(index);
        return moved
            ? (infinite ? "Msg.Retta_spostata" : "Msg.Segmento_spostato")
            : (infinite ? "Msg.Trascina_la_retta" : "Msg.Trascina_il_segmento");
    }

    /// <summary>
    /// Walks backward so RemoveDrawPointAt shifting later entries never skips a point. Control and
    /// intersection points of the removed curve are dropped. Other points become vertices: they are
    /// reattached to the nearest remaining curve within OnCurveTolerance, kept unattached if they
    /// sit on a segment or vector endpoint, and removed otherwise.
    /// </summary>
    private void ReleaseOrDropCurvePoints(Guid curveId)
    {
        for (var index = _drawPoints.Count - 1; index >= 0; index--)
        {
            var point = _drawPoints[index];
            if (point.AttachedCurveId != curveId)
            {
                continue;
            }

            if (point.IsCurveControl || point.Role == GeometryPointRole.Intersection)
            {
                RemoveDrawPointAt(index);
                continue;
            }

            var onAnyCurve = FindNearestCurveId(point.X, point.Y, OnCurveTolerance);
            if (onAnyCurve is { } ownerId)
            {
                _drawPoints[index] = point with
                {
                    AttachedCurveId = ownerId,
                    Role = GeometryPointRole.Vertex
                };
            }
            else if (IsEdgeEndpointCoordinate(point.X, point.Y))
            {
                _drawPoints[index] = point with
                {
                    AttachedCurveId = null,
                    Role = GeometryPointRole.Vertex
                };
            }
            else
            {
                RemoveDrawPointAt(index);
            }
        }
    }

    /// <summary>Removes points left at a deleted edge's endpoint when no other edge or curve uses that coordinate.</summary>
    private void RemoveExclusiveEndpoints(double x, double y)
    {
        // A coordinate still used by any remaining segment or vector keeps all its points.
        if (IsEdgeEndpointCoordinate(x, y))
        {
            return;
        }

        // Reverse iteration keeps indices valid while removing.
        for (var index = _drawPoints.Count - 1; index >= 0; index--)
        {
            var point = _drawPoints[index];
            if (!PointsEqual(point.X, point.Y, x, y))
            {
                continue;
            }

            // Intersection points at the coordinate are not removed by this method.
            if (point.Role == GeometryPointRole.Intersection)
            {
                continue;
            }

            // Curve controls and points still on or attached to a remaining curve survive; only
            // points left without an owner are removed.
            if (point.IsCurveControl || BelongsToRemainingCurve(point))
            {
                continue;
            }

            RemoveDrawPointAt(index);
        }
    }

    /// <summary>
    /// Same tests as IsPartOfDrawCurve, except that an intersection attached to an existing curve
    /// does not qualify by attachment alone; it can still qualify by distance.
    /// </summary>
    private bool BelongsToRemainingCurve(GeometryPoint point)
    {
        if (point.AttachedCurveId is { } id && FindCurveIndexById(id) >= 0 &&
            point.Role != GeometryPointRole.Intersection)
        {
            return true;
        }

        foreach (var curve in _drawCurves)
        {
            if (curve.DistanceTo(point.X, point.Y, 64) <= OnCurveTolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Copies the group id, label and label offset from the curve currently at curveIndex onto its
    /// replacement.
    /// </summary>
    private GeometryFittedCurve KeepCurveGroup(int curveIndex, GeometryFittedCurve next)
    {
        var previous = _drawCurves[curveIndex];
        return next.WithGroup(previous.GroupId).WithLabel(previous.Label, previous.LabelOffset);
    }

    /// <summary>
    /// Keeps DrawSelectedPointIndex on the same point. Removing the selected point clears the
    /// selection; removing an earlier one shifts it, so a selection of 5 becomes 4 after removing
    /// index 2.
    /// </summary>
    private void RemoveDrawPointAt(int index)
    {
        _drawPoints.RemoveAt(index);
        if (DrawSelectedPointIndex == index)
        {
            ClearDrawPointSelection();
            SyncSelectedPointLabelUi();
        }
        else if (DrawSelectedPointIndex is { } selected && selected > index)
        {
            DrawSelectedPointIndex = selected - 1;
        }
    }

    /// <summary>
    /// Compares both endpoints of every segment and vector with PointsEqual; vector endpoints count
    /// the same as segment endpoints.
    /// </summary>
    private bool IsEdgeEndpointCoordinate(double x, double y)
    {
        foreach (var segment in _drawSegments)
        {
            if (PointsEqual(segment.X1, segment.Y1, x, y) || PointsEqual(segment.X2, segment.Y2, x, y))
            {
                return true;
            }
        }

        foreach (var vector in _drawVectors)
        {
            if (PointsEqual(vector.X1, vector.Y1, x, y) || PointsEqual(vector.X2, vector.Y2, x, y))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finite and infinite lines never match. Endpoints may match in either order, so A→B equals
    /// B→A.
    /// </summary>
    private static bool SameSegment(GeometrySegment first, GeometrySegment second)
    {
        if (first.Infinite != second.Infinite)
        {
            return false;
        }

        var sameOrder = PointsEqual(first.X1, first.Y1, second.X1, second.Y1) &&
            PointsEqual(first.X2, first.Y2, second.X2, second.Y2);
        var reversed = PointsEqual(first.X1, first.Y1, second.X2, second.Y2) &&
            PointsEqual(first.X2, first.Y2, second.X1, second.Y1);
        return sameOrder || reversed;
    }

    /// <summary>
    /// Unlike SameSegment, the order must match, so a reversed vector is not equal.
    /// </summary>
    private static bool SameVector(GeometryVector first, GeometryVector second)
    {
        return PointsEqual(first.X1, first.Y1, second.X1, second.Y1) &&
            PointsEqual(first.X2, first.Y2, second.X2, second.Y2);
    }

    /// <summary>
    /// Keeps the ordering rule that real points come before intersection points in _drawPoints. It
    /// rebuilds only when a real point appears after the first intersection: [R, I, R] is rebuilt,
    /// while [R, R, I, I] or a list with no intersections is left alone.
    /// </summary>
    private void PackRealPointsBeforeIntersections()
    {
        var separator = -1;
        for (var index = 0; index < _drawPoints.Count; index++)
        {
            if (_drawPoints[index].Role == GeometryPointRole.Intersection)
            {
                separator = index;
                break;
            }
        }

        if (separator < 0)
        {
            return;
        }

        for (var index = separator + 1; index < _drawPoints.Count; index++)
        {
            if (_drawPoints[index].Role != GeometryPointRole.Intersection)
            {
                RebuildPackedPoints();
                return;
            }
        }
    }

    /// <summary>
    /// Stable partition: each group keeps its relative order. The selected point is found again by
    /// value equality; if equal copies exist the first one wins, and if it is not found the
    /// selection becomes -1.
    /// </summary>
    private void RebuildPackedPoints()
    {
        GeometryPoint? chosen = null;
        if (DrawSelectedPointIndex is { } selectedIndex &&
            selectedIndex >= 0 && selectedIndex < _drawPoints.Count)
        {
            chosen = _drawPoints[selectedIndex];
        }

        var real = new List<GeometryPoint>();
        var ghosts = new List<GeometryPoint>();
        foreach (var point in _drawPoints)
        {
            if (point.Role == GeometryPointRole.Intersection)
            {
                ghosts.Add(point);
            }
            else
            {
                real.Add(point);
            }
        }

        _drawPoints.Clear();
        _drawPoints.AddRange(real);
        _drawPoints.AddRange(ghosts);

        if (chosen is { } found)
        {
            var restored = _drawPoints.FindIndex(point => point.Equals(found));
            DrawSelectedPointIndex = restored >= 0 ? restored : -1;
        }
    }

    /// <summary>
    /// Inserting before the first intersection keeps the real-before-intersection ordering; with no
    /// intersections the point is appended.
    /// </summary>
    private void AddRealDrawPoint(GeometryPoint point)
    {
        var firstGhost = _drawPoints.FindIndex(p => p.Role == GeometryPointRole.Intersection);
        if (firstGhost >= 0)
        {
            _drawPoints.Insert(firstGhost, point);
            return;
        }

        _drawPoints.Add(point);
    }

    /// <summary>
    /// Compares squared distances to avoid a square root; a point exactly at the tolerance counts
    /// as near.
    /// </summary>
    private bool HasDrawPointNear(double x, double y, double tolerance)
    {
        foreach (var point in _drawPoints)
        {
            var dx = point.X - x;
            var dy = point.Y - y;
            if ((dx * dx) + (dy * dy) <= tolerance * tolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Intersection distances are scaled by 0.82 before the tolerance and best-distance tests. A
    /// real point at 1.0 loses to an intersection at 1.1 (scaled to 0.902), and with tolerance 1.0
    /// an intersection at 1.2 (0.984) still matches. The strict &lt; keeps the earlier index on
    /// ties.
    /// </summary>
    private int FindDrawPointNear(double x, double y, double tolerancePlot)
    {
        var found = -1;
        var bestDistance = double.MaxValue;

        for (var index = 0; index < _drawPoints.Count; index++)
        {
            var point = _drawPoints[index];
            var dx = point.X - x;
            var dy = point.Y - y;
            var distance = Math.Sqrt((dx * dx) + (dy * dy));
            if (point.Role == GeometryPointRole.Intersection)
            {
                distance *= 0.82;
            }

            if (distance <= tolerancePlot && distance < bestDistance)
            {
                bestDistance = distance;
                found = index;
            }
        }

        return found;
    }

    /// <summary>
    /// Returns the closest curve within the inclusive tolerance, the earliest on ties, or -1.
    /// </summary>
    private int FindDrawCurveNear(double x, double y, double tolerancePlot)
    {
        var found = -1;
        var bestDistance = double.MaxValue;

        for (var index = 0; index < _drawCurves.Count; index++)
        {
            var distance = _drawCurves[index].DistanceTo(x, y, 64);
            if (distance <= tolerancePlot && distance < bestDistance)
            {
                bestDistance = distance;
                found = index;
            }
        }

        return found;
    }

    private Guid? FindNearestCurveId(double x, double y, double hitTolerance)
    {
        var index = FindDrawCurveNear(x, y, hitTolerance);
        return index >= 0 ? _drawCurves[index].Id : null;
    }

    /// <summary>
    /// Immobile points are ignored, and Origin points keep their Y so they move only horizontally.
    /// Segments, vectors, polygons and angles are updated by matching the old coordinates. For a
    /// curve control point the curve is then reshaped, unless the curve is locked; a Center point
    /// of a closed curve translates the whole shape instead.
    /// </summary>
    private void ApplyDrawPointPosition(int index, double newX, double newY)
    {
        var point = _drawPoints[index];
        if (IsDrawPointImmobile(index))
        {
            return;
        }

        var oldX = point.X;
        var oldY = point.Y;
        if (point.Role == GeometryPointRole.Origin)
        {
            newY = oldY;
        }

        // An unchanged position, including an Origin dragged only vertically, returns before any
        // dependants are touched.
        if (PointsEqual(oldX, oldY, newX, newY))
        {
            return;
        }

        // The point is stored first; the dependants are then located by the old coordinates.
        _drawPoints[index] = point with { X = newX, Y = newY };

        UpdateSegmentsForMovedPoint(oldX, oldY, newX, newY);
        UpdateVectorsForMovedPoint(oldX, oldY, newX, newY);
        UpdatePolygonsForMovedPoint(oldX, oldY, newX, newY);
        UpdateAnglesForMovedPoint(oldX, oldY, newX, newY);

        if (point.IsCurveControl && point.AttachedCurveId is { } curveId)
        {
            var curveIndex = FindCurveIndexById(curveId);
            if (curveIndex >= 0 && _drawCurves[curveIndex].Locked)
            {
                return;
            }

            if (curveIndex >= 0 && _drawCurves[curveIndex].IsClosed &&
                point.Role == GeometryPointRole.Center)
            {
                TranslateClosedShapeFromCenter(
                    curveIndex,
                    index,
                    newX - oldX,
                    newY - oldY);
                return;
            }

            TryReshapeCurveFromControls(curveId, point.Role);
        }
    }

    /// <summary>
    /// Translates the closed curve by the center's delta and moves every other mobile,
    /// non-intersection point attached to it by the same amount, updating each point's dependants.
    /// The center is skipped because the caller has already moved it, and deltas under 1e-15 count
    /// as no move.
    /// </summary>
    private void TranslateClosedShapeFromCenter(
        int curveIndex,
        int centerPointIndex,
        double dx,
        double dy)
    {
        if (Math.Abs(dx) < 1e-15 && Math.Abs(dy) < 1e-15)
        {
            return;
        }

        if (curveIndex >= 0 && curveIndex < _drawCurves.Count && _drawCurves[curveIndex].Locked)
        {
            return;
        }

        _drawCurves[curveIndex] = _drawCurves[curveIndex].Translate(dx, dy);
        var curveId = _drawCurves[curveIndex].Id;

        for (var index = 0; index < _drawPoints.Count; index++)
        {
            if (index == centerPointIndex)
            {
                continue;
            }

            var point = _drawPoints[index];
            if (point.AttachedCurveId != curveId ||
                point.Role == GeometryPointRole.Intersection ||
                IsDrawPointImmobile(index))
            {
                continue;
            }

            var oldX = point.X;
            var oldY = point.Y;
            var newX = point.X + dx;
            var newY = point.Y + dy;
            _drawPoints[index] = point with { X = newX, Y = newY };
            UpdateSegmentsForMovedPoint(oldX, oldY, newX, newY);
            UpdateVectorsForMovedPoint(oldX, oldY, newX, newY);
            UpdatePolygonsForMovedPoint(oldX, oldY, newX, newY);
            UpdateAnglesForMovedPoint(oldX, oldY, newX, newY);
        }

        // Intersections are refreshed once after all attached points have moved.
        RefreshIntersectionPoints();
    }

    /// <summary>
    /// Prefers the owner window's dialog, then the overlay host when overlay dialogs are enabled;
    /// returns null when neither is available.
    /// </summary>
    private async Task<bool?> ConfirmDrawActionAsync(string message, string? title = null)
    {
        title ??= Localizer.T("Dialog.Confirm");
        if (DialogOwner is not null)
        {
            return await ConfirmDialog.ShowYesNoAsync(DialogOwner, message, title, null, null, 380d);
        }

        if (AppHost.UsesOverlayDialogs && ModalHost is not null)
        {
            return await ConfirmDialog.ShowYesNoOverlayAsync(ModalHost, message, title, null, null, 380d);
        }

        return null;
    }

    /// <summary>
    /// An explicit curve selection wins; otherwise the curve attached to the selected point is
    /// used. The result is -1 when neither resolves, including a point with no attached curve or a
    /// removed one.
    /// </summary>
    private int ResolveSelectedCurveIndex()
    {
        if (DrawSelectedCurveIndex is { } curveIndex &&
            curveIndex >= 0 && curveIndex < _drawCurves.Count)
        {
            return curveIndex;
        }

        if (DrawSelectedPointIndex is { } pointIndex &&
            pointIndex >= 0 && pointIndex < _drawPoints.Count)
        {
            return FindCurveIndexById(_drawPoints[pointIndex].AttachedCurveId);
        }

        return -1;
    }

    /// <summary>
    /// Linear search by Id; a null Id or an Id with no match gives -1.
    /// </summary>
    private int FindCurveIndexById(Guid? curveId)
    {
        if (curveId is not { } id)
        {
            return -1;
        }

        for (var index = 0; index < _drawCurves.Count; index++)
        {
            if (_drawCurves[index].Id == id)
            {
                return index;
            }
        }

        return -1;
    }
}
