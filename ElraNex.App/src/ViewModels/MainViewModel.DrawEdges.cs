/*
 * Handles dragging a drawn segment or vector (an "edge") and the styling of selected strokes.
 * During a press, the _dragEdge* fields hold the pressed edge's indices, its shared point indices,
 * its starting endpoints, its label and the press origin. DragDrawEdge runs on each pointer move,
 * and CompleteDrawEdgeMove runs on release and ends by clearing that state through
 * ResetEdgeDragState. A press made with a creation tool starts as a soft select: nothing is
 * selected or moved until GeometryDrawHitRules accepts the distance and hold time, and if it never
 * does, the release places a point instead. The style methods select a target, push one undo step
 * and rewrite the segment, vector, curve and stroke styles together, or those of a whole
 * persistent group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Services;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Every move measures dx and dy from the press origin, not from the previous move, and
    /// ApplyEdgeTranslation adds them to the stored starting endpoints, so repeated moves never
    /// accumulate error.
    /// </summary>
    public void DragDrawEdge(int segmentIndex, int vectorIndex, double x, double y)
    {
            // Once a group drag has begun, every move goes to the group, whatever indices are
            // passed.
            if (_groupDragActive)
            {
                DragGroupSelection(x, y);
                return;
            }

            // Moves reported for any segment or vector other than the pressed one are ignored.
            if (!IsActiveEdgeDrag(segmentIndex, vectorIndex))
            {
                return;
            }

            double dx = x - _dragEdgeOriginX;
            double dy = y - _dragEdgeOriginY;
            // Until the hit rule accepts the distance and hold time, a soft press neither selects
            // nor moves anything.
            if (_dragGeometrySoftSelect && !_dragGeometrySelectCommitted)
            {
                double heldMs = Stopwatch.GetElapsedTime(_dragGeometryPressTimestamp).TotalMilliseconds;
                if (!GeometryDrawHitRules.ShouldCommitCreateToolGeometrySelect(
                        Math.Sqrt(dx * dx + dy * dy), heldMs))
                {
                    return;
                }

                // If the pressed edge is already part of the multi-selection, CommitSoftEdgeSelect
                // leaves that selection intact. A group drag started at the press origin then
                // takes over this move.
                CommitSoftEdgeSelect();
                // Premuto su un membro di un gruppo multi-selezione: trascina il gruppo
                // intero invece del singolo segmento.
                if (!_groupDragActive && HasDrawMultiSelection
                    && TryBeginGroupDrag(_dragEdgeOriginX, _dragEdgeOriginY))
                {
                    DragGroupSelection(x, y);
                    return;
                }
            }

            // Latches once the squared offset reaches 0.0004, which is a distance of 0.02. For
            // example, dx = 0.015 and dy = 0.015 give 0.00045, which latches. The flag stays set
            // until ResetEdgeDragState, even if the pointer comes back to the origin.
            if (!_dragEdgeMoved && dx * dx + dy * dy >= 0.0004)
            {
                _dragEdgeMoved = true;
            }

            if (_dragGeometrySoftSelect && !_dragGeometrySelectCommitted)
            {
                return;
            }

            // A locked edge is never translated and pushes no undo step. The status still reports
            // what is selected.
            bool canDrag = !IsDraggedEdgeLocked();
            if (canDrag && _dragEdgeMoved)
            {
                // The undo push waits for the moved latch, so a press that stays still leaves no
                // undo entry. ResetEdgeDragState clears _dragGeometryMoveUndoPushed, so the next
                // drag can push again.
                EnsureGeometryMoveUndoPushed();
            }

            if (canDrag)
            {
                // Mid-drag offsets are applied raw. Snapping happens only on release.
                ApplyEdgeTranslation(dx, dy);
                RefreshIntersectionPoints();
                DrawStatus = Localization.Localizer.Tf("Draw.EdgeMoveTo", FormatCoord(dx), FormatCoord(dy));
            }
            else if (_dragEdgeSegmentIndex >= 0)
            {
                DrawStatus = Localization.Localizer.T(SegmentStatusKey(_dragEdgeSegmentIndex, false));
            }
            else
            {
                DrawStatus = Localization.Localizer.T("Draw.VectorSelected");
            }

            // The scene is republished on every move, including moves on a locked edge, so the
            // status change shows.
            PublishDrawScene();
    }

    /// <summary>
    /// Runs on release with the final pointer position. It settles a group drag, a soft press or an
    /// edge move, then updates the selection, the status and the command states.
    /// </summary>
    public void CompleteDrawEdgeMove(int segmentIndex, int vectorIndex, double x, double y)
    {
            // The last position is applied before the group drag is completed. Edge state is
            // cleared as well, because the group drag may have started from an edge press.
            if (_groupDragActive)
            {
                DragGroupSelection(x, y);
                CompleteGroupDrag();
                ResetEdgeDragState();
                return;
            }

            if (!IsActiveEdgeDrag(segmentIndex, vectorIndex))
            {
                // State is cleared even on a mismatch, so the next press starts fresh.
                ResetEdgeDragState();
                return;
            }

            // The same hit rule is checked once more at release. A press held long enough commits
            // here even without movement, while a short, still click becomes point placement.
            if (_dragGeometrySoftSelect && !_dragGeometrySelectCommitted)
            {
                double heldMs = Stopwatch.GetElapsedTime(_dragGeometryPressTimestamp).TotalMilliseconds;
                double softDx = x - _dragEdgeOriginX;
                double softDy = y - _dragEdgeOriginY;
                if (GeometryDrawHitRules.ShouldCommitCreateToolGeometrySelect(
                        Math.Sqrt(softDx * softDx + softDy * softDy), heldMs))
                {
                    CommitSoftEdgeSelect();
                    if (!_groupDragActive && HasDrawMultiSelection
                        && TryBeginGroupDrag(_dragEdgeOriginX, _dragEdgeOriginY))
                    {
                        DragGroupSelection(x, y);
                        CompleteGroupDrag();
                        ResetEdgeDragState();
                        return;
                    }
                }
                else
                {
                    // The origin is copied and edge state is cleared before the point is placed,
                    // so PlaceDrawPoint runs with no edge drag in progress. The point goes at the
                    // press origin, not the release position.
                    double placeX = _dragEdgeOriginX;
                    double placeY = _dragEdgeOriginY;
                    ResetEdgeDragState();
                    PlaceDrawPoint(placeX, placeY);
                    return;
                }
            }

            // Snapping is applied to the offset rather than to each endpoint, so both ends shift
            // by the same snapped amount and the edge keeps its shape.
            double coordDx = SnapCoord(x - _dragEdgeOriginX);
            double coordDy = SnapCoord(y - _dragEdgeOriginY);
            // A drag counts as a move if the 0.02 latch was set or the snapped offset differs from
            // zero by more than 1e-12. A locked edge is never a move.
            bool moved = !IsDraggedEdgeLocked()
                && (_dragEdgeMoved || Math.Abs(coordDx) > 1e-12 || Math.Abs(coordDy) > 1e-12);
            if (moved)
            {
                EnsureGeometryMoveUndoPushed();
                // The snapped offset replaces the last raw one, because translation always starts
                // from the original endpoints.
                ApplyEdgeTranslation(coordDx, coordDy);
                RefreshIntersectionPoints();
                // One end can be pinned by an immobile point while the other moves, and the result
                // can collapse or coincide with another edge. That is why cleanup follows the
                // translation.
                RemoveZeroLengthEdges();
                RemoveDuplicateEdges();
            }

            // A segment index, when set, decides the selection and messages. Otherwise the vector
            // index does.
            if (_dragEdgeSegmentIndex >= 0)
            {
                DrawSelectedSegmentIndex = _dragEdgeSegmentIndex;
                DrawStatus = Localization.Localizer.T(SegmentStatusKey(_dragEdgeSegmentIndex, moved));
                StatusText = Localization.Localizer.T(SegmentMsgKey(_dragEdgeSegmentIndex, moved));
            }
            else
            {
                DrawSelectedVectorIndex = _dragEdgeVectorIndex;
                DrawStatus = Localization.Localizer.T(moved ? "Draw.VectorMoved" : "Draw.VectorSelected");
                StatusText = Localization.Localizer.T(moved ? "Msg.Vettore_spostato" : "Msg.Trascina_il_vettore");
            }

            SyncSelectedEdgeLabelUi();
            ResetEdgeDragState();
            if (moved)
            {
                // Angles are pruned only after a real move, since only a move can change which
                // angles are supported.
                PruneUnsupportedAngles();
            }
            PublishDrawScene();
            NotifyDrawHistoryCommands();
            ClearDrawCommand.NotifyCanExecuteChanged();
            InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
            // A plain click without a move hands focus to the side panel and the edge label
            // editor.
            if (!moved)
            {
                FocusSideObject();
                RequestDrawEdgeLabelFocus();
            }
    }

    /// <summary>
    /// Turns a soft press into a real selection. The committed flag makes repeat calls do nothing.
    /// It switches to the select tool and keeps an existing multi-selection that already holds the
    /// pressed edge. Otherwise it selects the edge's persistent group if it has one, and failing
    /// that it clears every other selection and selects the edge alone.
    /// </summary>
    private void CommitSoftEdgeSelect()
    {
            if (_dragGeometrySelectCommitted)
            {
                return;
            }

            EnsureSelectToolForMove();
            _dragGeometrySelectCommitted = true;

            if (HasDrawMultiSelection)
            {
                // The selection is left as it is, so the callers can start a group drag from the
                // press.
                if (_dragEdgeSegmentIndex >= 0 && DrawSelectedSegmentIndices.Contains(_dragEdgeSegmentIndex)
                    || _dragEdgeVectorIndex >= 0 && DrawSelectedVectorIndices.Contains(_dragEdgeVectorIndex))
                {
                    return;
                }
            }

            // Persistent group: clicking a group member selects the whole group, so a plain
            // press-drag moves the group.
            if (_dragEdgeSegmentIndex >= 0 && TrySelectPersistentGroupOfSegment(_dragEdgeSegmentIndex))
            {
                return;
            }

            if (_dragEdgeVectorIndex >= 0 && TrySelectPersistentGroupOfVector(_dragEdgeVectorIndex))
            {
                return;
            }

            // Point, curve, label and angle selections are cleared, along with pending label focus
            // requests, so only the edge stays selected.
            ClearDrawPointSelection();
            SyncSelectedPointLabelUi();
            ClearDrawCurveSelection();
            ClearDrawLabelSelection();
            ClearDrawAngleSelection();
            CancelDrawPointLabelFocusRequest();
            CancelDrawEdgeLabelFocusRequest();

            // The vector branch is checked first, and each branch clears the other kind's single
            // index.
            if (_dragEdgeVectorIndex >= 0)
            {
                DrawSelectedSegmentIndex = null;
                DrawSelectedVectorIndex = _dragEdgeVectorIndex;
                ReplaceMultiSelectionWithSingle(null, null, [_dragEdgeVectorIndex], null, null, null);
                DrawStatus = Localization.Localizer.T("Draw.VectorSelected");
                StatusText = Localization.Localizer.T("Msg.Trascina_il_vettore");
            }
            else if (_dragEdgeSegmentIndex >= 0)
            {
                DrawSelectedVectorIndex = null;
                DrawSelectedSegmentIndex = _dragEdgeSegmentIndex;
                ReplaceMultiSelectionWithSingle(null, [_dragEdgeSegmentIndex], null, null, null, null);
                DrawStatus = Localization.Localizer.T(SegmentStatusKey(_dragEdgeSegmentIndex, false));
                StatusText = Localization.Localizer.T(SegmentMsgKey(_dragEdgeSegmentIndex, false));
            }

            SyncSelectedEdgeLabelUi();
            PreferDrawText(DrawTextTarget.Edge);
            PublishDrawScene();
    }

    /// <summary>
    /// Moves both press timestamps back so the elapsed time reads longer. Milliseconds are
    /// converted to Stopwatch ticks: 500 ms at a frequency of 10,000,000 ticks per second gives
    /// 5,000,000 ticks. Zero or negative input changes nothing.
    /// </summary>
    public void AdvanceDrawGeometryPressForTests(double milliseconds)
    {
            if (milliseconds <= 0)
            {
                return;
            }

            long offset = (long)(milliseconds / 1000.0 * Stopwatch.Frequency);
            _dragGeometryPressTimestamp -= offset;
            _drawPointPressTimestamp -= offset;
    }

    /// <summary>
    /// The &gt;= 0 guards stop -1 from matching the cleared state, which also uses -1.
    /// </summary>
    private bool IsActiveEdgeDrag(int segmentIndex, int vectorIndex)
    {
            return segmentIndex >= 0 && segmentIndex == _dragEdgeSegmentIndex
                || vectorIndex >= 0 && vectorIndex == _dragEdgeVectorIndex;
    }

    /// <summary>
    /// A valid segment index decides the result. An index out of range counts as unlocked.
    /// </summary>
    private bool IsDraggedEdgeLocked()
    {
            if (_dragEdgeSegmentIndex >= 0 && _dragEdgeSegmentIndex < _drawSegments.Count)
            {
                return _drawSegments[_dragEdgeSegmentIndex].Locked;
            }

            return _dragEdgeVectorIndex >= 0 && _dragEdgeVectorIndex < _drawVectors.Count
                && _drawVectors[_dragEdgeVectorIndex].Locked;
    }

    /// <summary>
    /// Moves the pressed edge by the offset from its starting endpoints. An end on a shared point
    /// moves that point through ApplyDrawPointPosition and then reads back where the point actually
    /// landed. An end on an immobile point stays pinned. For example, (0,0)-(2,0) moved by (1,1)
    /// becomes (1,1)-(3,1), or (0,0)-(3,1) if the first point is immobile.
    /// </summary>
    private void ApplyEdgeTranslation(double dx, double dy)
    {
            if (IsDraggedEdgeLocked())
            {
                return;
            }

            double newX1 = _dragEdgeX1 + dx;
            double newY1 = _dragEdgeY1 + dy;
            double newX2 = _dragEdgeX2 + dx;
            double newY2 = _dragEdgeY2 + dy;

            if (_dragEdgePointIndex1 >= 0 && _dragEdgePointIndex1 < _drawPoints.Count)
            {
                if (IsDrawPointImmobile(_dragEdgePointIndex1))
                {
                    newX1 = _drawPoints[_dragEdgePointIndex1].X;
                    newY1 = _drawPoints[_dragEdgePointIndex1].Y;
                }
                else
                {
                    ApplyDrawPointPosition(_dragEdgePointIndex1, newX1, newY1);
                    newX1 = _drawPoints[_dragEdgePointIndex1].X;
                    newY1 = _drawPoints[_dragEdgePointIndex1].Y;
                }
            }

            // When both ends share one point index, that point is moved only once.
            if (_dragEdgePointIndex2 >= 0 && _dragEdgePointIndex2 < _drawPoints.Count
                && _dragEdgePointIndex2 != _dragEdgePointIndex1)
            {
                if (IsDrawPointImmobile(_dragEdgePointIndex2))
                {
                    newX2 = _drawPoints[_dragEdgePointIndex2].X;
                    newY2 = _drawPoints[_dragEdgePointIndex2].Y;
                }
                else
                {
                    ApplyDrawPointPosition(_dragEdgePointIndex2, newX2, newY2);
                    newX2 = _drawPoints[_dragEdgePointIndex2].X;
                    newY2 = _drawPoints[_dragEdgePointIndex2].Y;
                }
            }

            if (_dragEdgeSegmentIndex >= 0 && _dragEdgeSegmentIndex < _drawSegments.Count)
            {
                // The label is written back from _dragEdgeLabel with the new coordinates.
                _drawSegments[_dragEdgeSegmentIndex] = _drawSegments[_dragEdgeSegmentIndex] with
                {
                    X1 = newX1, Y1 = newY1,
                    X2 = newX2, Y2 = newY2,
                    Label = _dragEdgeLabel
                };
            }
            else if (_dragEdgeVectorIndex >= 0 && _dragEdgeVectorIndex < _drawVectors.Count)
            {
                _drawVectors[_dragEdgeVectorIndex] = _drawVectors[_dragEdgeVectorIndex] with
                {
                    X1 = newX1, Y1 = newY1,
                    X2 = newX2, Y2 = newY2,
                    Label = _dragEdgeLabel
                };
            }
    }

    /// <summary>
    /// Only indices, flags and the label are cleared. Origin and endpoint coordinates stay as they
    /// were and are overwritten by the next press. Setting the indices to -1 makes IsActiveEdgeDrag
    /// false.
    /// </summary>
    private void ResetEdgeDragState()
    {
            _dragEdgeSegmentIndex = -1;
            _dragEdgeVectorIndex = -1;
            _dragEdgePointIndex1 = -1;
            _dragEdgePointIndex2 = -1;
            _dragEdgeMoved = false;
            _dragEdgeLabel = string.Empty;
            _dragGeometrySoftSelect = false;
            _dragGeometrySelectCommitted = false;
            _dragGeometryMoveUndoPushed = false;
    }

    /// <summary>
    /// Returns the first point at exactly these coordinates, using PointsEqual, and skips
    /// label-role points and curve control points. It returns -1 when no point matches.
    /// </summary>
    private int FindExactDrawPointIndex(double x, double y)
    {
            for (int i = 0; i < _drawPoints.Count; i++)
            {
                GeometryPoint point = _drawPoints[i];
                if (point.Role != GeometryPointRole.Label && !point.IsCurveControl
                    && PointsEqual(point.X, point.Y, x, y))
                {
                    return i;
                }
            }

            return -1;
    }

    /// <summary>
    /// Reuses an existing visible point within pointer tolerance as shared vertex.
    /// </summary>
    private void ResolveDrawClickCoordinates(double x, double y, out double sx, out double sy)
    {
            int anchor = FindJoinableDrawPointNear(x, y, 0.75);
            if (anchor >= 0)
            {
                double px = _drawPoints[anchor].X;
                double py = _drawPoints[anchor].Y;
                // An anchor that equals the pending point is not reused. In that case the click
                // falls through to grid snapping. A pending value that is not a GeometryPoint
                // always allows the anchor.
                if (_drawPending is not GeometryPoint prev
                    || !PointsEqual(px, py, prev.X, prev.Y))
                {
                    sx = px;
                    sy = py;
                    return;
                }
            }

            sx = SnapCoord(x);
            sy = SnapCoord(y);
    }

    /// <summary>
    /// Returns the nearest label-free, non-control point within the tolerance, which is inclusive,
    /// or -1. The comparison is strict, so on equal distances the lower index wins.
    /// </summary>
    private int FindJoinableDrawPointNear(double x, double y, double tolerancePlot)
    {
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < _drawPoints.Count; i++)
            {
                GeometryPoint point = _drawPoints[i];
                if (point.Role == GeometryPointRole.Label || point.IsCurveControl)
                {
                    continue;
                }

                double dx = point.X - x;
                double dy = point.Y - y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist <= tolerancePlot && dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }

            return best;
    }

    private void ClearDrawPointSelection()
    {
            DrawSelectedPointIndex = -1;
    }

    private void ClearDrawCurveSelection()
    {
            DrawSelectedCurveIndex = -1;
            DrawSelectedStrokeIndex = -1;
    }

    private void ClearDrawAngleSelection()
    {
            DrawSelectedAngleIndex = -1;
            // Both the single angle index and the multi-index list are reset.
            DrawSelectedAngleIndices = EmptyIndexList;
    }

    /// <summary>
    /// _suppressDrawLabelCommit stays true while the label properties are assigned and is reset in
    /// finally even if an assignment throws. The delete commands and the curve-delete property are
    /// then refreshed because the point selection may have changed.
    /// </summary>
    private void SyncSelectedPointLabelUi()
    {
            _suppressDrawLabelCommit = true;
            try
            {
                if (DrawSelectedPointIndex is int idx && idx >= 0 && idx < _drawPoints.Count)
                {
                    HasDrawSelectedPoint = true;
                    DrawSelectedPointLabel = _drawPoints[idx].Label ?? string.Empty;
                }
                else
                {
                    HasDrawSelectedPoint = false;
                    DrawSelectedPointLabel = string.Empty;
                }
            }
            finally
            {
                _suppressDrawLabelCommit = false;
            }

            DeleteSelectedDrawPointCommand.NotifyCanExecuteChanged();
            DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(DeleteKeyRemovesSelectedCurve));
            RefreshDrawLabelEditor();
    }

    /// <summary>
    /// A segment selection is preferred over a vector selection. A vector's label goes through
    /// GeometryVectorLabel.DisplayText, while a segment's raw label is used, with null shown as
    /// empty.
    /// </summary>
    private void SyncSelectedEdgeLabelUi()
    {
            _suppressDrawLabelCommit = true;
            try
            {
                OnPropertyChanged(nameof(HasDrawSelectedEdge));
                if (DrawSelectedSegmentIndex is int segIdx && segIdx >= 0 && segIdx < _drawSegments.Count)
                {
                    DrawSelectedEdgeLabel = _drawSegments[segIdx].Label ?? string.Empty;
                    return;
                }
                else if (DrawSelectedVectorIndex is int vecIdx && vecIdx >= 0 && vecIdx < _drawVectors.Count)
                {
                    DrawSelectedEdgeLabel = GeometryVectorLabel.DisplayText(_drawVectors[vecIdx].Label);
                    return;
                }
                else
                {
                    DrawSelectedEdgeLabel = string.Empty;
                }
            }
            finally
            {
                _suppressDrawLabelCommit = false;
            }

            RefreshDrawLabelEditor();
    }

    /// <summary>
    /// Both edge indices are cleared before the label UI is resynced, so the editor shows an empty
    /// label.
    /// </summary>
    private void ClearDrawEdgeSelection()
    {
            DrawSelectedSegmentIndex = null;
            DrawSelectedVectorIndex = null;
            CancelDrawEdgeLabelFocusRequest();
            SyncSelectedEdgeLabelUi();
    }

    /// <summary>
    /// Selects one segment alone after a bounds check, entering draw mode only when neither draw
    /// mode nor the panel is active. It returns false for a bad index, and the toggle methods below
    /// use that as their guard.
    /// </summary>
    public bool TrySelectDrawSegment(int index)
    {
            if (index < 0 || index >= _drawSegments.Count)
            {
                return false;
            }

            if (!IsDrawMode && !IsDrawPanelOpen)
            {
                SelectDrawMode();
            }

            ClearDrawPointSelection();
            ClearDrawCurveSelection();
            ClearDrawAngleSelection();
            DrawSelectedVectorIndex = null;
            DrawSelectedSegmentIndex = index;
            SyncSelectedEdgeLabelUi();
            PreferDrawText(DrawTextTarget.Edge);
            PublishDrawScene();
            return true;
    }

    /// <summary>
    /// The undo step is pushed before the record is replaced, so undo restores the previous dash
    /// state.
    /// </summary>
    public void ToggleDrawSegmentDashed(int index)
    {
            if (!TrySelectDrawSegment(index))
            {
                return;
            }

            PushDrawUndo();
            GeometrySegment segment = _drawSegments[index];
            _drawSegments[index] = segment with { Dashed = !segment.Dashed };
            PublishDrawScene();
    }

    public void ToggleDrawSegmentThick(int index)
    {
            if (!TrySelectDrawSegment(index))
            {
                return;
            }

            PushDrawUndo();
            GeometrySegment segment = _drawSegments[index];
            // Thick and Thin exclude each other. Turning one on clears the other, while turning it
            // off leaves the other as it was. For example, Thin = true and Thick = false becomes
            // Thick = true and Thin = false.
            bool newThick = !segment.Thick;
            _drawSegments[index] = segment with
            {
                Thick = newThick,
                Thin = newThick ? false : segment.Thin
            };
            PublishDrawScene();
    }

    public void ToggleDrawSegmentThin(int index)
    {
            if (!TrySelectDrawSegment(index))
            {
                return;
            }

            PushDrawUndo();
            GeometrySegment segment = _drawSegments[index];
            bool newThin = !segment.Thin;
            _drawSegments[index] = segment with
            {
                Thin = newThin,
                Thick = newThin ? false : segment.Thick
            };
            PublishDrawScene();
    }

    public void SetDrawSegmentColor(int index, GeometrySegmentColor color)
    {
            // Setting the same color returns early, so no empty undo step is pushed.
            if (!TrySelectDrawSegment(index) || _drawSegments[index].Color == color)
            {
                return;
            }

            PushDrawUndo();
            _drawSegments[index] = _drawSegments[index] with { Color = color };
            // The polygon color is kept in step with the segment after the change.
            SyncPolygonColorFromSegment(index, color);
            PublishDrawScene();
    }

    public bool SelectDrawStyleTarget(DrawStyleTargetKind kind, int index)
    {
            // A styling control moves focus to its sidebar, firing an async LostFocus that
            // would collapse the multi-selection. Preserve the selection while the target
            // is selected.
            if (TryKeepPersistentGroupForStyleTarget(kind, index))
            {
                return true;
            }

            // Only the given kind's index is set. The other selected indices stay, so
            // SelectedStrokeStyles may yield several styles. The flag is reset in finally, which
            // also covers the early false returns.
            _preserveDrawStrokeSelection = true;
            try
            {
                switch (kind)
                {
                    case DrawStyleTargetKind.Segment:
                        if (index < 0 || index >= _drawSegments.Count)
                        {
                            return false;
                        }

                        DrawSelectedSegmentIndex = index;
                        break;
                    case DrawStyleTargetKind.Vector:
                        if (index < 0 || index >= _drawVectors.Count)
                        {
                            return false;
                        }

                        DrawSelectedVectorIndex = index;
                        break;
                    case DrawStyleTargetKind.Curve:
                        if (index < 0 || index >= _drawCurves.Count)
                        {
                            return false;
                        }

                        DrawSelectedCurveIndex = index;
                        break;
                    case DrawStyleTargetKind.Stroke:
                        if (index < 0 || index >= _drawStrokes.Count)
                        {
                            return false;
                        }

                        DrawSelectedStrokeIndex = index;
                        break;
                    default:
                        return false;
                }
            }
            finally
            {
                _preserveDrawStrokeSelection = false;
            }

            ClearDrawAngleSelection();
            PublishDrawScene();
            return true;
    }

    public GeometryStrokeStyle DrawStyleOf(DrawStyleTargetKind kind, int index)
    {
            // Any unknown kind or out-of-range index gives the default style.
            return kind switch
            {
                DrawStyleTargetKind.Segment when index >= 0 && index < _drawSegments.Count
                    => _drawSegments[index].StrokeStyle,
                DrawStyleTargetKind.Vector when index >= 0 && index < _drawVectors.Count
                    => _drawVectors[index].StrokeStyle,
                DrawStyleTargetKind.Curve when index >= 0 && index < _drawCurves.Count
                    => _drawCurves[index].StrokeStyle,
                DrawStyleTargetKind.Stroke when index >= 0 && index < _drawStrokes.Count
                    => _drawStrokes[index].StrokeStyle,
                _ => default,
            };
    }

    public void ToggleSelectedDrawDashed(DrawStyleTargetKind kind, int index)
    {
            if (!SelectDrawStyleTarget(kind, index))
            {
                return;
            }

            // The new value comes from the clicked item alone and then applies to every selected
            // stroke. If the clicked item is dashed and another selected one is not, both end up
            // not dashed.
            bool target = !DrawStyleOf(kind, index).Dashed;
            RewriteSelectedStrokeStyles(s => s with { Dashed = target });
    }

    public void ToggleSelectedDrawThin(DrawStyleTargetKind kind, int index)
    {
            if (!SelectDrawStyleTarget(kind, index))
            {
                return;
            }

            bool target = !DrawStyleOf(kind, index).Thin;
            // Only Thin is changed here. Thick keeps its current value.
            RewriteSelectedStrokeStyles(s => s with { Thin = target });
    }

    public void ToggleSelectedDrawThick(DrawStyleTargetKind kind, int index)
    {
            if (!SelectDrawStyleTarget(kind, index))
            {
                return;
            }

            bool target = !DrawStyleOf(kind, index).Thick;
            RewriteSelectedStrokeStyles(s => s with { Thick = target });
    }

    /// <summary>
    /// Colors the selected strokes, unless all of them already have the given color.
    /// </summary>
    public void SetSelectedDrawColor(DrawStyleTargetKind kind, int index, GeometrySegmentColor color)
    {
            if (!SelectDrawStyleTarget(kind, index))
            {
                return;
            }

            // All is true on an empty sequence, so with nothing selected this returns as well.
            if (SelectedStrokeStyles().All(s => s.Color == color))
            {
                return;
            }

            RewriteSelectedStrokeStyles(s => s with { Color = color });
    }

    /// <summary>
    /// Yields the style of each kind that has a valid selected index. There are four kinds, in a
    /// fixed order.
    /// </summary>
    private IEnumerable<GeometryStrokeStyle> SelectedStrokeStyles()
    {
            if (DrawSelectedSegmentIndex is int segment && segment >= 0 && segment < _drawSegments.Count)
            {
                yield return _drawSegments[segment].StrokeStyle;
            }

            if (DrawSelectedVectorIndex is int vector && vector >= 0 && vector < _drawVectors.Count)
            {
                yield return _drawVectors[vector].StrokeStyle;
            }

            if (DrawSelectedCurveIndex is int curve && curve >= 0 && curve < _drawCurves.Count)
            {
                yield return _drawCurves[curve].StrokeStyle;
            }

            if (DrawSelectedStrokeIndex is int stroke && stroke >= 0 && stroke < _drawStrokes.Count)
            {
                yield return _drawStrokes[stroke].StrokeStyle;
            }
    }

    /// <summary>
    /// A selection acting as one unit goes to the group rewrite. Otherwise, with nothing selected,
    /// it returns before pushing undo, so no empty step is added.
    /// </summary>
    private void RewriteSelectedStrokeStyles(Func<GeometryStrokeStyle, GeometryStrokeStyle> change)
    {
            if (SelectionActsAsOneUnit())
            {
                RewritePersistentGroupStrokeStyles(change);
                return;
            }

            if (!SelectedStrokeStyles().Any())
            {
                return;
            }

            PushDrawUndo();

            if (DrawSelectedSegmentIndex is int segment && segment >= 0 && segment < _drawSegments.Count)
            {
                GeometrySegment current = _drawSegments[segment];
                GeometryStrokeStyle next = change(current.StrokeStyle);
                // Segments take only Dashed, Thick, Color and Thin from the new style. Vectors,
                // curves and strokes take the whole style.
                _drawSegments[segment] = current with
                {
                    Dashed = next.Dashed,
                    Thick = next.Thick,
                    Color = next.Color,
                    Thin = next.Thin,
                };
            }

            if (DrawSelectedVectorIndex is int vector && vector >= 0 && vector < _drawVectors.Count)
            {
                GeometryVector current = _drawVectors[vector];
                _drawVectors[vector] = current with { StrokeStyle = change(current.StrokeStyle) };
            }

            if (DrawSelectedCurveIndex is int curve && curve >= 0 && curve < _drawCurves.Count)
            {
                GeometryFittedCurve current = _drawCurves[curve];
                _drawCurves[curve] = current.WithStrokeStyle(change(current.StrokeStyle));
            }

            if (DrawSelectedStrokeIndex is int stroke && stroke >= 0 && stroke < _drawStrokes.Count)
            {
                GeometryStroke current = _drawStrokes[stroke];
                _drawStrokes[stroke] = current.WithStrokeStyle(change(current.StrokeStyle));
            }

            PublishDrawScene();
    }

    /// <summary>
    /// Rewrites every unlocked, in-range member of the persistent group. Undo is pushed first. If
    /// every member was skipped, that entry is removed again and PopHiddenUndoFrame runs, so no
    /// empty undo step remains and the scene is not republished.
    /// </summary>
    private void RewritePersistentGroupStrokeStyles(Func<GeometryStrokeStyle, GeometryStrokeStyle> change)
    {
            PushDrawUndo();
            bool changed = false;

            foreach (int index in DrawSelectedSegmentIndices)
            {
                if (index >= 0 && index < _drawSegments.Count && !_drawSegments[index].Locked)
                {
                    GeometrySegment current = _drawSegments[index];
                    GeometryStrokeStyle next = change(current.StrokeStyle);
                    _drawSegments[index] = current with
                    {
                        Dashed = next.Dashed,
                        Thick = next.Thick,
                        Color = next.Color,
                        Thin = next.Thin,
                    };
                    changed = true;
                }
            }

            foreach (int index in DrawSelectedVectorIndices)
            {
                if (index >= 0 && index < _drawVectors.Count && !_drawVectors[index].Locked)
                {
                    GeometryVector current = _drawVectors[index];
                    _drawVectors[index] = current with { StrokeStyle = change(current.StrokeStyle) };
                    changed = true;
                }
            }

            foreach (int index in DrawSelectedCurveIndices)
            {
                if (index >= 0 && index < _drawCurves.Count && !_drawCurves[index].Locked)
                {
                    GeometryFittedCurve current = _drawCurves[index];
                    _drawCurves[index] = current.WithStrokeStyle(change(current.StrokeStyle));
                    changed = true;
                }
            }

            foreach (int index in DrawSelectedStrokeIndices)
            {
                if (index >= 0 && index < _drawStrokes.Count && !_drawStrokes[index].Locked)
                {
                    GeometryStroke current = _drawStrokes[index];
                    _drawStrokes[index] = current.WithStrokeStyle(change(current.StrokeStyle));
                    changed = true;
                }
            }

            if (!changed)
            {
                if (_drawUndoStack.Count > 0)
                {
                    _drawUndoStack.RemoveAt(_drawUndoStack.Count - 1);
                    PopHiddenUndoFrame();
                }

                // History commands are refreshed even when nothing changed, because the undo stack
                // was touched.
                NotifyDrawHistoryCommands();
                return;
            }

            PublishDrawScene();
    }
}
