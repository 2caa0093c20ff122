/*
 * Handles group-level editing of the drawing: dragging a multi-selection, locking and unlocking
 * it, deleting it, and grouping or dividing the selected objects. A group drag works from baseline
 * snapshots held in lists that run parallel to index lists. Each move rewrites every object as its
 * baseline plus the offset from the drag origin, and CompleteGroupDrag nulls those lists to end
 * the drag. Grouping stamps a fresh Guid on the selected objects, and SelectedObjectGroupIds feeds
 * the checks that decide whether grouping or dividing is offered. Edits push an undo frame first
 * and discard it again when nothing actually changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    // ---------------------------------------------------------------------
    // Gruppo di selezione (drag a livello gruppo)
    // ---------------------------------------------------------------------

    private void DragGroupSelection(double x, double y)
    {
        // A null list means no group drag is in progress, since CompleteGroupDrag nulls all of
        // them, so the move is ignored.
        if (!_groupDragActive
            || _groupPointBaselines is null
            || _groupSegmentBaselines is null
            || _groupVectorBaselines is null
            || _groupCurveBaselines is null
            || _groupCurveAttachedBaselines is null
            || _groupStrokeBaselines is null
            || _groupAngleBaselines is null
            || _groupPointIndices is null
            || _groupSegmentIndices is null
            || _groupVectorIndices is null
            || _groupCurveIndices is null
            || _groupStrokeIndices is null
            || _groupAngleIndices is null)
        {
            return;
        }

        // A single locked member, or a point owned by a locked parent, freezes the whole
        // selection. The status message appears only once per drag because CompleteGroupDrag
        // clears _groupDragLockAnnounced.
        if (GroupDragIsBlockedByLock())
        {
            if (!_groupDragLockAnnounced)
            {
                _groupDragLockAnnounced = true;
                DrawStatus = Localizer.T("Draw.Locked");
                StatusText = Localizer.T("Msg.Elemento_bloccato");
            }

            return;
        }

        // The offset is measured from the drag origin, not from the previous move, and each object
        // is rebuilt from its baseline. Moving to origin+(5,3) and then to origin+(7,3) therefore
        // leaves an object at baseline+(7,3), not baseline+(12,6).
        var dx = x - _groupDragOriginX;
        var dy = y - _groupDragOriginY;

        EnsureGeometryMoveUndoPushed();
        // Records the ids of curves moved here so that points attached to them are not moved a
        // second time in the point loop below.
        var curveIdsProcessed = new HashSet<Guid>();

        // Baseline and index lists are paired by position. Entries whose stored index no longer
        // fits the live list are skipped rather than throwing.
        for (var g = 0; g < _groupCurveIndices.Count; g++)
        {
            var curveIndex = _groupCurveIndices[g];
            var baselineCurve = _groupCurveBaselines[g];
            if (baselineCurve.Locked || curveIndex < 0 || curveIndex >= _drawCurves.Count)
            {
                continue;
            }

            curveIdsProcessed.Add(baselineCurve.Id);
            // The attached-point baseline list may be shorter than the curve list; a missing entry
            // passes null to ApplyCurveTranslation.
            List<GeometryPoint>? attachedBaseline =
                _groupCurveAttachedBaselines is not null && g < _groupCurveAttachedBaselines.Count
                    ? _groupCurveAttachedBaselines[g]
                    : null;
            ApplyCurveTranslation(curveIndex, baselineCurve, attachedBaseline, dx, dy);
        }

        for (var k = 0; k < _groupStrokeIndices.Count; k++)
        {
            var si = _groupStrokeIndices[k];
            var baseline = _groupStrokeBaselines[k];
            if (baseline.Locked || si < 0 || si >= _drawStrokes.Count)
            {
                continue;
            }

            _drawStrokes[si] = baseline.Translate(dx, dy);
        }

        for (var k = 0; k < _groupSegmentIndices.Count; k++)
        {
            var si = _groupSegmentIndices[k];
            var b = _groupSegmentBaselines[k];
            if (b.Locked || si < 0 || si >= _drawSegments.Count)
            {
                continue;
            }

            // The segment's position from the previous move is captured before it is overwritten,
            // so UpdatePolygonsForMovedPoint receives both the old and the new coordinates of each
            // endpoint.
            var current = _drawSegments[si];
            _drawSegments[si] = b with
            {
                X1 = b.X1 + dx,
                Y1 = b.Y1 + dy,
                X2 = b.X2 + dx,
                Y2 = b.Y2 + dy
            };
            UpdatePolygonsForMovedPoint(current.X1, current.Y1, b.X1 + dx, b.Y1 + dy);
            UpdatePolygonsForMovedPoint(current.X2, current.Y2, b.X2 + dx, b.Y2 + dy);
        }

        for (var k = 0; k < _groupVectorIndices.Count; k++)
        {
            var vi = _groupVectorIndices[k];
            var b = _groupVectorBaselines[k];
            if (b.Locked || vi < 0 || vi >= _drawVectors.Count)
            {
                continue;
            }

            // Vectors are translated the same way as segments, but no polygon update follows.
            _drawVectors[vi] = b with
            {
                X1 = b.X1 + dx,
                Y1 = b.Y1 + dy,
                X2 = b.X2 + dx,
                Y2 = b.Y2 + dy
            };
        }

        for (var k = 0; k < _groupPointIndices.Count; k++)
        {
            var pi = _groupPointIndices[k];
            var b = _groupPointBaselines[k];
            // Immobile points and curve control points are skipped. So are points attached to a
            // curve already translated above, because that curve's translation received their
            // baselines.
            if (pi < 0 || pi >= _drawPoints.Count || IsDrawPointImmobile(pi))
            {
                continue;
            }

            if (b.Role == GeometryPointRole.CurveControl)
            {
                continue;
            }

            if (b.AttachedCurveId is { } ownerCurveId && curveIdsProcessed.Contains(ownerCurveId))
            {
                continue;
            }

            ApplyDrawPointPosition(pi, b.X + dx, b.Y + dy);
        }

        for (var k = 0; k < _groupAngleIndices.Count; k++)
        {
            var ai = _groupAngleIndices[k];
            // Angles are the only kind whose index is also checked against the baseline count, so
            // a shorter angle baseline list is tolerated.
            if (k >= _groupAngleBaselines.Count || ai < 0 || ai >= _drawAngles.Count)
            {
                continue;
            }

            if (!_groupAngleBaselines[k].Locked)
            {
                _drawAngles[ai] = _groupAngleBaselines[k].Translate(dx, dy);
            }
        }

        // Intersections are recomputed and the scene is published once per move, after every kind
        // has been translated.
        RefreshIntersectionPoints();
        PublishDrawScene();
    }

    /// <summary>
    /// Returns true if any curve, stroke, segment, vector or angle baseline is locked, or if any
    /// point baseline is locked or owned by a locked parent. Curve-attached point lists count here
    /// too. A null list counts as unlocked, because `?.Any(...) == true` is false on null.
    /// </summary>
    private bool GroupDragIsBlockedByLock()
    {
        if (_groupCurveBaselines?.Any(static curve => curve.Locked) == true)
        {
            return true;
        }

        if (_groupStrokeBaselines?.Any(static stroke => stroke.Locked) == true)
        {
            return true;
        }

        if (_groupSegmentBaselines?.Any(static segment => segment.Locked) == true ||
            _groupVectorBaselines?.Any(static vector => vector.Locked) == true ||
            _groupAngleBaselines?.Any(static angle => angle.Locked) == true)
        {
            return true;
        }

        if (PointBaselinesAreLocked(_groupPointBaselines))
        {
            return true;
        }

        if (_groupCurveAttachedBaselines is null)
        {
            return false;
        }

        foreach (var attached in _groupCurveAttachedBaselines)
        {
            if (PointBaselinesAreLocked(attached))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null list yields false, so a missing point list never blocks a drag.
    /// </summary>
    private bool PointBaselinesAreLocked(IReadOnlyList<GeometryPoint>? points)
    {
        if (points is null)
        {
            return false;
        }

        foreach (var baseline in points)
        {
            if (baseline.Locked || IsPointOwnedByLockedParent(baseline))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A point counts as part of the multi-selection when it is selected directly, when it is
    /// attached to a selected curve, or when its coordinates match an endpoint of a selected
    /// segment or vector under PointsEqual. The endpoint match goes by position alone. It returns
    /// false when there is no multi-selection or the index is out of range.
    /// </summary>
    private bool PointBelongsToCurrentMultiSelection(int index)
    {
        if (!HasDrawMultiSelection || index < 0 || index >= _drawPoints.Count)
        {
            return false;
        }

        if (DrawSelectedPointIndices.Contains(index))
        {
            return true;
        }

        var point = _drawPoints[index];
        if (point.AttachedCurveId is { } ownerCurveId)
        {
            var curveIndex = FindCurveIndexById(ownerCurveId);
            if (curveIndex >= 0 && DrawSelectedCurveIndices.Contains(curveIndex))
            {
                return true;
            }
        }

        foreach (var segmentIndex in DrawSelectedSegmentIndices)
        {
            if (segmentIndex >= 0 && segmentIndex < _drawSegments.Count)
            {
                var segment = _drawSegments[segmentIndex];
                if (PointsEqual(point.X, point.Y, segment.X1, segment.Y1) ||
                    PointsEqual(point.X, point.Y, segment.X2, segment.Y2))
                {
                    return true;
                }
            }
        }

        foreach (var vectorIndex in DrawSelectedVectorIndices)
        {
            if (vectorIndex >= 0 && vectorIndex < _drawVectors.Count)
            {
                var vector = _drawVectors[vectorIndex];
                if (PointsEqual(point.X, point.Y, vector.X1, vector.Y1) ||
                    PointsEqual(point.X, point.Y, vector.X2, vector.Y2))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Nulling the lists makes later DragGroupSelection calls return early. Resetting the flags
    /// lets the next drag announce a lock and push its own undo frame. Angles are pruned only here,
    /// once the drag ends, not on each move.
    /// </summary>
    private void CompleteGroupDrag()
    {
        _groupDragActive = false;
        _groupDragLockAnnounced = false;
        _dragGeometryMoveUndoPushed = false;
        _groupPointBaselines = null;
        _groupSegmentBaselines = null;
        _groupVectorBaselines = null;
        _groupCurveBaselines = null;
        _groupCurveAttachedBaselines = null;
        _groupStrokeBaselines = null;
        _groupAngleBaselines = null;
        _groupPointIndices = null;
        _groupSegmentIndices = null;
        _groupVectorIndices = null;
        _groupCurveIndices = null;
        _groupStrokeIndices = null;
        _groupAngleIndices = null;
        PruneUnsupportedAngles();
        PublishDrawScene();
        NotifyDrawHistoryCommands();
    }

    /// <summary>
    /// The undo frame is pushed before anything is known to be deletable. Each list is walked in
    /// descending index order so that a removal does not shift indices still waiting in the same
    /// list; with strokes 2 and 5 selected, 5 is removed first and then 2 still points at the right
    /// stroke.
    /// </summary>
    private bool TryDeleteAllAreaSelected()
    {
        if (!HasAnyDrawAreaSelection)
        {
            return false;
        }

        PushDrawUndo();
        var any = false;
        foreach (var index in DrawSelectedStrokeIndices.OrderByDescending(x => x))
        {
            if (index >= 0 && index < _drawStrokes.Count && !_drawStrokes[index].Locked)
            {
                _drawStrokes.RemoveAt(index);
                any = true;
            }
        }

        foreach (var index in DrawSelectedCurveIndices.OrderByDescending(x => x))
        {
            if (index >= 0 && index < _drawCurves.Count && !_drawCurves[index].Locked)
            {
                RemoveDrawCurveAt(index);
                any = true;
            }
        }

        foreach (var index in DrawSelectedSegmentIndices.OrderByDescending(x => x))
        {
            if (index >= 0 && index < _drawSegments.Count && !_drawSegments[index].Locked)
            {
                _drawSegments.RemoveAt(index);
                any = true;
            }
        }

        foreach (var index in DrawSelectedVectorIndices.OrderByDescending(x => x))
        {
            if (index >= 0 && index < _drawVectors.Count && !_drawVectors[index].Locked)
            {
                _drawVectors.RemoveAt(index);
                any = true;
            }
        }

        // Immobile points and curve control points, whether marked by role or by IsCurveControl,
        // stay in place even when selected.
        foreach (var index in DrawSelectedPointIndices.OrderByDescending(x => x))
        {
            if (index >= 0 && index < _drawPoints.Count && !IsDrawPointImmobile(index))
            {
                var point = _drawPoints[index];
                if (point.Role != GeometryPointRole.CurveControl && !point.IsCurveControl)
                {
                    _drawPoints.RemoveAt(index);
                    any = true;
                }
            }
        }

        foreach (var index in DrawSelectedAngleIndices.OrderByDescending(x => x))
        {
            if (index >= 0 && index < _drawAngles.Count && !_drawAngles[index].Locked)
            {
                _drawAngles.RemoveAt(index);
                any = true;
            }
        }

        // Nothing was removed, so the undo frame just pushed is discarded along with its hidden
        // frame. Returning false tells the caller nothing was deleted.
        if (!any)
        {
            if (_drawUndoStack.Count > 0)
            {
                _drawUndoStack.RemoveAt(_drawUndoStack.Count - 1);
                PopHiddenUndoFrame();
            }

            NotifyDrawHistoryCommands();
            return false;
        }

        // Polygons, angles and groups may now refer to removed objects, so they are pruned first.
        // The selection is then cleared because its indices no longer match the lists.
        PruneBrokenPolygons();
        PruneUnsupportedAngles();
        ReleaseSingletonGroups();
        ClearDrawMultiSelection(clearScalars: true);
        ClearDrawLabelSelection();
        RefreshIntersectionPoints();
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawPointCommand.NotifyCanExecuteChanged();
        return true;
    }

    /// <summary>
    /// Without an area selection but with a single-object lock state, the work is delegated to
    /// SetSelectedDrawLockState. An unlock is refused outright when the selection acts as one unit
    /// and already has an unlocked member.
    /// </summary>
    private void SetAreaSelectedLockState(bool locked)
    {
        if (!HasAnyDrawAreaSelection && !EnumerateSelectedLockStates().Any())
        {
            return;
        }

        if (!HasAnyDrawAreaSelection)
        {
            SetSelectedDrawLockState(locked);
            return;
        }

        if (!locked && SelectionActsAsOneUnit() && MultiSelectionHasUnlockedMember())
        {
            return;
        }

        PushDrawUndo();
        var changed = false;

        // `changed |= ...` uses the non-short-circuiting bool operator, so every setter runs even
        // after one has reported a change.
        foreach (var index in DrawSelectedPointIndices)
        {
            changed |= SetPointLocked(index, locked);
        }

        foreach (var index in DrawSelectedSegmentIndices)
        {
            changed |= SetSegmentLocked(index, locked);
        }

        foreach (var index in DrawSelectedVectorIndices)
        {
            changed |= SetVectorLocked(index, locked);
        }

        foreach (var index in DrawSelectedCurveIndices)
        {
            changed |= SetCurveLocked(index, locked);
        }

        foreach (var index in DrawSelectedAngleIndices)
        {
            changed |= SetAngleLocked(index, locked);
        }

        foreach (var index in DrawSelectedStrokeIndices)
        {
            if (index >= 0 && index < _drawStrokes.Count)
            {
                var stroke = _drawStrokes[index];
                if (stroke.Locked != locked)
                {
                    _drawStrokes[index] = stroke.WithLocked(locked);
                    changed = true;
                }
            }
        }

        // Same undo rollback as in deletion: a lock request that changed nothing leaves no history
        // entry.
        if (!changed)
        {
            if (_drawUndoStack.Count > 0)
            {
                _drawUndoStack.RemoveAt(_drawUndoStack.Count - 1);
                PopHiddenUndoFrame();
            }

            NotifyDrawHistoryCommands();
            return;
        }

        PublishDrawScene();
        DrawStatus = Localizer.T(locked ? "Draw.Locked" : "Draw.Unlocked");
        StatusText = Localizer.T(locked ? "Msg.Elemento_bloccato" : "Msg.Elemento_sbloccato");
        NotifyDrawHistoryCommands();
    }

    /// <summary>
    /// Needs at least two groupable selected objects. Grouping is offered when any of them is
    /// ungrouped or their group ids differ. When all share one group, it is offered only if the
    /// selection is a strict subset: with a group of 4 and 3 selected, 3 ≠ 4 gives true, and with
    /// all 4 selected it gives false. Polygons count toward CountGroupMembers but never appear in
    /// the selection list.
    /// </summary>
    public bool CanGroupSelectedDrawCurves
    {
        get
        {
            var groupIds = SelectedObjectGroupIds();
            if (groupIds.Count < 2)
            {
                return false;
            }

            var shared = groupIds[0];
            if (shared is null || groupIds.Any(id => id != shared))
            {
                return true;
            }

            return CountGroupMembers(shared.Value) != groupIds.Count;
        }
    }

    /// <summary>
    /// Dividing is offered as soon as one selected groupable object carries any group id.
    /// </summary>
    public bool CanDivideSelectedDrawCurves =>
        SelectedObjectGroupIds().Any(static id => id is not null);

    /// <summary>
    /// True only for two or more groupable selected objects that all carry the same non-null group
    /// id.
    /// </summary>
    public bool SelectionIsPersistentGroup()
    {
        var groupIds = SelectedObjectGroupIds();
        if (groupIds.Count < 2)
        {
            return false;
        }

        var shared = groupIds[0];
        return shared is not null && groupIds.All(id => id == shared);
    }

    /// <summary>
    /// The second condition already holds whenever the first does, so this is true whenever more
    /// than one groupable object is selected.
    /// </summary>
    private bool SelectionActsAsOneUnit()
    {
        return SelectionIsPersistentGroup() || SelectedObjectGroupIds().Count > 1;
    }

    /// <summary>
    /// Only segments, vectors, curves and strokes are checked here; every other kind gets false.
    /// </summary>
    public bool OffersDrawGroupMenuOnSelection(DrawStyleTargetKind kind, int index)
    {
        if (!HasMultiObjectSelectionForGroupMenu())
        {
            return false;
        }

        return kind switch
        {
            DrawStyleTargetKind.Segment => DrawSelectedSegmentIndices.Contains(index),
            DrawStyleTargetKind.Vector => DrawSelectedVectorIndices.Contains(index),
            DrawStyleTargetKind.Curve => DrawSelectedCurveIndices.Contains(index),
            DrawStyleTargetKind.Stroke => DrawSelectedStrokeIndices.Contains(index),
            _ => false
        };
    }

    /// <summary>
    /// A point offers the menu if it is a selected groupable point, or if it is attached to a
    /// selected curve.
    /// </summary>
    public bool OffersDrawGroupMenuOnSelectedPoint(int index)
    {
        if (index < 0 || index >= _drawPoints.Count || !HasMultiObjectSelectionForGroupMenu())
        {
            return false;
        }

        if (DrawSelectedPointIndices.Contains(index) && IsGroupablePoint(index))
        {
            return true;
        }

        if (_drawPoints[index].AttachedCurveId is not { } ownerCurveId)
        {
            return false;
        }

        var curveIndex = FindCurveIndexById(ownerCurveId);
        return curveIndex >= 0 && DrawSelectedCurveIndices.Contains(curveIndex);
    }

    /// <summary>
    /// Every call creates a new Guid, so grouping a subset of an existing group moves that subset
    /// out into a new group. Only Normal points are stamped, and angles are never grouped.
    /// Afterwards ReleaseSingletonGroups runs.
    /// </summary>
    public void GroupSelectedDrawCurves()
    {
        if (!CanGroupSelectedDrawCurves)
        {
            return;
        }

        PushDrawUndo();
        var groupId = Guid.NewGuid();

        foreach (var index in DrawSelectedPointIndices)
        {
            if (IsGroupablePoint(index))
            {
                _drawPoints[index] = _drawPoints[index] with { GroupId = groupId };
            }
        }

        foreach (var index in DrawSelectedSegmentIndices)
        {
            if (index >= 0 && index < _drawSegments.Count)
            {
                _drawSegments[index] = _drawSegments[index] with { GroupId = groupId };
            }
        }

        foreach (var index in DrawSelectedVectorIndices)
        {
            if (index >= 0 && index < _drawVectors.Count)
            {
                _drawVectors[index] = _drawVectors[index] with { GroupId = groupId };
            }
        }

        foreach (var index in DrawSelectedCurveIndices)
        {
            if (index >= 0 && index < _drawCurves.Count)
            {
                _drawCurves[index] = _drawCurves[index].WithGroup(groupId);
            }
        }

        foreach (var index in DrawSelectedStrokeIndices)
        {
            if (index >= 0 && index < _drawStrokes.Count)
            {
                _drawStrokes[index] = _drawStrokes[index].WithGroup(groupId);
            }
        }

        // Filled polygons built on a selected segment join the new group as well.
        for (var i = 0; i < _drawPolygons.Count; i++)
        {
            if (PolygonTouchesSelectedSegments(_drawPolygons[i]))
            {
                _drawPolygons[i] = _drawPolygons[i].WithGroup(groupId);
            }
        }

        ReleaseSingletonGroups();
        PublishDrawScene();
        DrawStatus = Localizer.T("Draw.Grouped");
        StatusText = Localizer.T("Msg.Curve_raggruppate");
        NotifyDrawHistoryCommands();
    }

    /// <summary>
    /// Unfilled polygons never qualify, and with no selected segment the loop is skipped entirely.
    /// </summary>
    private bool PolygonTouchesSelectedSegments(GeometryPolygon polygon)
    {
        if (!polygon.HasFill || DrawSelectedSegmentIndices.Count == 0)
        {
            return false;
        }

        foreach (var index in DrawSelectedSegmentIndices)
        {
            if (index >= 0 && index < _drawSegments.Count && PolygonUsesSegment(polygon, _drawSegments[index]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects the distinct non-null group ids of the selection and passes them to ClearGroupIds
    /// under a single undo frame. Ungrouped selected objects are ignored.
    /// </summary>
    public void DivideSelectedDrawCurves()
    {
        if (!CanDivideSelectedDrawCurves)
        {
            return;
        }

        var groupIds = SelectedObjectGroupIds()
            .Where(static id => id is not null)
            .Select(static id => id!.Value)
            .ToHashSet();

        if (groupIds.Count == 0)
        {
            return;
        }

        PushDrawUndo();
        ClearGroupIds(groupIds);
        PublishDrawScene();
        DrawStatus = Localizer.T("Draw.Divided");
        StatusText = Localizer.T("Msg.Curve_divise");
        NotifyDrawHistoryCommands();
    }

    /// <summary>
    /// The group menu appears when more than one groupable object is selected, or when any selected
    /// object is already grouped.
    /// </summary>
    private bool HasMultiObjectSelectionForGroupMenu()
    {
        return SelectedObjectGroupIds().Count > 1 || CanDivideSelectedDrawCurves;
    }

    /// <summary>
    /// Only points with the Normal role can be grouped; other roles and invalid indices give false.
    /// </summary>
    private bool IsGroupablePoint(int index)
    {
        if (index < 0 || index >= _drawPoints.Count)
        {
            return false;
        }

        return _drawPoints[index].Role == GeometryPointRole.Normal;
    }

    /// <summary>
    /// Returns one entry per selected groupable object, in the order points, segments, vectors,
    /// curves, strokes. Duplicates are kept and null marks an ungrouped object, so the count equals
    /// the number of groupable selected objects and entry 0 comes from the first of these.
    /// </summary>
    private List<Guid?> SelectedObjectGroupIds()
    {
        var groupIds = new List<Guid?>();

        foreach (var index in DrawSelectedPointIndices)
        {
            if (IsGroupablePoint(index))
            {
                groupIds.Add(_drawPoints[index].GroupId);
            }
        }

        foreach (var index in DrawSelectedSegmentIndices)
        {
            if (index >= 0 && index < _drawSegments.Count)
            {
                groupIds.Add(_drawSegments[index].GroupId);
            }
        }

        foreach (var index in DrawSelectedVectorIndices)
        {
            if (index >= 0 && index < _drawVectors.Count)
            {
                groupIds.Add(_drawVectors[index].GroupId);
            }
        }

        foreach (var index in DrawSelectedCurveIndices)
        {
            if (index >= 0 && index < _drawCurves.Count)
            {
                groupIds.Add(_drawCurves[index].GroupId);
            }
        }

        foreach (var index in DrawSelectedStrokeIndices)
        {
            if (index >= 0 && index < _drawStrokes.Count)
            {
                groupIds.Add(_drawStrokes[index].GroupId);
            }
        }

        return groupIds;
    }

    /// <summary>
    /// Counts Normal points plus every segment, vector, curve, stroke and polygon carrying the id,
    /// for comparison with the selection count in CanGroupSelectedDrawCurves.
    /// </summary>
    private int CountGroupMembers(Guid groupId)
    {
        var count = 0;
        foreach (var point in _drawPoints)
        {
            if (point.Role == GeometryPointRole.Normal && point.GroupId == groupId)
            {
                count++;
            }
        }

        foreach (var segment in _drawSegments)
        {
            if (segment.GroupId == groupId)
            {
                count++;
            }
        }

        foreach (var vector in _drawVectors)
        {
            if (vector.GroupId == groupId)
            {
                count++;
            }
        }

        foreach (var curve in _drawCurves)
        {
            if (curve.GroupId == groupId)
            {
                count++;
            }
        }

        foreach (var stroke in _drawStrokes)
        {
            if (stroke.GroupId == groupId)
            {
                count++;
            }
        }

        foreach (var polygon in _drawPolygons)
        {
            if (polygon.GroupId == groupId)
            {
                count++;
            }
        }

        return count;
    }
}
