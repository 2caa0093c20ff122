/*
 * Handles locking of drawing elements, pointer hit tests on edges, and dragging and dropping
 * points in the drawing canvas, all working on the shared lists `_drawPoints`, `_drawSegments`,
 * `_drawVectors`, `_drawCurves`, `_drawStrokes` and `_drawAngles` and on the selection indices.
 * Points are tied to segments and vectors only by equal coordinates through `PointsEqual`, so
 * locking an edge cascades to the points found at its ends, and a point stays locked while any
 * locked edge or attached locked curve still holds it. A drag goes through `DragDrawPoint`, which
 * waits for a commit threshold, pushes one undo frame per press and moves the point freely.
 * `CompleteDrawPointMove` then either joins the point onto another line endpoint or snaps it to
 * the grid. After either path it removes degenerate edges, refreshes intersections and republishes
 * the scene.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Reads the group id of the item named by `kind` and `index`; an index outside its list or an
    /// unhandled kind gives null. The result is whatever `TrySelectPersistentGroup` reports for
    /// that id.
    /// </summary>
    private bool TryKeepPersistentGroupForStyleTarget(DrawStyleTargetKind kind, int index)
    {
        var id = kind switch
        {
            DrawStyleTargetKind.Segment when index >= 0 && index < _drawSegments.Count =>
                _drawSegments[index].GroupId,
            DrawStyleTargetKind.Vector when index >= 0 && index < _drawVectors.Count =>
                _drawVectors[index].GroupId,
            DrawStyleTargetKind.Curve when index >= 0 && index < _drawCurves.Count =>
                _drawCurves[index].GroupId,
            DrawStyleTargetKind.Stroke when index >= 0 && index < _drawStrokes.Count =>
                _drawStrokes[index].GroupId,
            _ => (Guid?)null,
        };
        if (!TrySelectPersistentGroup(id))
        {
            return false;
        }

        return true;
    }

    // DRAW LOCK
    /// <summary>
    /// Opzioni del menu «Blocco» per la selezione corrente: se la selezione agisce come un'unica
    /// unità e contiene elementi sia bloccati sia sbloccati, si offre solo «Blocca».
    /// </summary>
    public (bool Lock, bool Unlock) GetDrawLockMenuOptions()
    {
        // In the one-unit case a mixed selection offers only Lock. For example, two segments with
        // one locked give (true, false); all locked gives (false, true); an empty selection gives
        // (false, false).
        if (SelectionActsAsOneUnit())
        {
            var anyLocked = false;
            var anyUnlocked = false;
            foreach (var locked in EnumerateMultiSelectionLockStates())
            {
                if (locked)
                {
                    anyLocked = true;
                }
                else
                {
                    anyUnlocked = true;
                }
            }

            if (anyLocked && anyUnlocked)
            {
                return (true, false);
            }

            return (Lock: anyUnlocked, Unlock: anyLocked);
        }

        // Here each singly selected kind adds its flag independently, so a locked point and an
        // unlocked segment selected together offer both Lock and Unlock.
        var canLock = false;
        var canUnlock = false;
        foreach (var locked in EnumerateSelectedLockStates())
        {
            if (locked)
            {
                canUnlock = true;
            }
            else
            {
                canLock = true;
            }
        }

        return (canLock, canUnlock);
    }

    /// <summary>
    /// Yields one lock flag per multi-selected index across all six kinds, silently skipping stale
    /// indices that no longer fit their list. Callers only test whether any flag is true or false,
    /// so the order of kinds does not matter.
    /// </summary>
    private IEnumerable<bool> EnumerateMultiSelectionLockStates()
    {
        foreach (var index in DrawSelectedPointIndices)
        {
            if (index >= 0 && index < _drawPoints.Count)
            {
                yield return _drawPoints[index].Locked;
            }
        }

        foreach (var index in DrawSelectedSegmentIndices)
        {
            if (index >= 0 && index < _drawSegments.Count)
            {
                yield return _drawSegments[index].Locked;
            }
        }

        foreach (var index in DrawSelectedVectorIndices)
        {
            if (index >= 0 && index < _drawVectors.Count)
            {
                yield return _drawVectors[index].Locked;
            }
        }

        foreach (var index in DrawSelectedCurveIndices)
        {
            if (index >= 0 && index < _drawCurves.Count)
            {
                yield return _drawCurves[index].Locked;
            }
        }

        foreach (var index in DrawSelectedStrokeIndices)
        {
            if (index >= 0 && index < _drawStrokes.Count)
            {
                yield return _drawStrokes[index].Locked;
            }
        }

        // Anche gli angoli selezionati contano per lo stato di blocco.
        foreach (var index in DrawSelectedAngleIndices)
        {
            if (index >= 0 && index < _drawAngles.Count)
            {
                yield return _drawAngles[index].Locked;
            }
        }
    }

    /// <summary>
    /// Blocca gli elementi della selezione.
    /// </summary>
    public void LockSelectedDrawItems() => SetAreaSelectedLockState(true);

    /// <summary>
    /// Sblocca gli elementi della selezione.
    /// </summary>
    public void UnlockSelectedDrawItems() => SetAreaSelectedLockState(false);

    /// <summary>
    /// Seleziona un punto per gestirne il blocco (menu «Blocco»), come per i segmenti.
    /// </summary>
    public bool SelectDrawPointForLock(int index)
    {
        if (index < 0 || index >= _drawPoints.Count)
        {
            return false;
        }

        // Group membership is checked first. An existing multi-selection that contains the point
        // is kept. Otherwise the point replaces the multi-selection, so the lock rows act on it
        // alone, and edge, curve and angle selections are cleared. The method returns false only
        // for an out-of-range index.
        if (TrySelectPersistentGroupOfPoint(index))
        {
            // The point becomes the primary selection while its group selection is left in place,
            // and the label editor is synced to it.
            DrawSelectedPointIndex = index;
            SyncSelectedPointLabelUi();
            PublishDrawScene();
            return true;
        }

        // La selezione multipla resta se il punto ne fa parte, come per i segmenti/curve.
        if (HasDrawMultiSelection && DrawSelectedPointIndices.Contains(index))
        {
            DrawSelectedPointIndex = index;
            SyncSelectedPointLabelUi();
            PublishDrawScene();
            return true;
        }

        // Edge, curve and angle selections are cleared before the multi-selection is replaced, so
        // nothing else remains selected alongside the point.
        ClearDrawEdgeSelection();
        ClearDrawCurveSelection();
        ClearDrawAngleSelection();
        DrawSelectedPointIndex = index;
        ReplaceMultiSelectionWithSingle([index]);
        SyncSelectedPointLabelUi();
        PublishDrawScene();
        return true;
    }

    /// <summary>
    /// Applies `locked` to every singly selected element as one undoable step. It returns before
    /// touching undo when nothing valid is selected.
    /// </summary>
    private void SetSelectedDrawLockState(bool locked)
    {
        if (!EnumerateSelectedLockStates().Any())
        {
            return;
        }

        // The snapshot is taken before any mutation so that undo restores the previous lock
        // states; it is removed again below if nothing actually changed.
        PushDrawUndo();
        var changed = false;

        if (DrawSelectedPointIndex is { } pointIndex
            && pointIndex >= 0 && pointIndex < _drawPoints.Count)
        {
            // `|=` is used rather than an early return, so every selected kind is processed even
            // after one has already reported a change.
            changed |= SetPointLocked(pointIndex, locked);
        }

        if (DrawSelectedSegmentIndex is { } segmentIndex
            && segmentIndex >= 0 && segmentIndex < _drawSegments.Count)
        {
            changed |= SetSegmentLocked(segmentIndex, locked);
        }

        if (DrawSelectedVectorIndex is { } vectorIndex
            && vectorIndex >= 0 && vectorIndex < _drawVectors.Count)
        {
            changed |= SetVectorLocked(vectorIndex, locked);
        }

        if (DrawSelectedCurveIndex is { } curveIndex
            && curveIndex >= 0 && curveIndex < _drawCurves.Count)
        {
            changed |= SetCurveLocked(curveIndex, locked);
        }

        if (DrawSelectedStrokeIndex is { } strokeIndex
            && strokeIndex >= 0 && strokeIndex < _drawStrokes.Count)
        {
            // Il tratto si sostituisce con una copia che ha il nuovo stato di blocco.
            var stroke = _drawStrokes[strokeIndex];
            if (stroke.Locked != locked)
            {
                _drawStrokes[strokeIndex] = stroke.WithLocked(locked);
                changed = true;
            }
        }

        // Anche gli angoli selezionati si bloccano/sbloccano.
        if (DrawSelectedAngleIndex is { } angleIndex
            && angleIndex >= 0 && angleIndex < _drawAngles.Count)
        {
            changed |= SetAngleLocked(angleIndex, locked);
        }

        // No element changed, for example because an unlock was refused for a point held by a
        // locked parent. The empty undo frame and its hidden companion are dropped so undo does
        // not gain a no-op step, and the status reports the element as locked.
        if (!changed)
        {
            if (_drawUndoStack.Count > 0)
            {
                _drawUndoStack.RemoveAt(_drawUndoStack.Count - 1);
                PopHiddenUndoFrame();
            }

            DrawStatus = Localizer.T("Draw.Locked");
            StatusText = Localizer.T("Msg.Elemento_bloccato");
            NotifyDrawHistoryCommands();

            return;
        }

        // Per velocità: lo stato blocco vive nei modelli — nessun riavvolgimento del documento completo
        PublishDrawScene();
        // Lock state affects which delete actions apply, so their commands and the delete-button
        // visibility are re-queried.
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawPointCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        DrawStatus = Localizer.T(locked ? "Draw.Locked" : "Draw.Unlocked");
        StatusText = Localizer.T(locked ? "Msg.Elemento_bloccato" : "Msg.Elemento_sbloccato");
        NotifyDrawHistoryCommands();
    }

    /// <summary>
    /// Yields the lock flag of each singly selected element that still exists, at most one per kind
    /// and six in total. An empty sequence means there is nothing to lock or unlock.
    /// </summary>
    private IEnumerable<bool> EnumerateSelectedLockStates()
    {
        if (DrawSelectedPointIndex is { } pointIndex
            && pointIndex >= 0 && pointIndex < _drawPoints.Count)
        {
            yield return _drawPoints[pointIndex].Locked;
        }

        if (DrawSelectedSegmentIndex is { } segmentIndex
            && segmentIndex >= 0 && segmentIndex < _drawSegments.Count)
        {
            yield return _drawSegments[segmentIndex].Locked;
        }

        if (DrawSelectedVectorIndex is { } vectorIndex
            && vectorIndex >= 0 && vectorIndex < _drawVectors.Count)
        {
            yield return _drawVectors[vectorIndex].Locked;
        }

        if (DrawSelectedCurveIndex is { } curveIndex
            && curveIndex >= 0 && curveIndex < _drawCurves.Count)
        {
            yield return _drawCurves[curveIndex].Locked;
        }

        if (DrawSelectedStrokeIndex is { } strokeIndex
            && strokeIndex >= 0 && strokeIndex < _drawStrokes.Count)
        {
            yield return _drawStrokes[strokeIndex].Locked;
        }

        // L'angolo selezionato va incluso per far apparire il
        // menù di blocco/sblocco.
        if (DrawSelectedAngleIndex is { } angleIndex
            && angleIndex >= 0 && angleIndex < _drawAngles.Count)
        {
            yield return _drawAngles[angleIndex].Locked;
        }
    }

    /// <summary>
    /// Returns true only when the stored flag actually changes. An out-of-range index or an
    /// unchanged state returns false.
    /// </summary>
    private bool SetPointLocked(int index, bool locked)
    {
        if (index < 0 || index >= _drawPoints.Count)
        {
            return false;
        }

        var point = _drawPoints[index];
        if (point.Locked == locked)
        {
            return false;
        }

        // Un punto agganciato a un elemento bloccato non si può sbloccare direttamente.
        if (!locked && IsPointOwnedByLockedParent(point))
        {
            return false;
        }

        // The point record is replaced by a copy carrying the new flag; the list never holds a
        // mutated instance.
        _drawPoints[index] = point with { Locked = locked };

        return true;
    }

    /// <summary>
    /// No bounds check here; callers pass an index they have already validated. The segment is
    /// written before its endpoints so that, on unlock, `IsEndpointRequiredLocked` no longer counts
    /// this segment as holding them.
    /// </summary>
    private bool SetSegmentLocked(int index, bool locked)
    {
        var segment = _drawSegments[index];
        var changed = segment.Locked != locked;
        _drawSegments[index] = segment with { Locked = locked };
        // Non-short-circuit `|` ensures both endpoints are always updated, even when the segment
        // flag alone already changed.
        return changed
               | SetEndpointLocked(segment.X1, segment.Y1, locked)
               | SetEndpointLocked(segment.X2, segment.Y2, locked);
    }

    /// <summary>
    /// Same pattern as `SetSegmentLocked`: the vector is stored first so its own old locked state
    /// cannot keep its endpoints locked during an unlock.
    /// </summary>
    private bool SetVectorLocked(int index, bool locked)
    {
        var vector = _drawVectors[index];
        var changed = vector.Locked != locked;
        _drawVectors[index] = vector with { Locked = locked };
        return changed
               | SetEndpointLocked(vector.X1, vector.Y1, locked)
               | SetEndpointLocked(vector.X2, vector.Y2, locked);
    }

    /// <summary>
    /// The curve is written first because `SetPointLocked` asks `IsPointOwnedByLockedParent`, which
    /// reads the curve's current flag. Storing the unlocked curve beforehand lets its attached
    /// points unlock.
    /// </summary>
    private bool SetCurveLocked(int index, bool locked)
    {
        var curve = _drawCurves[index];
        var changed = curve.Locked != locked;
        _drawCurves[index] = curve.WithLocked(locked);

        // I punti agganciati alla curva seguono il suo lock.
        var curveId = curve.Id;
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            var point = _drawPoints[i];
            // Points with the `CurveControl` role are skipped, so a curve's own control points
            // keep their lock state.
            if (point.AttachedCurveId != curveId
                || point.Role == GeometryPointRole.CurveControl)
            {
                continue;
            }

            changed |= SetPointLocked(i, locked);
        }

        return changed;
    }

    /// <summary>
    /// Acts on every non-control point lying exactly at (`x`, `y`), since several coincident points
    /// may sit on one edge end. It returns true if any of them changed.
    /// </summary>
    private bool SetEndpointLocked(double x, double y, bool locked)
    {
        var changed = false;
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            var point = _drawPoints[i];
            if (point.Role == GeometryPointRole.CurveControl
                || point.IsCurveControl
                || !PointsEqual(point.X, point.Y, x, y))
            {
                continue;
            }

            if (locked)
            {
                // I punti di estremità si bloccano quando si blocca il bordo.
                changed |= SetPointLocked(i, true);
                continue;
            }

            // Sblocco del bordo: si sbloccano i punti di estremità, a meno che restino
            // obbligati da un altro bordo bloccato o da una curva bloccata a cui sono agganciati.
            if (IsEndpointRequiredLocked(x, y, -1, -1))
            {
                continue;
            }

            // A negative index from `FindCurveIndexById` is treated as no attached curve.
            if (point.AttachedCurveId is Guid attachedCurveId
                && FindCurveIndexById(attachedCurveId) is var curveIndex
                && curveIndex >= 0
                && _drawCurves[curveIndex].Locked)
            {
                // Curva ancora bloccata: il punto resta agganciato e bloccato.
                continue;
            }

            changed |= SetPointLocked(i, false);
        }

        return changed;
    }

    /// <summary>
    /// Indica se un segmento o un vettore bloccato (esclusi quelli indicati) ha un estremo
    /// nel punto dato.
    /// </summary>
    private bool IsEndpointRequiredLocked(double x, double y, int excludeSegment, int excludeVector)
    {
        for (var i = 0; i < _drawSegments.Count; i++)
        {
            if (i == excludeSegment)
            {
                continue;
            }

            var segment = _drawSegments[i];
            if (segment.Locked
                && (PointsEqual(segment.X1, segment.Y1, x, y)
                    || PointsEqual(segment.X2, segment.Y2, x, y)))
            {
                return true;
            }
        }

        for (var i = 0; i < _drawVectors.Count; i++)
        {
            if (i == excludeVector)
            {
                continue;
            }

            var vector = _drawVectors[i];
            if (vector.Locked
                && (PointsEqual(vector.X1, vector.Y1, x, y)
                    || PointsEqual(vector.X2, vector.Y2, x, y)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Punti bloccati o agganciati a un elemento bloccato (non si spostano).
    /// </summary>
    private bool IsDrawPointImmobile(int index)
    {
        if (index < 0 || index >= _drawPoints.Count)
        {
            return false;
        }

        var point = _drawPoints[index];
        return point.Locked || IsPointOwnedByLockedParent(point);
    }

    /// <summary>
    /// Il punto è estremo di un bordo bloccato o è agganciato a una curva bloccata.
    /// </summary>
    private bool IsPointOwnedByLockedParent(GeometryPoint point)
    {
        if (IsEndpointRequiredLocked(point.X, point.Y, -1, -1))
        {
            return true;
        }

        // Un punto agganciato a una curva bloccata resta bloccato.
        return point.AttachedCurveId is Guid attachedCurveId
               && FindCurveIndexById(attachedCurveId) is var curveIndex
               && curveIndex >= 0
               && _drawCurves[curveIndex].Locked;
    }

    /// <summary>
    /// Returns the index of the nearest segment within `tolerancePlot`, or -1 if none is close
    /// enough. The strict `&lt;` keeps the lower index on equal distances.
    /// </summary>
    private int FindDrawSegmentNear(double x, double y, double tolerancePlot)
    {
        var bestIndex = -1;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < _drawSegments.Count; i++)
        {
            var segment = _drawSegments[i];
            // La retta infinita si clicca anche oltre i punti che definiscono
            // il suo tratto pieno.
            var extent = InfiniteSolidThrough(segment);
            // For a finite segment the extent is null and the distance is measured to the segment
            // alone.
            var distance = GeometryArrowHead.DistanceToEdge(x, y, segment, extent);
            if (distance <= tolerancePlot && distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Punti per cui passa il tratto pieno di una retta infinita,
    /// oppure <c>null</c> se il segmento non è una retta infinita.
    /// </summary>
    private IReadOnlyList<(double X, double Y)>? InfiniteSolidThrough(GeometrySegment segment)
    {
        return segment.Infinite
            ? GeometryInfiniteLineStroke.CollectSolidThroughPoints(
                segment, _drawPoints, _drawSegments, _drawCurves)
            : null;
    }

    /// <summary>
    /// Same nearest-within-tolerance search as `FindDrawSegmentNear`, but vectors are always
    /// measured as finite segments between their two ends.
    /// </summary>
    private int FindDrawVectorNear(double x, double y, double tolerancePlot)
    {
        var bestIndex = -1;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < _drawVectors.Count; i++)
        {
            var vector = _drawVectors[i];
            var distance = GeometryArrowHead.DistanceToSegment(x, y, vector.X1, vector.Y1, vector.X2, vector.Y2);
            if (distance <= tolerancePlot && distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Trascina un punto seguendo il puntatore
    /// (senza griglia né agganci finché il punto non viene rilasciato).
    /// </summary>
    public void DragDrawPoint(int index, double x, double y)
    {
        // Guards run in order: a stale index, an active group drag (which takes over the whole
        // move), a curve control point, an immobile point, and an edge still awaiting its second
        // endpoint.
        if (index < 0 || index >= _drawPoints.Count)
        {
            return;
        }

        if (_groupDragActive)
        {
            DragGroupSelection(x, y);
            return;
        }

        if (_drawPoints[index].Role == GeometryPointRole.CurveControl)
        {
            return;
        }

        if (IsDrawPointImmobile(index))
        {
            return;
        }

        // Mentre si sta tracciando un segmento o un vettore non si sposta
        // alcun punto, nemmeno quello di partenza appena piazzato.
        if (IsAwaitingLineOrVectorEndpoint())
        {
            return;
        }

        // Primo movimento: registra lo stato undo e abilita lo spostamento libero.
        var deltaX = x - _drawPointPressX;
        var deltaY = y - _drawPointPressY;
        var distanceScreen = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

        // Until `ShouldCommitPointMove` accepts the distance and elapsed time since the press,
        // small jitters are ignored and the point stays put.
        if (!_drawPointDragMoved)
        {
            var elapsedMs = Stopwatch.GetElapsedTime(_drawPointPressTimestamp).TotalMilliseconds;
            if (!GeometryDrawHitRules.ShouldCommitPointMove(IsDrawSelectTool, distanceScreen, elapsedMs))
            {
                return;
            }

            _drawPointDragMoved = true;
            // The flag keeps this to a single undo frame per press, however many move events
            // follow.
            if (!_drawPointMoveUndoPushed)
            {
                PushDrawUndo();
                _drawPointMoveUndoPushed = true;
            }

            EnsureSelectToolForMove();
        }

        // The raw pointer position is applied without snapping; snapping or joining happens only
        // in `CompleteDrawPointMove`.
        ApplyDrawPointPosition(index, x, y);
        var point = _drawPoints[index];
        var pointName = PointDisplayName(point);
        DrawStatus = point.IsCurveControl
            ? Localizer.Tf("Draw.ControlMoveTo", pointName, FormatCoord(x), FormatCoord(y))
            : Localizer.Tf("Draw.MoveTo", pointName, FormatCoord(x), FormatCoord(y));
        // Intersections are recomputed on every move so that crossing markers follow the dragged
        // point.
        RefreshIntersectionPoints();

        // Per velocità: solo scena, niente serializzazione a ogni movimento del puntatore
        PublishDrawScene();
    }

    /// <summary>
    /// Completa lo spostamento: il punto si aggancia alla griglia, oppure, dopo un trascinamento,
    /// si unisce a un estremo di retta vicino.
    /// </summary>
    public void CompleteDrawPointMove(int index, double x, double y, double hitTolerancePlot = 0)
    {
        // Ends a press that `DragDrawPoint` may or may not have turned into a move;
        // `_drawPointDragMoved` tells the two cases apart.
        if (index < 0 || index >= _drawPoints.Count)
        {
            return;
        }

        if (_groupDragActive)
        {
            // The final pointer position is applied to the group before the group drag is closed.
            DragGroupSelection(x, y);
            CompleteGroupDrag();
            return;
        }

        var point = _drawPoints[index];
        // Releasing on a curve control point only selects it and focuses its label; its position
        // is not changed here.
        if (point.Role == GeometryPointRole.CurveControl)
        {
            DrawSelectedPointIndex = index;
            SyncSelectedPointLabelUi();
            RequestDrawPointLabelFocus();
            DrawStatus = Localizer.Tf("Draw.PointOnCurve", FormatCoord(point.X), FormatCoord(point.Y));
            PublishDrawScene();
            return;
        }

        // Tocco senza trascinamento: in modalità punto unico piazza un nuovo punto.
        if (!_drawPointDragMoved && IsDrawClickPlaceTool)
        {
            // The new point is placed at the touched point's coordinates, not at the release
            // position.
            PlaceDrawPoint(point.X, point.Y);
            return;
        }

        // Short-circuit order: a join is tried only after a real drag. A tap, or a drag with no
        // join target, falls through to grid snapping.
        if (!_drawPointDragMoved
            || !TryJoinLineEndpoints(index, x, y, hitTolerancePlot))
        {
            var snappedX = SnapCoord(x);
            var snappedY = SnapCoord(y);

            ApplyDrawPointPosition(index, snappedX, snappedY);
            // Snapping can land an edge's end on its other end, so zero-length edges are removed
            // right after.
            RemoveZeroLengthEdges();
            // Reloaded because `ApplyDrawPointPosition` stored a new record at this index.
            point = _drawPoints[index];
            DrawSelectedPointIndex = index;
            SyncSelectedPointLabelUi();

            if (_drawPointDragMoved)
            {
                CancelDrawPointLabelFocusRequest();
                // The contact message is shown when the dropped endpoint produces more edge
                // crossings than the undo snapshot had.
                if (IsLineEndpoint(point) && SegmentCrossingsIncreased())
                {
                    DrawStatus = Localizer.T("Draw.ContactPoint");
                    StatusText = Localizer.T("Msg.Punto_di_contatto");
                }
                else
                {
                    var pointName = PointDisplayName(point);
                    DrawStatus = Localizer.Tf(
                        "Draw.PointAt", pointName, FormatCoord(snappedX), FormatCoord(snappedY));
                    StatusText = point.IsCurveControl
                        ? Localizer.T("Msg.Curva_corretta")
                        : Localizer.T("Msg.Punto_spostato");
                }
            }
            else
            {
                // A tap without movement moves focus to the side panel and asks for the point's
                // label editor.
                FocusSideObject();
                RequestDrawPointLabelFocus();
                var pointName = PointDisplayName(point);
                DrawStatus = Localizer.Tf(
                    "Draw.PointAt", pointName, FormatCoord(snappedX), FormatCoord(snappedY));
                StatusText = DrawStatus;
            }
        }

        // Shared tail for both the snap path and the join path: intersections, angles and the
        // scene are refreshed once, and the dependent commands are re-queried.
        RefreshIntersectionPoints();
        PruneUnsupportedAngles();
        // Per velocità: un solo rendering per il completamento dello spostamento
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
    /// Merges the dragged endpoint into another line endpoint and returns false, with nothing
    /// changed, when the point is not a line endpoint or no target is found.
    /// </summary>
    private bool TryJoinLineEndpoints(int index, double x, double y, double tolerance)
    {
        var moving = _drawPoints[index];
        if (!IsLineEndpoint(moving))
        {
            return false;
        }

        var targetIndex = FindJoinTarget(index, moving, x, y, tolerance);
        if (targetIndex < 0)
        {
            return false;
        }

        var target = _drawPoints[targetIndex];

        // The label is moved to the survivor only when the target has none. A target's existing
        // label always wins.
        if (string.IsNullOrWhiteSpace(target.Label)
            && !string.IsNullOrWhiteSpace(moving.Label))
        {
            _drawPoints[targetIndex] = target with { Label = moving.Label };
            target = _drawPoints[targetIndex];
        }

        // The dragged point is first moved onto the target's exact coordinates. Edges that have
        // become zero-length or duplicated are then removed before the point itself is deleted.
        ApplyDrawPointPosition(index, target.X, target.Y);
        RemoveZeroLengthEdges();
        RemoveDuplicateEdges();

        _drawPoints.RemoveAt(index);

        // Removing the dragged point shifts every index above it down by one.
        var survivorIndex = targetIndex > index ? targetIndex - 1 : targetIndex;
        // Fallback: the survivor is looked up by coordinates among non-control points. If nothing
        // is found, the selection index becomes -1.
        if (survivorIndex < 0 || survivorIndex >= _drawPoints.Count)
        {
            survivorIndex = _drawPoints.FindIndex(
                p => p.Role != GeometryPointRole.CurveControl
                     && PointsEqual(p.X, p.Y, target.X, target.Y));
        }

        DrawSelectedPointIndex = survivorIndex >= 0 ? survivorIndex : -1;
        SyncSelectedPointLabelUi();
        CancelDrawPointLabelFocusRequest();
        DrawStatus = Localizer.T("Draw.LinesJoined");
        StatusText = Localizer.T("Msg.Rette_collegate");
        return true;
    }

    private int FindJoinTarget(int excludeIndex, GeometryPoint moving, double x, double y, double tolerance)
    {
        // A negative or NaN tolerance becomes 0, so only a candidate exactly on the snapped grid
        // position can still match.
        if (tolerance < 0 || double.IsNaN(tolerance))
        {
            tolerance = 0.0;
        }

        var snappedX = SnapCoord(x);
        var snappedY = SnapCoord(y);
        var bestIndex = -1;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            if (i == excludeIndex)
            {
                continue;
            }

            var candidate = _drawPoints[i];
            // Candidates that would only delete all of the dragged point's edges are rejected, as
            // are points that are not on any segment or vector.
            if (!IsLineEndpoint(candidate) || WouldOnlyCollapse(moving, candidate))
            {
                continue;
            }

            var dx = candidate.X - x;
            var dy = candidate.Y - y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            // The tolerance is a radial radius, so the nearest endpoint under the finger wins
            // regardless of which vertex the finger started from.
            var inTolerance = distance <= tolerance;

            // Lasciare sulla griglia significa unirsi a un estremo dello stesso angolo.
            // Anche se la cattura morbida del tocco non lo avesse evidenziato, i due punti
            // sono già sovrapposti: è l'unica scelta capace di chiudere per davvero il
            // percorso selezionato.
            var sameGridCorner = PointsEqual(candidate.X, candidate.Y, snappedX, snappedY);
            // A candidate lying exactly on the snapped release position qualifies even outside the
            // radius. Among the qualifying candidates, the nearest to the raw pointer position
            // wins.
            if ((inTolerance || sameGridCorner) && distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Reports whether joining `moving` onto `target` would turn every edge touching `moving` into
    /// a zero-length edge. For a lone segment A–B, dragging A onto B gives incident 1 and
    /// collapsing 1, so this returns true. If A also connects to C, the counts are 2 and 1, so it
    /// returns false.
    /// </summary>
    private bool WouldOnlyCollapse(GeometryPoint moving, GeometryPoint target)
    {
        var incident = 0;
        var collapsing = 0;
        void CountEdge(double x1, double y1, double x2, double y2)
        {
            var onOne = PointsEqual(x1, y1, moving.X, moving.Y);
            var onOther = PointsEqual(x2, y2, moving.X, moving.Y);
            if (!onOne && !onOther)
            {
                return;
            }

            incident++;
            var otherX = onOne ? x2 : x1;
            var otherY = onOne ? y2 : y1;
            if (PointsEqual(otherX, otherY, target.X, target.Y))
            {
                collapsing++;
            }
        }

        foreach (var segment in _drawSegments)
        {
            CountEdge(segment.X1, segment.Y1, segment.X2, segment.Y2);
        }

        foreach (var vector in _drawVectors)
        {
            CountEdge(vector.X1, vector.Y1, vector.X2, vector.Y2);
        }

        // A point with no incident edges returns false here, although `IsLineEndpoint` already
        // excludes such points from being candidates.
        return incident > 0 && collapsing == incident;
    }

    /// <summary>
    /// True while an edge or polygon tool has placed its start point (`_drawPending`) and is
    /// waiting for the next click.
    /// </summary>
    private bool IsAwaitingLineOrVectorEndpoint()
    {
        return _drawPending != null && (IsDrawTwoPointEdgeTool || IsDrawPolygonTool);
    }

    private bool ShouldCompleteLineOnExistingEndpoint(double x, double y, double tolerance)
    {
        if (!IsAwaitingLineOrVectorEndpoint())
        {
            return false;
        }

        // The join radius is never smaller than 0.75, even when the caller's hit tolerance is
        // tighter.
        var joinTolerance = Math.Max(tolerance, 0.75);
        var endpointIndex = FindJoinableDrawPointNear(x, y, joinTolerance);
        if (endpointIndex < 0)
        {
            return false;
        }

        var endpoint = _drawPoints[endpointIndex];
        // Clicking back on the pending start point does not count, since that would complete a
        // zero-length line.
        return !PointsEqual(endpoint.X, endpoint.Y, _drawPending!.Value.X, _drawPending.Value.Y);
    }

    /// <summary>
    /// On failure both outputs stay 0, so callers must check the return value before using them.
    /// </summary>
    private bool TryGetLineEndpoint(double x, double y, double tolerance, out double endX, out double endY)
    {
        endX = 0;
        endY = 0;
        var index = FindLineEndpointNear(x, y, tolerance);
        if (index < 0)
        {
            return false;
        }

        endX = _drawPoints[index].X;
        endY = _drawPoints[index].Y;
        return true;
    }

    private int FindLineEndpointNear(double x, double y, double tolerance)
    {
        // Same sanitizing as in `FindJoinTarget`: a negative or NaN tolerance is treated as 0,
        // leaving only exact hits.
        if (tolerance < 0 || double.IsNaN(tolerance))
        {
            tolerance = 0.0;
        }

        var bestIndex = -1;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            var point = _drawPoints[i];
            if (!IsLineEndpoint(point))
            {
                continue;
            }

            var dx = point.X - x;
            var dy = point.Y - y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance <= tolerance && distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// A point counts as an endpoint only by coordinate equality with an end of some segment or
    /// vector. Curve control points never count, and points lying on curves alone are not
    /// endpoints.
    /// </summary>
    private bool IsLineEndpoint(GeometryPoint point)
    {
        if (point.Role == GeometryPointRole.CurveControl || point.IsCurveControl)
        {
            return false;
        }

        foreach (var segment in _drawSegments)
        {
            if (PointsEqual(segment.X1, segment.Y1, point.X, point.Y)
                || PointsEqual(segment.X2, segment.Y2, point.X, point.Y))
            {
                return true;
            }
        }

        foreach (var vector in _drawVectors)
        {
            if (PointsEqual(vector.X1, vector.Y1, point.X, point.Y)
                || PointsEqual(vector.X2, vector.Y2, point.X, point.Y))
            {
                return true;
            }
        }

        return false;
    }

    private bool SegmentCrossingsIncreased()
    {
        // With an empty undo stack there is no baseline to compare, so this returns false.
        if (_drawUndoStack.Count == 0)
        {
            return false;
        }

        // Vectors are converted into plain segments with an empty label, black color and false
        // flags, so that crossings are counted the same way for both kinds.
        IReadOnlyList<GeometrySegment> edges(
            IReadOnlyList<GeometrySegment> segments,
            IReadOnlyList<GeometryVector> vectors)
        {
            var all = new List<GeometrySegment>(segments.Count + vectors.Count);
            all.AddRange(segments);
            foreach (var vector in vectors)
            {
                all.Add(new GeometrySegment(
                    vector.X1, vector.Y1, vector.X2, vector.Y2,
                    "", false, false, GeometrySegmentColor.Black, false, false, false));
            }

            return all;
        }

        // The baseline is the latest undo snapshot, which after a committed drag is normally the
        // frame pushed when the move started.
        var before = GeometryIntersections.SegmentCrossings(edges(
            _drawUndoStack[^1].Segments,
            _drawUndoStack[^1].Vectors)).Count;
        var after = GeometryIntersections.SegmentCrossings(edges(_drawSegments, _drawVectors)).Count;
        return after > before;
    }

    /// <summary>
    /// Edge indices shift when items are removed, so the selected indices are captured first and
    /// clamped afterwards. Polygons are pruned in between, after their edges may have gone.
    /// </summary>
    private void RemoveZeroLengthEdges()
    {
        var previousSegment = DrawSelectedSegmentIndex;
        var previousVector = DrawSelectedVectorIndex;

        _drawSegments.RemoveAll(segment => PointsEqual(segment.X1, segment.Y1, segment.X2, segment.Y2));
        _drawVectors.RemoveAll(vector => PointsEqual(vector.X1, vector.Y1, vector.X2, vector.Y2));
        PruneBrokenPolygons();

        ClampEdgeSelection(previousSegment, previousVector);
    }

    private void RemoveDuplicateEdges()
    {
        var previousSegment = DrawSelectedSegmentIndex;
        var previousVector = DrawSelectedVectorIndex;

        // The inner loop walks backward so that `RemoveAt(j)` does not skip the next item. The
        // first occurrence of each duplicate is always the one kept.
        for (var i = 0; i < _drawSegments.Count; i++)
        {
            for (var j = _drawSegments.Count - 1; j > i; j--)
            {
                if (SameSegment(_drawSegments[i], _drawSegments[j]))
                {
                    _drawSegments.RemoveAt(j);
                }
            }
        }

        for (var i = 0; i < _drawVectors.Count; i++)
        {
            for (var j = _drawVectors.Count - 1; j > i; j--)
            {
                if (SameVector(_drawVectors[i], _drawVectors[j]))
                {
                    _drawVectors.RemoveAt(j);
                }
            }
        }

        ClampEdgeSelection(previousSegment, previousVector);
    }

    /// <summary>
    /// Only indices that now fall past the end of their list are cleared. An index still in range
    /// is kept as it is, and a null previous selection is left untouched.
    /// </summary>
    private void ClampEdgeSelection(int? previousSeg, int? previousVec)
    {
        if (previousSeg is { } segIndex)
        {
            DrawSelectedSegmentIndex = segIndex >= _drawSegments.Count ? null : segIndex;
        }

        if (previousVec is { } vecIndex)
        {
            DrawSelectedVectorIndex = vecIndex >= _drawVectors.Count ? null : vecIndex;
        }

        SyncSelectedEdgeLabelUi();
    }
}
