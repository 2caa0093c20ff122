/*
 * Handles the labels attached to drawn points, segments, vectors, curves and strokes: committing
 * and clearing their text, dragging them with the pointer, nudging them, and returning them to
 * automatic placement. It also starts a drag of a segment or vector. A label drag runs as
 * BeginDrawLabelMove, then any number of DragDrawLabel calls, then CompleteDrawLabelMove. Begin
 * stores the target and the grab offset in the _dragLabel* fields, and the completion clears them
 * through ResetLabelDragState. Every label edit goes through ApplyLabelOffset or WithLabel on the
 * selected list entry, then PublishDrawScene to redraw. NotifyDrawHistoryCommands is called where
 * an undo step may have been recorded.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
/// <summary>
/// Sets the selected curve's label from raw text and returns false only when no curve index in
/// range is selected. With announce set, the status lines are written even when the text is
/// unchanged, so the user still gets feedback.
/// </summary>
private bool CommitDrawCurveLabel(string raw, bool announce)
{
    if (DrawSelectedCurveIndex is not int index || index < 0 || index >= _drawCurves.Count)
    {
        return false;
    }

    // Input is trimmed, so "  A " is stored as "A", and null is treated as empty.
    string trimmed = (raw ?? string.Empty).Trim();
    // The comparison is ordinal and exact. An unchanged label with announce false returns at once,
    // without an undo step or a redraw.
    if (string.Equals(_drawCurves[index].Label ?? string.Empty, trimmed, StringComparison.Ordinal))
    {
        if (!announce)
        {
            return true;
        }
    }
    else
    {
        // Only one undo step is recorded per label-editing session; the flag stays set until code
        // elsewhere clears it.
        if (!_drawCurveLabelUndoPushed)
        {
            PushDrawUndo();
            _drawCurveLabelUndoPushed = true;
        }

        // Clearing the text also drops the stored offset (null). A label typed later therefore
        // starts at automatic placement; a non-empty label keeps its current offset.
        _drawCurves[index] = _drawCurves[index].WithLabel(
            trimmed,
            string.IsNullOrEmpty(trimmed) ? (GeometryLabelOffset?)null : _drawCurves[index].LabelOffset);
        PublishDrawScene();
        NotifyDrawHistoryCommands();
    }

    if (announce)
    {
        // A blank label is shown as a dash in the status message, not as an empty gap.
        DrawStatus = Localization.Localizer.Tf(
            "Draw.EdgeLabelSet",
            string.IsNullOrWhiteSpace(trimmed) ? "—" : trimmed);
        StatusText = Localization.Localizer.Tf(
            "Draw.EdgeLabelSet",
            string.IsNullOrWhiteSpace(trimmed) ? "—" : trimmed);
    }

    return true;
}

/// <summary>
/// Works like CommitDrawCurveLabel but on the selected stroke. It uses the same once-per-session
/// undo flag as curve labels, so one session covering both records a single undo step.
/// </summary>
private bool CommitDrawStrokeLabel(string raw, bool announce)
{
    if (DrawSelectedStrokeIndex is not int index || index < 0 || index >= _drawStrokes.Count)
    {
        return false;
    }

    string trimmed = (raw ?? string.Empty).Trim();
    if (string.Equals(_drawStrokes[index].Label ?? string.Empty, trimmed, StringComparison.Ordinal))
    {
        if (!announce)
        {
            return true;
        }
    }
    else
    {
        if (!_drawCurveLabelUndoPushed)
        {
            PushDrawUndo();
            _drawCurveLabelUndoPushed = true;
        }

        _drawStrokes[index] = _drawStrokes[index].WithLabel(
            trimmed,
            string.IsNullOrEmpty(trimmed) ? (GeometryLabelOffset?)null : _drawStrokes[index].LabelOffset);
        PublishDrawScene();
        NotifyDrawHistoryCommands();
    }

    if (announce)
    {
        DrawStatus = Localization.Localizer.Tf(
            "Draw.EdgeLabelSet",
            string.IsNullOrWhiteSpace(trimmed) ? "—" : trimmed);
        StatusText = Localization.Localizer.Tf(
            "Draw.EdgeLabelSet",
            string.IsNullOrWhiteSpace(trimmed) ? "—" : trimmed);
    }

    return true;
}

/// <summary>
/// Clears the label of whatever the text editor currently targets. It returns false outside draw
/// mode with the panel closed, when the target has no non-blank text, or when there is no target,
/// so a true result means something was actually removed.
/// </summary>
public bool TryClearSelectedDrawLabel()
{
    if (!IsDrawMode && !IsDrawPanelOpen)
    {
        return false;
    }

    DrawTextTarget target = ResolveDrawTextTarget();
    switch (target)
    {
        // Edge and point labels are cleared through their bound properties and the matching Apply
        // method. Curve and stroke labels are committed directly, after which the editor is
        // refreshed and given focus again.
        case DrawTextTarget.Edge:
            if (string.IsNullOrWhiteSpace(ReadDrawText(DrawTextTarget.Edge)))
            {
                return false;
            }

            DrawSelectedEdgeLabel = string.Empty;
            ApplyDrawEdgeLabel();
            return true;
        case DrawTextTarget.Curve:
            if (string.IsNullOrWhiteSpace(ReadDrawText(DrawTextTarget.Curve)))
            {
                return false;
            }

            // announce is true here, so the status shows the dash message for the now-empty label.
            CommitDrawCurveLabel(string.Empty, announce: true);
            RefreshDrawLabelEditor();
            RequestEditorFocus();
            return true;
        case DrawTextTarget.Stroke:
            if (string.IsNullOrWhiteSpace(ReadDrawText(DrawTextTarget.Stroke)))
            {
                return false;
            }

            CommitDrawStrokeLabel(string.Empty, announce: true);
            RefreshDrawLabelEditor();
            RequestEditorFocus();
            return true;
        case DrawTextTarget.Point:
            if (string.IsNullOrWhiteSpace(ReadDrawText(DrawTextTarget.Point)))
            {
                return false;
            }

            DrawSelectedPointLabel = string.Empty;
            ApplyDrawPointLabel();
            return true;
        default:
            return false;
    }
}

/// <summary>
/// A two-stage cancel. The first call only clears a non-blank label; a later call, once the label
/// is blank, deletes the selected angle or edge.
/// </summary>
[RelayCommand]
    private void CancelSelectedDrawEdge()
    {
        // The angle selection is checked first and shares DrawSelectedEdgeLabel, so an angle's
        // label is cleared before the angle itself is deleted.
        if (HasDrawSelectedAngle)
        {
            if (!string.IsNullOrWhiteSpace(DrawSelectedEdgeLabel))
            {
                DrawSelectedEdgeLabel = string.Empty;
                ApplyDrawEdgeLabel();
                return;
            }

            TryDeleteSelectedDrawAngle();
            return;
        }

        if (!HasDrawSelectedEdge)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(DrawSelectedEdgeLabel))
        {
            DrawSelectedEdgeLabel = string.Empty;
            ApplyDrawEdgeLabel();
            return;
        }

        TryDeleteSelectedDrawEdge();
    }

    /// <summary>
    /// Starts dragging a label. It switches into draw mode if neither the mode nor the panel is
    /// active. It fails only when the kind is None, the index is negative, or the target has no
    /// non-blank label. The grab offset between pointer and label origin is stored so the label
    /// keeps its position under the pointer during the drag.
    /// </summary>
    public bool BeginDrawLabelMove(
        GeometryLabelTargetKind kind,
        int index,
        double pointerX,
        double pointerY,
        double labelOriginX,
        double labelOriginY)
    {
        if (!IsDrawMode && !IsDrawPanelOpen)
        {
            SelectDrawMode();
        }

        if (kind == GeometryLabelTargetKind.None || index < 0 || !LabelExists(kind, index))
        {
            return false;
        }

        // Curve selection and pending focus requests are cleared before the new selection is made,
        // so an older focus request cannot steal focus from the label's owner.
        EnsureSelectToolForMove();
        ClearDrawCurveSelection();
        CancelDrawPointLabelFocusRequest();
        CancelDrawEdgeLabelFocusRequest();

        DrawSelectedLabelKind = kind;
        DrawSelectedLabelIndex = index;
        SelectLabelOwnerForEditing(kind, index);
        _dragLabelKind = kind;
        _dragLabelIndex = index;
        // Example: a pointer at (10, 5) on a label whose origin is (8, 4) stores a grab offset of
        // (2, 1).
        _dragLabelGrabDx = pointerX - labelOriginX;
        _dragLabelGrabDy = pointerY - labelOriginY;
        _dragLabelMoved = false;
        // Resetting this flag lets the first real drag step record exactly one undo entry.
        _dragGeometryMoveUndoPushed = false;

        DrawStatus = Localization.Localizer.T("Draw.LabelSelected");
        StatusText = Localization.Localizer.T("Msg.Trascina_etichetta");
        PublishDrawScene();
        return true;
    }

    /// <summary>
    /// Moves the active label so that its top-left follows the pointer minus the grab offset. Calls
    /// made with no drag in progress are ignored.
    /// </summary>
    public void DragDrawLabel(double x, double y)
    {
        if (_dragLabelKind == GeometryLabelTargetKind.None || _dragLabelIndex < 0)
        {
            return;
        }

        // Continuing the example, a pointer at (12, 7) with grab offset (2, 1) gives a desired
        // top-left of (10, 6).
        double desiredTopLeftX = x - _dragLabelGrabDx;
        double desiredTopLeftY = y - _dragLabelGrabDy;

        if (!TryBuildLabelOffset(
            _dragLabelKind,
            _dragLabelIndex,
            desiredTopLeftX,
            desiredTopLeftY,
            out GeometryLabelOffset offset))
        {
            // If the anchor can no longer be resolved, for example because the index is out of
            // range, this step is skipped and the label stays where it is.
            return;
        }

        if (!_dragLabelMoved)
        {
            _dragLabelMoved = true;
        }

        // Records at most one undo step per drag, however many move events arrive.
        EnsureGeometryMoveUndoPushed();
        ApplyLabelOffset(_dragLabelKind, _dragLabelIndex, offset);
        PublishDrawScene();
    }

    /// <summary>
    /// Ends a label drag. It applies the final position, keeps the label selected, selects its
    /// owner for text editing and requests focus on the matching label editor. Without an active
    /// drag it only clears the drag fields.
    /// </summary>
    public void CompleteDrawLabelMove(double x, double y)
    {
        if (_dragLabelKind == GeometryLabelTargetKind.None || _dragLabelIndex < 0)
        {
            ResetLabelDragState();
            return;
        }

        double desiredTopLeftX = x - _dragLabelGrabDx;
        double desiredTopLeftY = y - _dragLabelGrabDy;
        bool applied = TryBuildLabelOffset(
            _dragLabelKind,
            _dragLabelIndex,
            desiredTopLeftX,
            desiredTopLeftY,
            out GeometryLabelOffset offset);

        // The final offset is applied only if the label was dragged or the computed offset is
        // non-zero beyond 1e-9. A plain click that yields (0, 0) therefore leaves the model and
        // the undo history untouched.
        if (applied && (_dragLabelMoved || Math.Abs(offset.X) > 1e-9 || Math.Abs(offset.Y) > 1e-9))
        {
            EnsureGeometryMoveUndoPushed();
            ApplyLabelOffset(_dragLabelKind, _dragLabelIndex, offset);
        }

        // Kind and index are copied because ResetLabelDragState below sets the drag fields back to
        // None and -1, and they are still needed afterwards.
        GeometryLabelTargetKind editedKind = _dragLabelKind;
        int editedIndex = _dragLabelIndex;

        DrawSelectedLabelKind = editedKind;
        DrawSelectedLabelIndex = editedIndex;
        DrawStatus = Localization.Localizer.T(_dragLabelMoved ? "Draw.LabelMoved" : "Draw.LabelSelected");
        StatusText = Localization.Localizer.T(_dragLabelMoved ? "Msg.Etichetta_spostata" : "Msg.Trascina_etichetta");
        ResetLabelDragState();
        SelectLabelOwnerForEditing(editedKind, editedIndex);
        // Segment and vector labels focus the edge label editor; points, curves and strokes
        // request point label focus.
        if (editedKind == GeometryLabelTargetKind.Point)
        {
            RequestDrawPointLabelFocus();
        }
        else if (editedKind == GeometryLabelTargetKind.Segment || editedKind == GeometryLabelTargetKind.Vector)
        {
            RequestDrawEdgeLabelFocus();
        }
        else if (editedKind == GeometryLabelTargetKind.Curve || editedKind == GeometryLabelTargetKind.Stroke)
        {
            RequestDrawPointLabelFocus();
        }

        PublishDrawScene();
        NotifyDrawHistoryCommands();
    }

    /// <summary>
    /// Makes the label's owning object the current selection for text editing and clears the other
    /// selection kinds. An index out of range for its list leaves the selection unchanged.
    /// </summary>
    private void SelectLabelOwnerForEditing(GeometryLabelTargetKind kind, int index)
    {
        switch (kind)
        {
            case GeometryLabelTargetKind.Point:
                if (index >= 0 && index < _drawPoints.Count)
                {
                    ClearDrawEdgeSelection();
                    ClearDrawAngleSelection();
                    DrawSelectedPointIndex = index;
                    PreferDrawText(DrawTextTarget.Point);
                }

                break;
            case GeometryLabelTargetKind.Segment:
                if (index >= 0 && index < _drawSegments.Count)
                {
                    ClearDrawPointSelection();
                    ClearDrawAngleSelection();
                    // A segment and a vector are never selected together, so the other edge index
                    // is set to null.
                    DrawSelectedVectorIndex = null;
                    DrawSelectedSegmentIndex = index;
                    PreferDrawText(DrawTextTarget.Edge);
                }

                break;
            case GeometryLabelTargetKind.Vector:
                if (index >= 0 && index < _drawVectors.Count)
                {
                    ClearDrawPointSelection();
                    ClearDrawAngleSelection();
                    DrawSelectedSegmentIndex = null;
                    DrawSelectedVectorIndex = index;
                    PreferDrawText(DrawTextTarget.Edge);
                }

                break;
            case GeometryLabelTargetKind.Curve:
                if (index >= 0 && index < _drawCurves.Count)
                {
                    ClearDrawPointSelection();
                    ClearDrawEdgeSelection();
                    ClearDrawAngleSelection();
                    DrawSelectedCurveIndex = index;
                    PreferDrawText(DrawTextTarget.Curve);
                }

                break;
            case GeometryLabelTargetKind.Stroke:
                if (index >= 0 && index < _drawStrokes.Count)
                {
                    ClearDrawPointSelection();
                    ClearDrawEdgeSelection();
                    ClearDrawAngleSelection();
                    DrawSelectedCurveIndex = -1;
                    DrawSelectedStrokeIndex = index;
                    PreferDrawText(DrawTextTarget.Stroke);
                }

                break;
        }
    }

    /// <summary>Remove a user-authored label offset and return it to automatic placement.</summary>
    public bool ResetDrawLabelToAutomatic(GeometryLabelTargetKind kind, int index)
    {
        if (kind == GeometryLabelTargetKind.None || index < 0 || !LabelExists(kind, index))
        {
            return false;
        }

        if (!HasCustomLabelOffset(kind, index))
        {
            DrawSelectedLabelKind = kind;
            DrawSelectedLabelIndex = index;
            ClearDrawPointSelection();
            ClearDrawEdgeSelection();
            ClearDrawCurveSelection();
            PublishDrawScene();
            return true;
        }

        // The undo step is recorded before the offset is set to null, so undo restores the
        // user-placed position.
        PushDrawUndo();
        ApplyLabelOffset(kind, index, null);
        DrawSelectedLabelKind = kind;
        DrawSelectedLabelIndex = index;
        ClearDrawPointSelection();
        ClearDrawEdgeSelection();
        ClearDrawCurveSelection();
        DrawStatus = Localization.Localizer.T("Draw.LabelAutoPosition");
        StatusText = Localization.Localizer.T("Msg.Etichetta_posizione_automatica");
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        return true;
    }

    /// <summary>
    /// Applies ResetDrawLabelToAutomatic to the current label selection and returns false when none
    /// exists.
    /// </summary>
    public bool ResetSelectedDrawLabelToAutomatic()
    {
        if (HasDrawSelectedLabel)
        {
            return ResetDrawLabelToAutomatic(DrawSelectedLabelKind, DrawSelectedLabelIndex.Value);
        }

        return false;
    }

    /// <summary>
    /// Moves the selected label by (dx, dy) relative to its stored offset; a missing offset counts
    /// as the default value. Each call records its own undo step, so every nudge can be undone
    /// separately.
    /// </summary>
    public bool NudgeSelectedDrawLabel(double dx, double dy)
    {
        if (!HasDrawSelectedLabel || DrawSelectedLabelIndex is not int index)
        {
            return false;
        }

        GeometryLabelTargetKind kind = DrawSelectedLabelKind;
        // The anchor is not used here; the call only confirms that the target still exists and can
        // be placed.
        if (!TryGetLabelAnchor(kind, index, out _, out _))
        {
            return false;
        }

        GeometryLabelOffset current = GetLabelOffsetOrDefault(kind, index);
        // Example: a stored offset of (1, 0.5) with dx = 0.25 and dy = 0 becomes (1.25, 0.5),
        // which then passes through Clamped(4.0) before being stored.
        GeometryLabelOffset next = new GeometryLabelOffset(
            current.X + dx,
            current.Y + dy).Clamped(4.0);

        PushDrawUndo();
        ApplyLabelOffset(kind, index, next);
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        return true;
    }

    /// <summary>
    /// Clears the label selection and any drag in progress at the same time.
    /// </summary>
    private void ClearDrawLabelSelection()
    {
        DrawSelectedLabelKind = GeometryLabelTargetKind.None;
        DrawSelectedLabelIndex = -1;
        ResetLabelDragState();
    }

    /// <summary>
    /// The undo flag is not reset here; BeginDrawLabelMove and BeginDrawEdgeMove reset it when a
    /// new drag starts.
    /// </summary>
    private void ResetLabelDragState()
    {
        _dragLabelKind = GeometryLabelTargetKind.None;
        _dragLabelIndex = -1;
        _dragLabelGrabDx = 0;
        _dragLabelGrabDy = 0;
        _dragLabelMoved = false;
    }

    /// <summary>
    /// A label counts as existing only if its index is in range and its text is not blank. Blank
    /// labels therefore cannot be dragged or reset.
    /// </summary>
    private bool LabelExists(GeometryLabelTargetKind kind, int index)
    {
        return kind switch
        {
            GeometryLabelTargetKind.Point => index >= 0 && index < _drawPoints.Count && !string.IsNullOrWhiteSpace(_drawPoints[index].Label),
            GeometryLabelTargetKind.Segment => index >= 0 && index < _drawSegments.Count && !string.IsNullOrWhiteSpace(_drawSegments[index].Label),
            GeometryLabelTargetKind.Vector => index >= 0 && index < _drawVectors.Count && !string.IsNullOrWhiteSpace(_drawVectors[index].Label),
            GeometryLabelTargetKind.Curve => index >= 0 && index < _drawCurves.Count && !string.IsNullOrWhiteSpace(_drawCurves[index].Label),
            GeometryLabelTargetKind.Stroke => index >= 0 && index < _drawStrokes.Count && !string.IsNullOrWhiteSpace(_drawStrokes[index].Label),
            _ => false
        };
    }

    /// <summary>
    /// True only for an in-range target whose element reports a custom offset; anything else,
    /// including kind None, gives false.
    /// </summary>
    private bool HasCustomLabelOffset(GeometryLabelTargetKind kind, int index)
    {
        return kind switch
        {
            GeometryLabelTargetKind.Point => index >= 0 && index < _drawPoints.Count && _drawPoints[index].HasCustomLabelOffset,
            GeometryLabelTargetKind.Segment => index >= 0 && index < _drawSegments.Count && _drawSegments[index].HasCustomLabelOffset,
            GeometryLabelTargetKind.Vector => index >= 0 && index < _drawVectors.Count && _drawVectors[index].HasCustomLabelOffset,
            GeometryLabelTargetKind.Curve => index >= 0 && index < _drawCurves.Count && _drawCurves[index].HasCustomLabelOffset,
            GeometryLabelTargetKind.Stroke => index >= 0 && index < _drawStrokes.Count && _drawStrokes[index].HasCustomLabelOffset,
            _ => false
        };
    }

    /// <summary>
    /// Returns the stored offset, or the default value when the offset is null, the index is out of
    /// range or the kind is None.
    /// </summary>
    private GeometryLabelOffset GetLabelOffsetOrDefault(GeometryLabelTargetKind kind, int index)
    {
        return kind switch
        {
            GeometryLabelTargetKind.Point when index >= 0 && index < _drawPoints.Count =>
                _drawPoints[index].LabelOffset.GetValueOrDefault(),
            GeometryLabelTargetKind.Segment when index >= 0 && index < _drawSegments.Count =>
                _drawSegments[index].LabelOffset.GetValueOrDefault(),
            GeometryLabelTargetKind.Vector when index >= 0 && index < _drawVectors.Count =>
                _drawVectors[index].LabelOffset.GetValueOrDefault(),
            GeometryLabelTargetKind.Curve when index >= 0 && index < _drawCurves.Count =>
                _drawCurves[index].LabelOffset.GetValueOrDefault(),
            GeometryLabelTargetKind.Stroke when index >= 0 && index < _drawStrokes.Count =>
                _drawStrokes[index].LabelOffset.GetValueOrDefault(),
            _ => default
        };
    }

    /// <summary>
    /// Gives the point a label is positioned from and returns false when there is none; ax and ay
    /// are then left at 0. Points use their own coordinates. Segments and vectors use their
    /// midpoint, so (0, 0) to (4, 2) gives (2, 1). Curves and strokes rely on
    /// GeometryCurveLabel.TryAnchor, which can fail.
    /// </summary>
    private bool TryGetLabelAnchor(GeometryLabelTargetKind kind, int index, out double ax, out double ay)
    {
        ax = ay = 0;
        switch (kind)
        {
            case GeometryLabelTargetKind.Point:
                if (index >= 0 && index < _drawPoints.Count)
                {
                    ax = _drawPoints[index].X;
                    ay = _drawPoints[index].Y;
                    return true;
                }

                break;
            case GeometryLabelTargetKind.Segment:
                if (index >= 0 && index < _drawSegments.Count)
                {
                    ax = (_drawSegments[index].X1 + _drawSegments[index].X2) * 0.5;
                    ay = (_drawSegments[index].Y1 + _drawSegments[index].Y2) * 0.5;
                    return true;
                }

                break;
            case GeometryLabelTargetKind.Vector:
                if (index >= 0 && index < _drawVectors.Count)
                {
                    ax = (_drawVectors[index].X1 + _drawVectors[index].X2) * 0.5;
                    ay = (_drawVectors[index].Y1 + _drawVectors[index].Y2) * 0.5;
                    return true;
                }

                break;
            case GeometryLabelTargetKind.Curve:
                if (index >= 0 && index < _drawCurves.Count
                    && GeometryCurveLabel.TryAnchor(_drawCurves[index], out ax, out ay))
                {
                    return true;
                }

                break;
            case GeometryLabelTargetKind.Stroke:
                if (index >= 0 && index < _drawStrokes.Count
                    && GeometryCurveLabel.TryAnchor(_drawStrokes[index], out ax, out ay))
                {
                    return true;
                }

                break;
        }

        return false;
    }

    /// <summary>
    /// Turns a desired label top-left into an offset relative to the target's anchor. It returns
    /// false only when TryGetLabelAnchor fails, and that check also guarantees the list indexing
    /// below is in range.
    /// </summary>
    private bool TryBuildLabelOffset(
        GeometryLabelTargetKind kind,
        int index,
        double originX,
        double originY,
        out GeometryLabelOffset offset)
    {
        offset = default;
        if (!TryGetLabelAnchor(kind, index, out double ax, out double ay))
        {
            return false;
        }

        // Points, curves and strokes use the point-based calculation, with curves and strokes
        // wrapped as a temporary point at their anchor. Segments and vectors measure from the edge
        // center.
        offset = kind switch
        {
            GeometryLabelTargetKind.Point => GeometryLabelPlacement.OffsetFromPointTopLeft(
                _drawPoints[index],
                originX,
                originY),
            GeometryLabelTargetKind.Segment => GeometryLabelPlacement.OffsetFromEdgeCenter(
                _drawSegments[index].X1,
                _drawSegments[index].Y1,
                _drawSegments[index].X2,
                _drawSegments[index].Y2,
                originX,
                originY),
            GeometryLabelTargetKind.Vector => GeometryLabelPlacement.OffsetFromEdgeCenter(
                _drawVectors[index].X1,
                _drawVectors[index].Y1,
                _drawVectors[index].X2,
                _drawVectors[index].Y2,
                originX,
                originY),
            GeometryLabelTargetKind.Curve when GeometryCurveLabel.TryAnchor(
                _drawCurves[index], out double cx, out double cy) =>
                GeometryLabelPlacement.OffsetFromPointTopLeft(
                    GeometryCurveLabel.AsPoint(cx, cy, _drawCurves[index].Label, _drawCurves[index].LabelOffset),
                    originX,
                    originY),
            GeometryLabelTargetKind.Stroke when GeometryCurveLabel.TryAnchor(
                _drawStrokes[index], out double sx, out double sy) =>
                GeometryLabelPlacement.OffsetFromPointTopLeft(
                    GeometryCurveLabel.AsPoint(sx, sy, _drawStrokes[index].Label, _drawStrokes[index].LabelOffset),
                    originX,
                    originY),
            _ => default
        };

        return true;
    }

    /// <summary>
    /// Stores an offset on the target, where null means automatic placement. Point, segment and
    /// vector elements are read into a local, changed and written back. Curves and strokes are
    /// replaced through WithLabel with their label text unchanged. An out-of-range index changes
    /// nothing.
    /// </summary>
    private void ApplyLabelOffset(GeometryLabelTargetKind kind, int index, GeometryLabelOffset? offset)
    {
        switch (kind)
        {
            case GeometryLabelTargetKind.Point:
                if (index >= 0 && index < _drawPoints.Count)
                {
                    GeometryPoint p = _drawPoints[index];
                    p.LabelOffset = offset;
                    _drawPoints[index] = p;
                }

                break;
            case GeometryLabelTargetKind.Segment:
                if (index >= 0 && index < _drawSegments.Count)
                {
                    GeometrySegment s = _drawSegments[index];
                    s.LabelOffset = offset;
                    _drawSegments[index] = s;
                }

                break;
            case GeometryLabelTargetKind.Vector:
                if (index >= 0 && index < _drawVectors.Count)
                {
                    GeometryVector v = _drawVectors[index];
                    v.LabelOffset = offset;
                    _drawVectors[index] = v;
                }

                break;
            case GeometryLabelTargetKind.Curve:
                if (index >= 0 && index < _drawCurves.Count)
                {
                    _drawCurves[index] = _drawCurves[index].WithLabel(_drawCurves[index].Label, offset);
                }

                break;
            case GeometryLabelTargetKind.Stroke:
                if (index >= 0 && index < _drawStrokes.Count)
                {
                    _drawStrokes[index] = _drawStrokes[index].WithLabel(_drawStrokes[index].Label, offset);
                }

                break;
        }
    }

    /// <summary>
    /// Starts dragging the segment or vector nearest to (x, y). It returns false while a line or
    /// vector endpoint is still awaited, or when nothing lies within hitTolerancePlot. The out
    /// parameters report which kind was hit, with -1 for the other kind.
    /// </summary>
    public bool BeginDrawEdgeMove(double x, double y, double hitTolerancePlot, out int segmentIndex, out int vectorIndex, int preferredSegment = -1, int preferredVector = -1)
    {
        segmentIndex = -1;
        vectorIndex = -1;
        // Leftover state from an earlier edge drag is cleared first, so an early return leaves no
        // partly set drag state.
        ResetEdgeDragState();

        if (!IsDrawMode && !IsDrawPanelOpen)
        {
            SelectDrawMode();
        }

        if (IsAwaitingLineOrVectorEndpoint())
        {
            return false;
        }

        int nearestSegment = FindDrawSegmentNear(x, y, hitTolerancePlot);
        int nearestVector = FindDrawVectorNear(x, y, hitTolerancePlot);

        // A preferred segment or vector replaces the hit-test result only when it belongs to the
        // active multi-selection. Clicking inside a group then drags that group even if another
        // edge lies closer.
        if (preferredSegment >= 0
            && preferredSegment < _drawSegments.Count
            && HasDrawMultiSelection
            && DrawSelectedSegmentIndices.Contains(preferredSegment))
        {
            nearestSegment = preferredSegment;
            nearestVector = -1;
        }
        else if (preferredVector >= 0
                 && preferredVector < _drawVectors.Count
                 && HasDrawMultiSelection
                 && DrawSelectedVectorIndices.Contains(preferredVector))
        {
            nearestVector = preferredVector;
            nearestSegment = -1;
        }

        if (nearestSegment < 0 && nearestVector < 0)
        {
            return false;
        }

        // A missing candidate gets double.MaxValue, so the nearer kind is chosen below; on an
        // exact tie the vector wins because the comparison is <=.
        double segDist = nearestSegment < 0
            ? double.MaxValue
            : GeometryArrowHead.DistanceToEdge(x, y, _drawSegments[nearestSegment], InfiniteSolidThrough(_drawSegments[nearestSegment]));
        double vecDist = nearestVector < 0
            ? double.MaxValue
            : GeometryArrowHead.DistanceToSegment(
                x,
                y,
                _drawVectors[nearestVector].X1,
                _drawVectors[nearestVector].Y1,
                _drawVectors[nearestVector].X2,
                _drawVectors[nearestVector].Y2);

        bool clickTool = IsDrawClickPlaceTool;
        // Click-to-place tools only soft-select the edge, and that selection is not yet committed.
        // The press time is taken from Stopwatch ticks.
        _dragGeometrySoftSelect = clickTool;
        _dragGeometrySelectCommitted = false;
        _dragGeometryPressTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        _dragGeometryMoveUndoPushed = false;
        // The press position and the edge's original endpoints are kept as the base for later move
        // steps.
        _dragEdgeOriginX = x;
        _dragEdgeOriginY = y;
        _dragEdgeMoved = false;

        if (vecDist <= segDist)
        {
            GeometryVector v = _drawVectors[nearestVector];
            _dragEdgeVectorIndex = nearestVector;
            _dragEdgeSegmentIndex = -1;
            _dragEdgeX1 = v.X1;
            _dragEdgeY1 = v.Y1;
            _dragEdgeX2 = v.X2;
            _dragEdgeY2 = v.Y2;
            _dragEdgeLabel = v.Label ?? string.Empty;
            vectorIndex = nearestVector;
        }
        else
        {
            GeometrySegment s = _drawSegments[nearestSegment];
            _dragEdgeSegmentIndex = nearestSegment;
            _dragEdgeVectorIndex = -1;
            _dragEdgeX1 = s.X1;
            _dragEdgeY1 = s.Y1;
            _dragEdgeX2 = s.X2;
            _dragEdgeY2 = s.Y2;
            _dragEdgeLabel = s.Label ?? string.Empty;
            segmentIndex = nearestSegment;
        }

        // Endpoints are matched to draw points by exact coordinates, and either index can be
        // missing when no point sits exactly at an endpoint.
        _dragEdgePointIndex1 = FindExactDrawPointIndex(_dragEdgeX1, _dragEdgeY1);
        _dragEdgePointIndex2 = FindExactDrawPointIndex(_dragEdgeX2, _dragEdgeY2);

        // An edge that is part of the multi-selection starts a group drag when TryBeginGroupDrag
        // succeeds.
        if (HasDrawMultiSelection
            && ((segmentIndex >= 0 && DrawSelectedSegmentIndices.Contains(segmentIndex))
                || (vectorIndex >= 0 && DrawSelectedVectorIndices.Contains(vectorIndex))))
        {
            if (TryBeginGroupDrag(x, y))
            {
                return true;
            }
        }

        // For tools other than click-place, a persistent group containing the edge is selected and
        // dragged as a whole. Otherwise the single edge becomes the committed selection.
        // Click-place tools keep the soft selection.
        if (!clickTool)
        {
            bool groupSelected = segmentIndex >= 0
                ? TrySelectPersistentGroupOfSegment(segmentIndex)
                : vectorIndex >= 0 && TrySelectPersistentGroupOfVector(vectorIndex);
            if (groupSelected && TryBeginGroupDrag(x, y))
            {
                return true;
            }

            CommitSoftEdgeSelect();
        }

        // Any hit that got this far reports success, even when no group drag was started.
        return true;
    }
}
