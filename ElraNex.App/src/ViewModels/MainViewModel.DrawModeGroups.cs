/*
 * Manages persistent groups of drawn objects, where points, segments, vectors, curves, strokes and
 * polygons share a nullable Guid GroupId. ExpandSelectionToPersistentGroups and
 * SelectPersistentGroup turn a partial selection, or a single hit, into a selection of every
 * member of its group. That works through the five multi-selection index lists and the matching
 * primary-index properties. Only groups that CountGroupMembers reports with at least two members
 * take part. ReleaseSingletonGroups counts members across all six object lists and hands groups
 * with exactly one member to ClearGroupIds, which resets their GroupId to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElraNex.App.Localization;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Works in two passes. The first collects qualifying group ids from the current selection. The
    /// second scans every list and appends indices of group members that are not yet selected.
    /// </summary>
    private void ExpandSelectionToPersistentGroups()
    {
        var groupIds = new HashSet<Guid>();
        // A group id is kept only if its group has two or more members, so an object tagged with a
        // lone group never pulls anything extra into the selection.
        void Consider(Guid? groupId)
        {
            if (groupId is { } id && CountGroupMembers(id) >= 2)
                groupIds.Add(id);
        }

        foreach (var index in DrawSelectedPointIndices)
        {
            if (IsGroupablePoint(index))
                Consider(_drawPoints[index].GroupId);
        }

        // Segment, vector, curve and stroke indices are bounds-checked, so a stale index pointing
        // past the end of its list is skipped rather than throwing. Points rely on
        // IsGroupablePoint instead.
        foreach (var index in DrawSelectedSegmentIndices)
        {
            if (index >= 0 && index < _drawSegments.Count)
                Consider(_drawSegments[index].GroupId);
        }

        foreach (var index in DrawSelectedVectorIndices)
        {
            if (index >= 0 && index < _drawVectors.Count)
                Consider(_drawVectors[index].GroupId);
        }

        foreach (var index in DrawSelectedCurveIndices)
        {
            if (index >= 0 && index < _drawCurves.Count)
                Consider(_drawCurves[index].GroupId);
        }

        foreach (var index in DrawSelectedStrokeIndices)
        {
            if (index >= 0 && index < _drawStrokes.Count)
                Consider(_drawStrokes[index].GroupId);
        }

        // No qualifying group means the selection is left exactly as it was.
        if (groupIds.Count == 0)
            return;

        // Working copies let the passes below append freely; the properties are reassigned only
        // once, at the end.
        var pointIdx = DrawSelectedPointIndices.ToList();
        var segIdx = DrawSelectedSegmentIndices.ToList();
        var vecIdx = DrawSelectedVectorIndices.ToList();
        var curveIdx = DrawSelectedCurveIndices.ToList();
        var strokeIdx = DrawSelectedStrokeIndices.ToList();
        var changed = false;

        // Example: point 3 is selected and belongs to group G, and G also holds point 7 and
        // segment 2. Then 7 is appended here, 2 is appended to segIdx below, and changed becomes
        // true.
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            if (!IsGroupablePoint(i) || _drawPoints[i].GroupId is not { } id || !groupIds.Contains(id))
                continue;
            // The Contains check keeps indices unique, so already-selected members are never
            // duplicated.
            if (!pointIdx.Contains(i))
            {
                pointIdx.Add(i);
                changed = true;
            }
        }

        for (var i = 0; i < _drawSegments.Count; i++)
        {
            if (_drawSegments[i].GroupId is not { } id || !groupIds.Contains(id))
                continue;
            if (!segIdx.Contains(i))
            {
                segIdx.Add(i);
                changed = true;
            }
        }

        for (var i = 0; i < _drawVectors.Count; i++)
        {
            if (_drawVectors[i].GroupId is not { } id || !groupIds.Contains(id))
                continue;
            if (!vecIdx.Contains(i))
            {
                vecIdx.Add(i);
                changed = true;
            }
        }

        for (var i = 0; i < _drawCurves.Count; i++)
        {
            if (_drawCurves[i].GroupId is not { } id || !groupIds.Contains(id))
                continue;
            if (!curveIdx.Contains(i))
            {
                curveIdx.Add(i);
                changed = true;
            }
        }

        for (var i = 0; i < _drawStrokes.Count; i++)
        {
            if (_drawStrokes[i].GroupId is not { } id || !groupIds.Contains(id))
                continue;
            if (!strokeIdx.Contains(i))
            {
                strokeIdx.Add(i);
                changed = true;
            }
        }

        // If every group member was already selected, none of the selection properties are
        // written.
        if (!changed)
            return;

        // Sorting puts the lowest index first, which the primary-index fallback below relies on.
        pointIdx.Sort();
        segIdx.Sort();
        vecIdx.Sort();
        curveIdx.Sort();
        strokeIdx.Sort();

        DrawSelectedPointIndices = SnapshotIndices(pointIdx);
        DrawSelectedSegmentIndices = SnapshotIndices(segIdx);
        DrawSelectedVectorIndices = SnapshotIndices(vecIdx);
        DrawSelectedCurveIndices = SnapshotIndices(curveIdx);
        DrawSelectedStrokeIndices = SnapshotIndices(strokeIdx);

        // A primary index that is already set (non-null and not negative) is kept. Only an empty
        // one falls back to the lowest selected index.
        if (pointIdx.Count > 0 && (DrawSelectedPointIndex is null or < 0))
            DrawSelectedPointIndex = pointIdx[0];
        if (segIdx.Count > 0 && (DrawSelectedSegmentIndex is null or < 0))
            DrawSelectedSegmentIndex = segIdx[0];
        if (vecIdx.Count > 0 && (DrawSelectedVectorIndex is null or < 0))
            DrawSelectedVectorIndex = vecIdx[0];
        if (curveIdx.Count > 0 && (DrawSelectedCurveIndex is null or < 0))
            DrawSelectedCurveIndex = curveIdx[0];
        if (strokeIdx.Count > 0 && (DrawSelectedStrokeIndex is null or < 0))
            DrawSelectedStrokeIndex = strokeIdx[0];
    }

    /// <summary>
    /// Replaces the whole selection with every member of groupId, without checking group size.
    /// Empty primaries use -1 for points, curves and strokes, but null for segments and vectors.
    /// </summary>
    private void SelectPersistentGroup(Guid groupId)
    {
        var points = new List<int>();
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            if (IsGroupablePoint(i) && _drawPoints[i].GroupId == groupId)
                points.Add(i);
        }

        var segments = new List<int>();
        for (var i = 0; i < _drawSegments.Count; i++)
        {
            if (_drawSegments[i].GroupId == groupId)
                segments.Add(i);
        }

        var vectors = new List<int>();
        for (var i = 0; i < _drawVectors.Count; i++)
        {
            if (_drawVectors[i].GroupId == groupId)
                vectors.Add(i);
        }

        var curves = new List<int>();
        for (var i = 0; i < _drawCurves.Count; i++)
        {
            if (_drawCurves[i].GroupId == groupId)
                curves.Add(i);
        }

        var strokes = new List<int>();
        for (var i = 0; i < _drawStrokes.Count; i++)
        {
            if (_drawStrokes[i].GroupId == groupId)
                strokes.Add(i);
        }

        // Label selection is cleared before the new indices are set. The label UI is synced only
        // after the multi-selection is replaced, and the scene is published last.
        ClearDrawLabelSelection();
        DrawSelectedPointIndex = points.Count > 0 ? points[0] : -1;
        DrawSelectedSegmentIndex = segments.Count > 0 ? segments[0] : null;
        DrawSelectedVectorIndex = vectors.Count > 0 ? vectors[0] : null;
        DrawSelectedCurveIndex = curves.Count > 0 ? curves[0] : -1;
        DrawSelectedStrokeIndex = strokes.Count > 0 ? strokes[0] : -1;
        ReplaceMultiSelectionWithSingle(points, segments, vectors, curves, strokes);
        SyncSelectedPointLabelUi();
        SyncSelectedEdgeLabelUi();
        CancelDrawPointLabelFocusRequest();
        // The same curve-selected status messages are used whatever kinds of object the group
        // contains.
        DrawStatus = Localizer.T("Draw.CurveSelected");
        StatusText = Localizer.T("Msg.Trascina_la_curva");
        PublishDrawScene();
    }

    /// <summary>
    /// Returns false without touching the selection for a null id or a group with fewer than two
    /// members.
    /// </summary>
    private bool TrySelectPersistentGroup(Guid? groupId)
    {
        if (groupId is not { } id || CountGroupMembers(id) < 2)
            return false;
        SelectPersistentGroup(id);
        return true;
    }

    /// <summary>
    /// Out-of-range indices return false, the same as an ungrouped object.
    /// </summary>
    private bool TrySelectPersistentGroupOfCurve(int index)
    {
        if (index < 0 || index >= _drawCurves.Count)
            return false;
        return TrySelectPersistentGroup(_drawCurves[index].GroupId);
    }

    private bool TrySelectPersistentGroupOfStroke(int index)
    {
        if (index < 0 || index >= _drawStrokes.Count)
            return false;
        return TrySelectPersistentGroup(_drawStrokes[index].GroupId);
    }

    private bool TrySelectPersistentGroupOfSegment(int index)
    {
        if (index < 0 || index >= _drawSegments.Count)
            return false;
        return TrySelectPersistentGroup(_drawSegments[index].GroupId);
    }

    private bool TrySelectPersistentGroupOfVector(int index)
    {
        if (index < 0 || index >= _drawVectors.Count)
            return false;
        return TrySelectPersistentGroup(_drawVectors[index].GroupId);
    }

    /// <summary>
    /// A point first tries its own group. Failing that, it tries the group of the curve it is
    /// attached to. FindCurveIndexById results below zero are treated as "not found".
    /// </summary>
    private bool TrySelectPersistentGroupOfPoint(int index)
    {
        if (index < 0 || index >= _drawPoints.Count)
            return false;
        var pt = _drawPoints[index];
        if (TrySelectPersistentGroup(pt.GroupId))
            return true;
        if (pt.AttachedCurveId is not { } curveId)
            return false;
        var curveIndex = FindCurveIndexById(curveId);
        return curveIndex >= 0 && TrySelectPersistentGroup(_drawCurves[curveIndex].GroupId);
    }

    /// <summary>
    /// Counts members per group id. Among points, only those with the Generic role are counted, and
    /// polygons are counted too. Example: a group carried by one segment and one non-Generic point
    /// counts 1 and is released.
    /// </summary>
    private void ReleaseSingletonGroups()
    {
        var counts = new Dictionary<Guid, int>();
        void Add(Guid? groupId)
        {
            if (groupId is not { } id)
                return;
            counts[id] = counts.GetValueOrDefault(id) + 1;
        }

        foreach (var pt in _drawPoints)
        {
            if (pt.Role == GeometryPointRole.Generic)
                Add(pt.GroupId);
        }

        foreach (var segment in _drawSegments)
            Add(segment.GroupId);
        foreach (var vector in _drawVectors)
            Add(vector.GroupId);
        foreach (var curve in _drawCurves)
            Add(curve.GroupId);
        foreach (var stroke in _drawStrokes)
            Add(stroke.GroupId);
        foreach (var polygon in _drawPolygons)
            Add(polygon.GroupId);

        // Every id in counts has at least one member, so "< 2" selects groups with exactly one
        // counted member.
        var drop = counts.Where(pair => pair.Value < 2).Select(pair => pair.Key).ToHashSet();
        if (drop.Count == 0)
            return;

        ClearGroupIds(drop);
    }

    /// <summary>
    /// Clears the group id on every object in drop, including points of any role. Elements are
    /// replaced in place, through with-expressions for points, segments and vectors and through
    /// WithGroup for the other kinds.
    /// </summary>
    private void ClearGroupIds(HashSet<Guid> drop)
    {
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            var pt = _drawPoints[i];
            if (pt.GroupId is not { } id || !drop.Contains(id))
                continue;
            _drawPoints[i] = pt with { GroupId = null };
        }

        for (var i = 0; i < _drawSegments.Count; i++)
        {
            var segment = _drawSegments[i];
            if (segment.GroupId is not { } id || !drop.Contains(id))
                continue;
            _drawSegments[i] = segment with { GroupId = null };
        }

        for (var i = 0; i < _drawVectors.Count; i++)
        {
            var vector = _drawVectors[i];
            if (vector.GroupId is not { } id || !drop.Contains(id))
                continue;
            _drawVectors[i] = vector with { GroupId = null };
        }

        for (var i = 0; i < _drawCurves.Count; i++)
        {
            if (_drawCurves[i].GroupId is not { } id || !drop.Contains(id))
                continue;
            _drawCurves[i] = _drawCurves[i].WithGroup(null);
        }

        for (var i = 0; i < _drawStrokes.Count; i++)
        {
            if (_drawStrokes[i].GroupId is not { } id || !drop.Contains(id))
                continue;
            _drawStrokes[i] = _drawStrokes[i].WithGroup(null);
        }

        for (var i = 0; i < _drawPolygons.Count; i++)
        {
            if (_drawPolygons[i].GroupId is not { } id || !drop.Contains(id))
                continue;
            _drawPolygons[i] = _drawPolygons[i].WithGroup(null);
        }
    }
}
