/*
 * Turns canvas input in draw mode into edits: it switches tools, places points and two-click edges
 * on a click, and runs the press, drag and release sequence that moves points, curves and freehand
 * strokes. PlaceDrawPoint resolves each click to a placement and then, depending on the active
 * tool, adds a point or a polygon vertex, or sets the first or second endpoint of a segment,
 * infinite line or vector, holding the first endpoint in _drawPending between clicks. Curve and
 * stroke moves run Begin, then Drag, then Complete; they share the _dragGeometry* fields and a
 * baseline shape captured at the press, so each step translates from the original by the total
 * offset. On click-place tools the press only soft-selects: the selection is committed once
 * GeometryDrawHitRules accepts the distance and elapsed time, and a release that never commits
 * becomes a point placement at the press position. Most paths end by republishing the scene and
 * refreshing command and button state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Services;
using ElraNex.Core.Plotting;
using SkiaSharp;
using Avalonia;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Makes the given tool active and drops transient input state: a buffered freehand gesture and
    /// any open rubber-band endpoint. Moving to a drawing tool also clears every kind of selection
    /// listed below, while Select and AreaSelect keep them, so switching between the two selection
    /// tools does not lose what was picked.
    /// </summary>
    private void ActivateDrawTool(DrawTool tool)
    {
        DrawTool = tool;
        CancelPendingFreehand();
        DiscardOpenEndpoint();
        if (tool is not (DrawTool.Select or DrawTool.AreaSelect))
        {
            ClearDrawEdgeSelection();
            ClearDrawPointSelection();
            ClearDrawLabelSelection();
            ClearDrawMultiSelection(clearScalars: false);
        }

        // The scene is republished so cleared selections and the removed rubber band disappear
        // from the canvas.
        PublishDrawScene();
        // A tool value without a case here leaves both DrawStatus and StatusText as they were.
        switch (tool)
        {
            case DrawTool.Select:
                DrawStatus = Localization.Localizer.T("Draw.ToolSelect");
                StatusText = Localization.Localizer.T("Msg.Disegna_seleziona");
                break;
            case DrawTool.AreaSelect:
                DrawStatus = Localization.Localizer.T("Draw.ToolAreaSelect");
                StatusText = Localization.Localizer.T("Msg.Disegna_seleziona_area");
                break;
            case DrawTool.Point:
                DrawStatus = Localization.Localizer.T("Draw.ToolPoint");
                StatusText = Localization.Localizer.T("Msg.Disegna_punto");
                break;
            case DrawTool.Line:
                DrawStatus = Localization.Localizer.T("Draw.ToolLine");
                StatusText = Localization.Localizer.T("Msg.Disegna_linea");
                break;
            case DrawTool.InfiniteLine:
                DrawStatus = Localization.Localizer.T("Draw.ToolInfiniteLine");
                StatusText = Localization.Localizer.T("Msg.Disegna_retta");
                break;
            case DrawTool.Vector:
                DrawStatus = Localization.Localizer.T("Draw.ToolVector");
                StatusText = Localization.Localizer.T("Msg.Disegna_vettore");
                break;
            case DrawTool.Polygon:
                DrawStatus = Localization.Localizer.T("Draw.ToolPolygon");
                StatusText = Localization.Localizer.T("Msg.Disegna_poligono");
                break;
        }
    }

    /// <summary>
    /// Switches to the Select tool before moving an already-drawn element
    /// from a drawing tool, so the topbar highlight follows the move and
    /// no pending freehand gesture or open endpoint survives it.
    /// </summary>
    private void EnsureSelectToolForMove()
    {
        // Select and AreaSelect never draw on click, so a move can start
        // from them as they are.
        if (IsDrawSelectTool || IsDrawAreaSelectTool) return;
        // Only the tool and the pending input change here; unlike ActivateDrawTool, no selection
        // is cleared and no scene is published, so the element about to move stays selected.
        DrawTool = DrawTool.Select;
        CancelPendingFreehand();
        DiscardOpenEndpoint();
    }

    /// <summary>Drops a freehand gesture buffered on a click-place tool.</summary>
    private void CancelPendingFreehand() => _drawPendingStrokePoints.Clear();

    /// <summary>
    /// Called for a click on the canvas, and also by CompleteDrawCurveMove and
    /// CompleteDrawStrokeMove when a soft-selected press is released without counting as a drag; in
    /// that case x and y are the press position.
    /// </summary>
    public void PlaceDrawPoint(double x, double y)
    {
        // Single-click entry point on the canvas. The raw coordinates are
        // first resolved into a placement, which may join an existing
        // endpoint, and the active tool then works on the resolved position.
        if (!IsDrawMode && !IsDrawPanelOpen) SelectDrawMode();
        var placement = ResolveDrawPlacement(x, y);
        var plotX = placement.X;
        var plotY = placement.Y;
        // Only the segment and infinite-line branch reads this flag, to report a join instead of
        // opening the edge label editor.
        var joinedExistingEndpoint = placement.JoinedExistingEndpoint;

        if (IsDrawPointTool)
        {
            // Placing a point closes any rubber-band edge left open by a line or vector tool.
            DiscardOpenEndpoint();
            // Each placed point is its own undo step.
            PushDrawUndo();
            ClearDrawEdgeSelection();
            // A curve within 0.75 plot units anchors the new point; anchor is null when none is
            // that close, which also picks the plain-coordinate status message below.
            var anchor = FindNearestCurveId(plotX, plotY, 0.75);
            AddOrGetPoint(plotX, plotY, anchor);
            // AddOrGetPoint can return a point that already exists instead of appending one, so
            // the last index is only a default. The loop replaces it with the index of the point
            // at the resolved position; for example, clicking an existing point at (2, 3) selects
            // that point, not the last one in the list.
            DrawSelectedPointIndex = _drawPoints.Count - 1;
            for (var i = 0; i < _drawPoints.Count; i++)
            {
                if (PointsEqual(_drawPoints[i].X, _drawPoints[i].Y, plotX, plotY))
                {
                    DrawSelectedPointIndex = i;
                    break;
                }
            }
            SyncSelectedPointLabelUi();
            FocusSideObject();
            // Route the text field to the point's name so the new point can
            // be named right away.
            PreferDrawText(DrawTextTarget.Point);
            RequestDrawPointLabelFocus();
            DrawStatus = anchor is null
                ? Localization.Localizer.Tf("Draw.PointCoord", MainViewModel.FormatCoord(plotX), MainViewModel.FormatCoord(plotY))
                : Localization.Localizer.Tf("Draw.PointOnCurve", MainViewModel.FormatCoord(plotX), MainViewModel.FormatCoord(plotY));
            StatusText = Localization.Localizer.T("Msg.Punto_aggiunto_modifica_valore");
            // Drop the tool back to Select so the next click on the canvas
            // doesn't add a fresh Point — the user must pick the Point tool
            // again to plant another one, which keeps each placement an
            // explicit decision and avoids accidental dotting.
            DrawTool = DrawTool.Select;
        }
        else if (IsDrawPolygonTool)
        {
            // PlacePolygonVertex handles the whole vertex step; the shared refresh at the end of
            // this method still runs afterwards.
            PlacePolygonVertex(plotX, plotY);
        }
        else if (IsDrawTwoPointEdgeTool)
        {
            // One endpoint, then the other: click drops the first endpoint,
            // a second click connects to it.
            var first = _drawPending.GetValueOrDefault();
            if (_drawPending is null)
            {
                // Start of a new edge. ``PushDrawUndo`` snapshots the
                // pre-edge state so the history stack stays a valid log.
                PushDrawUndo();
                // Rubber-band edge mode: until the next placement the
                // edge's second endpoint follows the pointer.
                ArmOpenEndpoint();
                var pt = AddOrGetPoint(plotX, plotY);
                // _drawPending carries the first endpoint to the next click and is cleared once an
                // edge has been committed.
                _drawPending = pt;
                // An endpoint without a label shows as a middle dot in the status message; the
                // same rule is used for both endpoints below.
                DrawStatus = Localization.Localizer.Tf("Draw.FirstEndpoint", string.IsNullOrWhiteSpace(pt.Label) ? "·" : pt.Label);
                StatusText = IsDrawVectorTool
                    ? Localization.Localizer.T("Msg.Vettore_scegli_il_secondo_punto")
                    : IsDrawInfiniteLineTool
                        ? Localization.Localizer.T("Msg.Retta_scegli_il_secondo_punto")
                        : Localization.Localizer.T("Msg.Linea_scegli_il_secondo_punto");
            }
            else if (!PointsEqual(first.X, first.Y, plotX, plotY))
            {
                // Second endpoint: seal the rubber band and commit the edge
                // between the two points.
                SealOpenEndpoint();
                // As with the first endpoint, a point already at this position may be returned, so
                // a new edge can reuse an existing vertex.
                var second = AddOrGetPoint(plotX, plotY);
                if (IsDrawVectorTool)
                {
                    // The vector takes the two endpoints' coordinates in click order, first point
                    // then second.
                    _drawVectors.Add(new GeometryVector(first.X, first.Y, second.X, second.Y));
                    ClearDrawPointSelection();
                    SyncSelectedPointLabelUi();
                    // Segment and vector selections exclude each other: selecting the new vector
                    // clears the segment index, and the segment branch below does the reverse.
                    DrawSelectedSegmentIndex = null;
                    DrawSelectedVectorIndex = _drawVectors.Count - 1;
                    SyncSelectedEdgeLabelUi();
                    FocusSideObject();
                    PreferDrawText(DrawTextTarget.Edge);
                    RequestDrawEdgeLabelFocus();
                    DrawStatus = Localization.Localizer.T("Draw.VectorAdded");
                    StatusText = Localization.Localizer.T("Msg.Vettore_aggiunto");
                }
                else
                {
                    // Finite segments and infinite lines share one list; the Infinite flag tells
                    // them apart.
                    var isInfinite = IsDrawInfiniteLineTool;
                    _drawSegments.Add(new GeometrySegment(first.X, first.Y, second.X, second.Y, Infinite: isInfinite));
                    ClearDrawPointSelection();
                    SyncSelectedPointLabelUi();
                    DrawSelectedVectorIndex = null;
                    DrawSelectedSegmentIndex = _drawSegments.Count - 1;
                    SyncSelectedEdgeLabelUi();
                    // Status precedence: a join with an existing endpoint first, then a new
                    // crossing, then the plain line or segment message. Only the last two open the
                    // edge label editor; the first two cancel any pending label focus.
                    if (joinedExistingEndpoint)
                    {
                        CancelDrawEdgeLabelFocusRequest();
                        DrawStatus = Localization.Localizer.T("Draw.LinesJoined");
                        StatusText = Localization.Localizer.T("Msg.Rette_collegate");
                    }
                    else if (SegmentCrossingsIncreased())
                    {
                        CancelDrawEdgeLabelFocusRequest();
                        DrawStatus = Localization.Localizer.T("Draw.ContactPoint");
                        StatusText = Localization.Localizer.T("Msg.Punto_di_contatto");
                    }
                    else if (isInfinite)
                    {
                        FocusSideObject();
                        PreferDrawText(DrawTextTarget.Edge);
                        RequestDrawEdgeLabelFocus();
                        DrawStatus = Localization.Localizer.Tf("Draw.InfiniteLine", string.IsNullOrWhiteSpace(first.Label) ? "·" : first.Label, string.IsNullOrWhiteSpace(second.Label) ? "·" : second.Label);
                        StatusText = Localization.Localizer.T("Msg.Retta_aggiunta");
                    }
                    else
                    {
                        FocusSideObject();
                        PreferDrawText(DrawTextTarget.Edge);
                        RequestDrawEdgeLabelFocus();
                        DrawStatus = Localization.Localizer.Tf("Draw.Segment", string.IsNullOrWhiteSpace(first.Label) ? "·" : first.Label, string.IsNullOrWhiteSpace(second.Label) ? "·" : second.Label);
                        StatusText = Localization.Localizer.T("Msg.Segmento_aggiunto");
                    }
                }
                // Clearing the pending endpoint makes the next edge start from a fresh first
                // click.
                _drawPending = null;
                // Drop back to Select after each two-point pair: the user
                // has to pick the relevant tool again to start the next
                // one, so reselecting / moving an existing curve doesn't
                // accidentally plant a stray endpoint.
                DrawTool = DrawTool.Select;
            }
            else
            {
                // A second click at the first endpoint's position cancels the edge: the rubber
                // band is removed and no edge is added. Unlike the committed case, the tool stays
                // active.
                DiscardOpenEndpoint();
                DrawStatus = IsDrawVectorTool
                    ? Localization.Localizer.T("Draw.VectorCancelled")
                    : IsDrawInfiniteLineTool
                        ? Localization.Localizer.T("Draw.InfiniteLineCancelled")
                        : Localization.Localizer.T("Draw.SegmentCancelled");
            }
        }
        // Rebuild the crossings right away so new intersection points show
        // on the canvas.
        RefreshIntersectionPoints();
        // Every branch, a cancelled edge included, falls through to this refresh, so the history
        // commands, Clear, Insert, Delete and the delete buttons follow the new state.
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    /// <summary>
    /// Press on the canvas that may grab a point. Returns the index of the
    /// point to drag, or -1 when nothing is to be dragged.
    /// </summary>
    public int BeginDrawPointMove(double x, double y, double hitTolerancePlot, int preferredIndex = -1)
    {
        // Reset for each press; only the deferred-control path below sets it again.
        _keepSelectedCurvePoint = false;
        if (!IsDrawMode && !IsDrawPanelOpen) SelectDrawMode();
        // Press position, time and tolerance are kept in fields for the drag and release calls of
        // the same gesture, and the moved and undo-pushed flags start false for every new press.
        _drawPointPressX = x;
        _drawPointPressY = y;
        _drawPointPressTimestamp = Stopwatch.GetTimestamp();
        _drawPointDragMoved = false;
        _drawPointMoveUndoPushed = false;
        _drawPointerHitTolerance = hitTolerancePlot;
        PackRealPointsBeforeIntersections();
        // While a line or vector waits for its second endpoint, a press never grabs a point and
        // returns -1.
        if (IsAwaitingLineOrVectorEndpoint()) return -1;

        // Drawing tools get a slightly wider grab radius.
        var tolerance = IsDrawClickPlaceTool ? Math.Max(hitTolerancePlot, 0.75) : hitTolerancePlot;
        // A preferred index is used only when it is in range and part of the current
        // multi-selection; otherwise the nearest point within the tolerance is searched. On a
        // click-place tool a tolerance of 0.3 becomes 0.75, while 1.0 stays 1.0.
        var index = preferredIndex >= 0 && preferredIndex < _drawPoints.Count && PointBelongsToCurrentMultiSelection(preferredIndex)
            ? preferredIndex
            : FindDrawPointNear(x, y, tolerance);
        // A press on empty canvas drags nothing. Under Select it clears the curve and label
        // selections, and the angle selection too, resetting the status to the Select instructions
        // only when an angle had been selected.
        if (index < 0)
        {
            if (IsDrawSelectTool)
            {
                var hadAngleSelection = HasDrawSelectedAngle || DrawSelectedAngleIndices.Count > 0;
                ClearDrawCurveSelection();
                ClearDrawLabelSelection();
                if (hadAngleSelection)
                {
                    ClearDrawAngleSelection();
                    DrawStatus = Localization.Localizer.T("Draw.ToolSelect");
                    StatusText = Localization.Localizer.T("Msg.Disegna_seleziona");
                }
                PublishDrawScene();
            }
            CancelDrawPointLabelFocusRequest();
            return -1;
        }

        ClearDrawLabelSelection();
        // A point in the current multi-selection drags the whole group when the group drag can
        // start; if it cannot, the press is handled as a single point below.
        if (PointBelongsToCurrentMultiSelection(index) && TryBeginGroupDrag(x, y))
        {
            CancelDrawPointLabelFocusRequest();
            return index;
        }

        // A point that is not on a curve and belongs to a persistent group selects that group and
        // starts its drag; the index is returned whatever TryBeginGroupDrag reports.
        if (_drawPoints[index].Role != GeometryPointRole.OnCurve && TrySelectPersistentGroupOfPoint(index))
        {
            CancelDrawPointLabelFocusRequest();
            TryBeginGroupDrag(x, y);
            return index;
        }

        var point = _drawPoints[index];
        // Radius handles are excluded from this check, so a press on one is never handed to the
        // curve move.
        if (point.IsCurveControl && point.Role != GeometryPointRole.CurveRadius && ShouldDeferControlHitToCurveTranslate(point, x, y, hitTolerancePlot))
        {
            // The press is closer to the curve body than to its control:
            // select the curve and let the curve move take the gesture.
            _keepSelectedCurvePoint = true;
            ClearDrawEdgeSelection();
            DrawSelectedPointIndex = index;
            DrawSelectedCurveIndex = FindCurveIndexById(point.AttachedCurveId);
            ReplaceMultiSelectionWithSingle(
                [index],
                null,
                null,
                DrawSelectedCurveIndex is int curveIndex && curveIndex >= 0 ? [curveIndex] : null,
                null,
                null);
            SyncSelectedPointLabelUi();
            PreferDrawText(DrawTextTarget.Curve);
            CancelDrawPointLabelFocusRequest();
            PublishDrawScene();
            // Returning -1 tells the caller there is no point to drag, even though the control
            // point and its curve are now selected.
            return -1;
        }

        // A point lying on a curve is selected together with its curve, and the side panel focuses
        // its label. This path does not replace the multi-selection, unlike the control and
        // plain-point paths.
        if (point.Role == GeometryPointRole.OnCurve)
        {
            ClearDrawEdgeSelection();
            ClearDrawAngleSelection();
            DrawSelectedPointIndex = index;
            DrawSelectedCurveIndex = FindCurveIndexById(point.AttachedCurveId);
            SyncSelectedPointLabelUi();
            PreferDrawText(DrawTextTarget.Point);
            FocusSideObject();
            RequestDrawPointLabelFocus();
            DrawStatus = Localization.Localizer.Tf("Draw.PointOnCurve", MainViewModel.FormatCoord(point.X), MainViewModel.FormatCoord(point.Y));
            StatusText = DrawStatus;
            PublishDrawScene();
            return index;
        }

        // Plain point: every other selection kind is cleared and the point becomes the sole member
        // of the multi-selection.
        ClearDrawEdgeSelection();
        ClearDrawCurveSelection();
        ClearDrawAngleSelection();
        DrawSelectedPointIndex = index;
        ReplaceMultiSelectionWithSingle([index], null, null, null, null, null);
        SyncSelectedPointLabelUi();
        PreferDrawText(DrawTextTarget.Point);
        var label = !string.IsNullOrWhiteSpace(_drawPoints[index].Label)
            ? _drawPoints[index].Label
            : Localization.Localizer.T("Draw.UnlabeledPoint");
        DrawStatus = Localization.Localizer.Tf("Draw.PointSelected", label);
        // Multi-click tools keep their own instructions in the status bar.
        if (DrawTool is not (DrawTool.Line or DrawTool.InfiniteLine or DrawTool.Vector or DrawTool.Polygon))
            StatusText = Localization.Localizer.T("Msg.Trascina_il_punto");
        PublishDrawScene();
        return index;
    }

    /// <summary>
    /// Measures the press against both the control point and its curve, then lets
    /// PreferCurveTranslateOverControl choose. The curve distance comes from DistanceTo with 64 as
    /// its third argument. A control whose curve id finds no curve is never deferred.
    /// </summary>
    private bool ShouldDeferControlHitToCurveTranslate(GeometryPoint control, double x, double y, double hitTolerancePlot)
    {
        var curveIndex = FindCurveIndexById(control.AttachedCurveId);
        if (curveIndex < 0) return false;
        var dx = control.X - x;
        var dy = control.Y - y;
        // Straight-line distance; for a control at (1, 1) and a press at (4, 5), dx is -3, dy is
        // -4 and the distance is 5.
        var controlDistance = Math.Sqrt(dx * dx + dy * dy);
        var curveDistance = _drawCurves[curveIndex].DistanceTo(x, y, 64);
        return GeometryDrawHitRules.PreferCurveTranslateOverControl(controlDistance, curveDistance, hitTolerancePlot);
    }

    /// <summary>
    /// Press on a curve. On a drawing tool the selection is only committed
    /// once the gesture turns out to be a drag; a plain click there still
    /// places a point on release.
    /// </summary>
    public int BeginDrawCurveMove(double x, double y, double hitTolerancePlot, int preferredIndex = -1)
    {
        // Returns the index of the curve under the press, or -1 when the press misses every curve
        // or an edge is waiting for its second endpoint.
        if (!IsDrawMode && !IsDrawPanelOpen) SelectDrawMode();
        if (IsAwaitingLineOrVectorEndpoint()) return -1;

        // The preferred index wins only if it is in range and already among the selected curves of
        // an active multi-selection; otherwise the hit search widens the tolerance by 1.2, so 0.5
        // becomes 0.6.
        var index = preferredIndex >= 0 && preferredIndex < _drawCurves.Count && HasDrawMultiSelection && DrawSelectedCurveIndices.Contains(preferredIndex)
            ? preferredIndex
            : FindDrawCurveNear(x, y, hitTolerancePlot * 1.2);
        if (index < 0) return -1;

        // On click-place tools the press only records state; the drag or release later decides
        // whether the curve gets selected.
        var softSelect = IsDrawClickPlaceTool;
        _dragGeometrySoftSelect = softSelect;
        _dragGeometrySelectCommitted = false;
        _dragGeometryPressTimestamp = Stopwatch.GetTimestamp();
        _dragGeometryMoveUndoPushed = false;
        _dragCurveIndex = index;
        _dragCurveOriginX = x;
        _dragCurveOriginY = y;
        // Baselines are captured once per press: the curve itself and the list of points attached
        // to it, excluding on-curve points. Each drag step translates from these by the total
        // offset since the press, rather than adding step offsets together.
        _dragCurveBaseline = _drawCurves[index];
        var curveId = _dragCurveBaseline.Id;
        _dragCurveAttachedBaseline = _drawPoints
            .Where(p => p.AttachedCurveId == curveId && p.Role != GeometryPointRole.OnCurve)
            .ToList();

        if (HasDrawMultiSelection && DrawSelectedCurveIndices.Contains(index) && TryBeginGroupDrag(x, y))
            return index;

        if (!softSelect)
        {
            // With a selection tool the selection is committed at once; a grouped curve inside a
            // multi-selection then starts a group drag.
            CommitSoftCurveSelect(index);
            if (HasDrawMultiSelection && _drawCurves[index].GroupId.HasValue)
            {
                TryBeginGroupDrag(x, y);
                return index;
            }
        }
        return index;
    }

    /// <summary>
    /// Once a group drag is active it takes every step. Otherwise a step is ignored when the index
    /// is out of range or differs from the pressed curve, when no baseline was captured, or when
    /// the curve is locked.
    /// </summary>
    public void DragDrawCurve(int index, double x, double y)
    {
        if (_groupDragActive)
        {
            DragGroupSelection(x, y);
            return;
        }
        if (index < 0 || index >= _drawCurves.Count || _dragCurveBaseline is null || index != _dragCurveIndex || _drawCurves[index].Locked)
            return;

        var dx = x - _dragCurveOriginX;
        var dy = y - _dragCurveOriginY;
        // While the soft selection is uncommitted, movement is ignored until
        // ShouldCommitCreateToolGeometrySelect accepts the distance from the press and the elapsed
        // milliseconds. The selection then commits and, for a grouped curve, switches to a group
        // drag anchored at the original press so the offset still counts from there.
        if (_dragGeometrySoftSelect && !_dragGeometrySelectCommitted)
        {
            var elapsedMs = Stopwatch.GetElapsedTime(_dragGeometryPressTimestamp).TotalMilliseconds;
            if (!GeometryDrawHitRules.ShouldCommitCreateToolGeometrySelect(Math.Sqrt(dx * dx + dy * dy), elapsedMs))
                return;
            CommitSoftCurveSelect(index);
            if (HasDrawMultiSelection && _drawCurves[index].GroupId.HasValue && TryBeginGroupDrag(_dragCurveOriginX, _dragCurveOriginY))
            {
                DragGroupSelection(x, y);
                return;
            }
        }

        // An undo snapshot is ensured before the first change the gesture makes to the drawing.
        EnsureGeometryMoveUndoPushed();
        ApplyCurveTranslation(index, _dragCurveBaseline, _dragCurveAttachedBaseline, dx, dy);
        RefreshIntersectionPoints();
        // Drag steps use raw offsets; only the release below snaps them.
        DrawStatus = Localization.Localizer.Tf("Draw.CurveMoveTo", MainViewModel.FormatCoord(dx), MainViewModel.FormatCoord(dy));
        PublishDrawScene();
    }

    /// <summary>
    /// Ends a curve gesture. A group drag is finished, a soft press that never qualified as a drag
    /// becomes a point placement, and anything else applies the final snapped translation and
    /// selects the curve.
    /// </summary>
    public void CompleteDrawCurveMove(int index, double x, double y)
    {
        if (_groupDragActive)
        {
            DragGroupSelection(x, y);
            CompleteGroupDrag();
            ResetCurveDragState();
            return;
        }
        if (index < 0 || index >= _drawCurves.Count || _dragCurveBaseline is null)
        {
            ResetCurveDragState();
            return;
        }

        // A release still in the soft-select state is judged by the same distance-and-time rule as
        // a drag step: passing it commits the selection here, failing it turns the gesture into a
        // click.
        if (_dragGeometrySoftSelect && !_dragGeometrySelectCommitted)
        {
            var elapsedMs = Stopwatch.GetElapsedTime(_dragGeometryPressTimestamp).TotalMilliseconds;
            var pressDx = x - _dragCurveOriginX;
            var pressDy = y - _dragCurveOriginY;
            if (GeometryDrawHitRules.ShouldCommitCreateToolGeometrySelect(Math.Sqrt(pressDx * pressDx + pressDy * pressDy), elapsedMs))
            {
                CommitSoftCurveSelect(index);
                if (HasDrawMultiSelection && index < _drawCurves.Count
                    && _drawCurves[index].GroupId.HasValue && TryBeginGroupDrag(_dragCurveOriginX, _dragCurveOriginY))
                {
                    DragGroupSelection(x, y);
                    CompleteGroupDrag();
                    ResetCurveDragState();
                    return;
                }
            }
            else
            {
                // A plain click with a drawing tool: place a point where
                // the press happened instead of moving the curve.
                var originX = _dragCurveOriginX;
                var originY = _dragCurveOriginY;
                // The origin is read into locals first because the drag state is reset before the
                // placement runs.
                ResetCurveDragState();
                PlaceDrawPoint(originX, originY);
                return;
            }
        }

        // Only the committed offset is snapped, so it can differ from the offset shown during the
        // last drag step.
        var dx = SnapCoord(x - _dragCurveOriginX);
        var dy = SnapCoord(y - _dragCurveOriginY);
        var movable = !_drawCurves[index].Locked;
        // Offsets within 1e-12 on both axes count as no move, so a press and release without
        // motion only selects the curve; a locked curve is never translated.
        if (movable && (Math.Abs(dx) > 1e-12 || Math.Abs(dy) > 1e-12))
        {
            EnsureGeometryMoveUndoPushed();
            ApplyCurveTranslation(index, _dragCurveBaseline, _dragCurveAttachedBaseline, dx, dy);
            RefreshIntersectionPoints();
        }

        DrawSelectedCurveIndex = index;
        var moved = movable && (Math.Abs(dx) > 1e-12 || Math.Abs(dy) > 1e-12);
        PreferDrawText(DrawTextTarget.Curve);
        // A plain selection opens the side panel and requests label focus; after a real move focus
        // is left as it was.
        if (!moved)
        {
            FocusSideObject();
            RequestDrawPointLabelFocus();
        }
        DrawStatus = Localization.Localizer.T(moved ? "Draw.CurveMoved" : "Draw.CurveSelected");
        StatusText = Localization.Localizer.T(moved ? "Msg.Curva_spostata" : "Msg.Trascina_la_curva");
        ResetCurveDragState();
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    /// <summary>
    /// Press on a freehand stroke; same soft-select rules as
    /// <see cref="BeginDrawCurveMove"/>.
    /// </summary>
    public int BeginDrawStrokeMove(double x, double y, double hitTolerancePlot, int preferredIndex = -1)
    {
        // Mirrors BeginDrawCurveMove for freehand strokes, except that no attached points are
        // recorded, since only the stroke itself is translated.
        if (!IsDrawMode && !IsDrawPanelOpen) SelectDrawMode();
        if (IsAwaitingLineOrVectorEndpoint()) return -1;

        var index = preferredIndex >= 0 && preferredIndex < _drawStrokes.Count && HasDrawMultiSelection && DrawSelectedStrokeIndices.Contains(preferredIndex)
            ? preferredIndex
            : FindDrawStrokeNear(x, y, hitTolerancePlot * 1.2);
        if (index < 0) return -1;

        var softSelect = IsDrawClickPlaceTool;
        _dragGeometrySoftSelect = softSelect;
        _dragGeometrySelectCommitted = false;
        _dragGeometryPressTimestamp = Stopwatch.GetTimestamp();
        _dragGeometryMoveUndoPushed = false;
        _dragStrokeIndex = index;
        _dragStrokeOriginX = x;
        _dragStrokeOriginY = y;
        _dragStrokeBaseline = _drawStrokes[index];

        if (HasDrawMultiSelection && DrawSelectedStrokeIndices.Contains(index) && TryBeginGroupDrag(x, y))
            return index;

        if (!softSelect)
        {
            CommitSoftStrokeSelect(index);
            if (HasDrawMultiSelection && _drawStrokes[index].GroupId.HasValue)
            {
                TryBeginGroupDrag(x, y);
                return index;
            }
        }
        return index;
    }

    /// <summary>
    /// Same flow as DragDrawCurve, but the stroke is replaced by its baseline translated by the
    /// total offset, and intersection points are not refreshed.
    /// </summary>
    public void DragDrawStroke(int index, double x, double y)
    {
        if (_groupDragActive)
        {
            DragGroupSelection(x, y);
            return;
        }
        if (index < 0 || index >= _drawStrokes.Count || _dragStrokeBaseline is null || index != _dragStrokeIndex || _drawStrokes[index].Locked)
            return;

        var dx = x - _dragStrokeOriginX;
        var dy = y - _dragStrokeOriginY;
        if (_dragGeometrySoftSelect && !_dragGeometrySelectCommitted)
        {
            var elapsedMs = Stopwatch.GetElapsedTime(_dragGeometryPressTimestamp).TotalMilliseconds;
            if (!GeometryDrawHitRules.ShouldCommitCreateToolGeometrySelect(Math.Sqrt(dx * dx + dy * dy), elapsedMs))
                return;
            CommitSoftStrokeSelect(index);
            if (HasDrawMultiSelection && _drawStrokes[index].GroupId.HasValue && TryBeginGroupDrag(_dragStrokeOriginX, _dragStrokeOriginY))
            {
                DragGroupSelection(x, y);
                return;
            }
        }

        EnsureGeometryMoveUndoPushed();
        _drawStrokes[index] = _dragStrokeBaseline.Translate(dx, dy);
        DrawStatus = Localization.Localizer.Tf("Draw.CurveMoveTo", MainViewModel.FormatCoord(dx), MainViewModel.FormatCoord(dy));
        PublishDrawScene();
    }

    /// <summary>
    /// Same release rules as CompleteDrawCurveMove; ResetCurveDragState ends stroke gestures as
    /// well.
    /// </summary>
    public void CompleteDrawStrokeMove(int index, double x, double y)
    {
        if (_groupDragActive)
        {
            DragGroupSelection(x, y);
            CompleteGroupDrag();
            ResetCurveDragState();
            return;
        }
        if (index < 0 || index >= _drawStrokes.Count || _dragStrokeBaseline is null)
        {
            ResetCurveDragState();
            return;
        }

        if (_dragGeometrySoftSelect && !_dragGeometrySelectCommitted)
        {
            var elapsedMs = Stopwatch.GetElapsedTime(_dragGeometryPressTimestamp).TotalMilliseconds;
            var pressDx = x - _dragStrokeOriginX;
            var pressDy = y - _dragStrokeOriginY;
            if (GeometryDrawHitRules.ShouldCommitCreateToolGeometrySelect(Math.Sqrt(pressDx * pressDx + pressDy * pressDy), elapsedMs))
            {
                CommitSoftStrokeSelect(index);
                if (HasDrawMultiSelection && index < _drawStrokes.Count
                    && _drawStrokes[index].GroupId.HasValue && TryBeginGroupDrag(_dragStrokeOriginX, _dragStrokeOriginY))
                {
                    DragGroupSelection(x, y);
                    CompleteGroupDrag();
                    ResetCurveDragState();
                    return;
                }
            }
            else
            {
                // A plain click with a drawing tool: place a point where
                // the press happened instead of moving the stroke.
                var originX = _dragStrokeOriginX;
                var originY = _dragStrokeOriginY;
                ResetCurveDragState();
                PlaceDrawPoint(originX, originY);
                return;
            }
        }

        // The snapped offset is applied once to the press-time baseline, so a stroke moved by
        // several drag steps ends exactly at baseline plus the snapped total.
        var dx = SnapCoord(x - _dragStrokeOriginX);
        var dy = SnapCoord(y - _dragStrokeOriginY);
        var movable = !_drawStrokes[index].Locked;
        if (movable && (Math.Abs(dx) > 1e-12 || Math.Abs(dy) > 1e-12))
        {
            EnsureGeometryMoveUndoPushed();
            _drawStrokes[index] = _dragStrokeBaseline.Translate(dx, dy);
        }

        DrawSelectedStrokeIndex = index;
        var moved = movable && (Math.Abs(dx) > 1e-12 || Math.Abs(dy) > 1e-12);
        PreferDrawText(DrawTextTarget.Stroke);
        if (!moved)
        {
            FocusSideObject();
            RequestDrawPointLabelFocus();
        }
        DrawStatus = Localization.Localizer.T(moved ? "Draw.CurveMoved" : "Draw.CurveSelected");
        StatusText = Localization.Localizer.T(moved ? "Msg.Curva_spostata" : "Msg.Trascina_la_curva");
        ResetCurveDragState();
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    /// <summary>
    /// Commits a soft stroke selection once per gesture: first it switches to Select so the topbar
    /// follows the move, then it keeps an existing multi-selection that already holds the stroke,
    /// or selects the stroke's persistent group, or otherwise makes the stroke the only selection.
    /// </summary>
    private void CommitSoftStrokeSelect(int index)
    {
        if (_dragGeometrySelectCommitted || _dragStrokeBaseline is null)
            return;
        EnsureSelectToolForMove();
        // The flag is set before the early returns, so later drag steps and the release skip this
        // method even when an existing selection was kept.
        _dragGeometrySelectCommitted = true;
        if (HasDrawMultiSelection && DrawSelectedStrokeIndices.Contains(index))
            return;
        if (TrySelectPersistentGroupOfStroke(index))
            return;
        ClearDrawEdgeSelection();
        ClearDrawPointSelection();
        ClearDrawCurveSelection();
        ClearDrawLabelSelection();
        ClearDrawAngleSelection();
        DrawSelectedStrokeIndex = index;
        // Only the stroke slot is filled; every other selection kind was cleared just above.
        ReplaceMultiSelectionWithSingle(strokes: [index]);
        SyncSelectedPointLabelUi();
        PreferDrawText(DrawTextTarget.Stroke);
        CancelDrawPointLabelFocusRequest();
        DrawStatus = Localization.Localizer.T("Draw.CurveSelected");
        StatusText = Localization.Localizer.T("Msg.Trascina_la_curva");
        PublishDrawScene();
    }
}
