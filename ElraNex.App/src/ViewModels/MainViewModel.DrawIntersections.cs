/*
 * Handles part of the drawing editor's interaction logic: hit-testing freehand strokes, turning a
 * pending drag on a curve into a real selection, and moving a curve together with the points
 * attached to it. It also rebuilds every intersection point from curves, segments and vectors, and
 * carries labels and label offsets across each rebuild. Axis crossings are parked while the axes
 * are hidden, and hidden intersections are tracked. Label editing routes one shared editor text to
 * the selected point, edge, angle, curve or stroke. Per-kind undo flags give one undo snapshot per
 * edit session until EndDrawLabelEdit clears them. Drag fields are cleared together by
 * ResetCurveDragState.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the index of the nearest stroke whose distance is within tolerancePlot, or -1 if
    /// none qualifies. Because the comparison is strict, the earlier stroke wins a tie. For
    /// example, distances 0.4, 0.2 and 0.2 with tolerance 0.3 give index 1.
    /// </summary>
    private int FindDrawStrokeNear(double x, double y, double tolerancePlot)
    {
        var found = -1;
        var best = double.PositiveInfinity;
        for (var i = 0; i < _drawStrokes.Count; i++)
        {
            var dist = _drawStrokes[i].DistanceTo(x, y);
            if (dist <= tolerancePlot && dist < best)
            {
                found = i;
                best = dist;
            }
        }

        return found;
    }

    /// <summary>
    /// Runs at most once per drag and only while a curve baseline is captured. The committed flag
    /// is set before the early exits, so later calls in the same drag return at once even when an
    /// existing selection is kept. A curve that is already part of a multi-selection leaves that
    /// selection untouched. Otherwise, unless a selected point is being kept, a persistent group
    /// containing the curve is selected instead of the lone curve.
    /// </summary>
    private void CommitSoftCurveSelect(int index)
    {
        if (_dragGeometrySelectCommitted || _dragCurveBaseline is null)
        {
            return;
        }

        EnsureSelectToolForMove();
        _dragGeometrySelectCommitted = true;

        if (HasDrawMultiSelection
            && DrawSelectedCurveIndices.Contains(index))
        {
            return;
        }

        if (!_keepSelectedCurvePoint && TrySelectPersistentGroupOfCurve(index))
        {
            return;
        }

        ClearDrawEdgeSelection();
        ClearDrawLabelSelection();
        ClearDrawAngleSelection();
        DrawSelectedCurveIndex = index;

        // The point is kept only when the caller asked for it and the selected point belongs to
        // this curve. The request flag is consumed in both cases.
        var keepPoint = _keepSelectedCurvePoint && SelectedPointBelongsToCurve(index);
        _keepSelectedCurvePoint = false;
        if (!keepPoint)
        {
            ClearDrawPointSelection();
        }

        // Replaces the multi-selection with just this curve, plus the kept point index if there is
        // one. The two middle categories are passed as null.
        ReplaceMultiSelectionWithSingle(
            keepPoint && DrawSelectedPointIndex is { } pi && pi >= 0
                ? new[] { pi }
                : null,
            null,
            null,
            new[] { index });
        SyncSelectedPointLabelUi();
        PreferDrawText(DrawTextTarget.Curve);
        CancelDrawPointLabelFocusRequest();
        DrawStatus = Localizer.T("Draw.CurveSelected");
        StatusText = Localizer.T("Msg.Trascina_la_curva");
        PublishDrawScene();
    }

    /// <summary>
    /// Always translates from the drag-start baseline, not from the current curve, so dx and dy are
    /// total offsets since the drag began and repeated calls do not add up. Nothing moves if either
    /// the baseline or the current curve at that index is locked.
    /// </summary>
    private void ApplyCurveTranslation(
        int curveIndex,
        GeometryFittedCurve baseline,
        List<GeometryPoint>? attachedBaseline,
        double dx,
        double dy)
    {
        if (baseline.Locked
            || (curveIndex >= 0 && curveIndex < _drawCurves.Count && _drawCurves[curveIndex].Locked))
        {
            return;
        }

        // Vertical lines drop the horizontal offset and horizontal lines drop the vertical one.
        // The perpendicular-intersection kind drops both, so it and its attached points return to
        // their baseline positions.
        if (baseline.Kind == GeometryCurveKind.VerticalLine)
        {
            dx = 0;
        }
        else if (baseline.Kind == GeometryCurveKind.HorizontalLine)
        {
            dy = 0;
        }
        else if (baseline.Kind == GeometryCurveKind.PerpendicularIntersection)
        {
            dx = 0;
            dy = 0;
        }

        _drawCurves[curveIndex] = baseline.Translate(dx, dy);

        var curveId = baseline.Id;
        if (attachedBaseline is null || attachedBaseline.Count == 0)
        {
            return;
        }

        // Attached points are found by curve Id in list order, excluding intersection points. They
        // are paired with attachedBaseline by position, so the baseline must have been captured in
        // the same order. Extra entries on either side are ignored because of Math.Min.
        var attachedIndices = new List<int>();
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            if (_drawPoints[i].AttachedCurveId == curveId
                && _drawPoints[i].Role != GeometryPointRole.Intersection)
            {
                attachedIndices.Add(i);
            }
        }

        var count = Math.Min(attachedIndices.Count, attachedBaseline.Count);
        for (var k = 0; k < count; k++)
        {
            var pi = attachedIndices[k];
            // Immobile points are skipped but still use up their baseline slot, which keeps the
            // later pairs aligned.
            if (IsDrawPointImmobile(pi))
            {
                continue;
            }

            var point = attachedBaseline[k];
            // The old coordinates are read before the point is overwritten. The segment, vector,
            // polygon and angle updates below receive both the previous and the new positions.
            var oldX = _drawPoints[pi].X;
            var oldY = _drawPoints[pi].Y;
            var newX = point.X + dx;
            var newY = point.Y + dy;
            // The new position is the baseline position plus the offset. All other fields come
            // from the baseline record.
            _drawPoints[pi] = point with { X = newX, Y = newY };
            UpdateSegmentsForMovedPoint(oldX, oldY, newX, newY);
            UpdateVectorsForMovedPoint(oldX, oldY, newX, newY);
            UpdatePolygonsForMovedPoint(oldX, oldY, newX, newY);
            UpdateAnglesForMovedPoint(oldX, oldY, newX, newY);
        }
    }

    /// <summary>
    /// Ricalcola i punti di intersezione a partire da curve, segmenti e vettori,
    /// riprendendo le etichette delle intersezioni precedenti e di quelle
    /// parcheggiate sugli assi.
    /// </summary>
    private void RefreshIntersectionPoints()
    {
        // I punti reali vanno riordinati prima delle intersezioni, così i nuovi
        // incroci (in coda) non possono passare davanti a un punto reale.
        PackRealPointsBeforeIntersections();

        // A selected intersection's index does not survive the remove and re-add below, so its
        // position and label are saved here and used to find it again at the end.
        var hadSelectedIntersection = false;
        var selX = 0d;
        var selY = 0d;
        var selLabel = string.Empty;
        var selIndex = DrawSelectedPointIndex;
        if (selIndex is { } sel && sel >= 0 && sel < _drawPoints.Count
            && _drawPoints[sel].Role == GeometryPointRole.Intersection)
        {
            hadSelectedIntersection = true;
            selX = _drawPoints[sel].X;
            selY = _drawPoints[sel].Y;
            selLabel = _drawPoints[sel].Label ?? string.Empty;
        }

        // Snapshots the old intersections before they are removed. Together with the parked axis
        // intersections they form the pool that labels are recovered from.
        var oldIntersections = _drawPoints
            .Where(p => p.Role == GeometryPointRole.Intersection)
            .ToList();
        _drawPoints.RemoveAll(p => p.Role == GeometryPointRole.Intersection);

        var keepPool = new List<GeometryPoint>(
            oldIntersections.Count + _parkedAxisIntersections.Count);
        keepPool.AddRange(oldIntersections);
        keepPool.AddRange(_parkedAxisIntersections);

        // Vectors are added as plain segments with an empty label, so intersections are computed
        // against them exactly as against segments.
        var edges = new List<GeometrySegment>(
            _drawSegments.Count + _drawVectors.Count);
        edges.AddRange(_drawSegments);
        foreach (var v in _drawVectors)
        {
            edges.Add(new GeometrySegment(
                v.X1, v.Y1, v.X2, v.Y2,
                "", false, false, GeometrySegmentColor.Primary));
        }

        var hits = new List<GeometryPoint>();
        // The flag decides whether axis crossings are collected. ParkAxisIntersectionLabels passes
        // true to get them even when the axes are hidden.
        var collected = GeometryIntersections.Collect(
            _drawCurves, edges, DrawShowCartesianPlane);
        foreach (var h in collected)
        {
            hits.Add(new GeometryPoint(h.X, h.Y, string.Empty, null, GeometryPointRole.Intersection,
                false, null, h.Keys));
        }

        // Labels are assigned before the duplicate filter below, so a recovered label keeps its
        // intersection even when the intersection sits on an existing point.
        AssignRememberedIntersectionLabels(hits, keepPool);

        // Un'intersezione senza etichetta da conservare che cade su un punto
        // già presente non serve: si scarta.
        for (var i = hits.Count - 1; i >= 0; i--)
        {
            var hit = hits[i];
            if (string.IsNullOrWhiteSpace(hit.Label)
                && !hit.HasCustomLabelOffset
                && HasDrawPointNear(hit.X, hit.Y, OnCurveTolerance))
            {
                hits.RemoveAt(i);
            }
        }

        // Runs while _drawPoints holds no intersection points, because the new hits have not been
        // added yet.
        SnapAnglesToSupportingLines();

        // Hits are appended after all real points, which were packed ahead of the intersections at
        // the start.
        _drawPoints.AddRange(hits);

        // Con gli assi spenti le loro intersezioni etichettate vengono parcheggiate
        // e tornano alla riaccensione; con gli assi accesi nessun parcheggio rimane.
        if (DrawShowCartesianPlane)
        {
            _parkedAxisIntersections.Clear();
        }
        else
        {
            ParkAxisIntersectionLabels(keepPool, edges);
        }

        // Runs after the new hits are in the list, so hidden intersections can be matched against
        // them and removed.
        AbsorbHiddenIntersections();

        if (!hadSelectedIntersection)
        {
            return;
        }

        // Reselects the first intersection within 0.35 plot units of the old spot, comparing
        // squared distances. For example, old (2,3) and new (2.2,3.1) give 0.05 ≤ 0.1225, so it
        // matches. If nothing is that close, the last intersection with the same label is chosen.
        var reSel = _drawPoints.FindIndex(p =>
            p.Role == GeometryPointRole.Intersection
            && (p.X - selX) * (p.X - selX) + (p.Y - selY) * (p.Y - selY) <= 0.35 * 0.35);
        if (reSel < 0 && selLabel.Length > 0)
        {
            reSel = _drawPoints.FindLastIndex(p =>
                p.Role == GeometryPointRole.Intersection
                && string.Equals(p.Label, selLabel, StringComparison.Ordinal));
        }

        // Clears the selection to -1 rather than null when no match is found.
        DrawSelectedPointIndex = reSel >= 0 ? reSel : -1;
        SyncSelectedPointLabelUi();
    }

    /// <summary>
    /// Abbina ogni intersezione nascosta all'intersezione più vicina, ne aggiorna
    /// la posizione e rimuove le intersezioni abbinate dall'elenco dei punti.
    /// </summary>
    private void AbsorbHiddenIntersections()
    {
        if (_hiddenIntersections.Count == 0)
        {
            return;
        }

        // Intersection indices are captured once and stay valid until the removal loop at the end.
        var intersections = new List<int>();
        for (var i = 0; i < _drawPoints.Count; i++)
        {
            if (_drawPoints[i].Role == GeometryPointRole.Intersection)
            {
                intersections.Add(i);
            }
        }

        // In ordine di distanza ogni coppia si abbina una volta sola.
        var hiddenUsed = new bool[_hiddenIntersections.Count];
        var pointUsed = new bool[intersections.Count];
        while (true)
        {
            // Greedy nearest pairing. Each pass finds the closest unused pair closer than 4.0
            // units and marks both sides as used. For example, hidden (0,0) with intersections at
            // (1,0) and (5,0) pairs with (1,0) on the first pass. The second pass finds no pair
            // under 4.0 and stops.
            var best = 4.0;
            var bestP = -1;
            var bestH = -1;
            for (var pi = 0; pi < intersections.Count; pi++)
            {
                if (pointUsed[pi])
                {
                    continue;
                }

                var p = _drawPoints[intersections[pi]];
                for (var hi = 0; hi < _hiddenIntersections.Count; hi++)
                {
                    if (hiddenUsed[hi])
                    {
                        continue;
                    }

                    var hp = _hiddenIntersections[hi];
                    var dist = Math.Sqrt((p.X - hp.Item1) * (p.X - hp.Item1)
                        + (p.Y - hp.Item2) * (p.Y - hp.Item2));
                    if (dist < best)
                    {
                        best = dist;
                        bestP = pi;
                        bestH = hi;
                    }
                }
            }

            if (bestP < 0)
            {
                break;
            }

            pointUsed[bestP] = true;
            hiddenUsed[bestH] = true;
            var hit = _drawPoints[intersections[bestP]];
            // The hidden entry moves to the current intersection position, so it follows the
            // geometry from one rebuild to the next.
            _hiddenIntersections[bestH] = (hit.X, hit.Y);
        }

        // Le intersezioni abbinate restano nascoste.
        for (var i = intersections.Count - 1; i >= 0; i--)
        {
            // Walks backward over the ascending indices, so each removal leaves the lower indices
            // still to be removed valid.
            if (pointUsed[i])
            {
                _drawPoints.RemoveAt(intersections[i]);
            }
        }
    }

    /// <summary>
    /// Un'intersezione ritrovata riprende l'etichetta e lo spostamento di quella
    /// ricordata: prima per chiave, poi per prossimità con le intersezioni
    /// ricordate senza chiave. Ogni ricordo si usa una volta sola.
    /// </summary>
    private static void AssignRememberedIntersectionLabels(
        List<GeometryPoint> hits,
        List<GeometryPoint> remembered)
    {
        // First pass, by key: a hit with a key takes the first unused remembered entry in list
        // order whose keys overlap, not the nearest one. Remembered entries with neither a label
        // nor a custom offset are never used. Only the label and offset are copied; the hit keeps
        // its own position.
        var rememberedUsed = new bool[remembered.Count];
        for (var h = 0; h < hits.Count; h++)
        {
            if (string.IsNullOrEmpty(hits[h].IntersectionKey))
            {
                continue;
            }

            for (var r = 0; r < remembered.Count; r++)
            {
                if (rememberedUsed[r])
                {
                    continue;
                }

                var old = remembered[r];
                if (string.IsNullOrWhiteSpace(old.Label)
                    && !old.HasCustomLabelOffset)
                {
                    continue;
                }

                if (!GeometryIntersections.KeysOverlap(hits[h].IntersectionKey, old.IntersectionKey))
                {
                    continue;
                }

                rememberedUsed[r] = true;
                hits[h] = hits[h] with
                {
                    Label = old.Label ?? string.Empty,
                    LabelOffset = old.LabelOffset,
                };
                break;
            }
        }

        // Second pass, by distance: greedy nearest pairing between hits that are still unlabeled
        // and unused remembered entries that have no key, limited by LegacyIntersectionLabelBind.
        // A keyed hit that found no match in the first pass can still bind here.
        while (true)
        {
            var best = LegacyIntersectionLabelBind;
            var bestHit = -1;
            var bestRem = -1;
            for (var h = 0; h < hits.Count; h++)
            {
                if (!string.IsNullOrWhiteSpace(hits[h].Label) || hits[h].HasCustomLabelOffset)
                {
                    continue;
                }

                for (var r = 0; r < remembered.Count; r++)
                {
                    if (rememberedUsed[r]
                        || remembered[r].IntersectionKey is { Length: > 0 })
                    {
                        continue;
                    }

                    var old = remembered[r];
                    if (string.IsNullOrWhiteSpace(old.Label)
                        && !old.HasCustomLabelOffset)
                    {
                        continue;
                    }

                    var dx = hits[h].X - old.X;
                    var dy = hits[h].Y - old.Y;
                    var dist = Math.Sqrt(dx * dx + dy * dy);
                    if (dist < best)
                    {
                        best = dist;
                        bestHit = h;
                        bestRem = r;
                    }
                }
            }

            if (bestHit < 0)
            {
                break;
            }

            // Marking the entry as used and giving the hit a label or offset removes both from
            // later passes. Each loop therefore consumes one pair and ends when no pair is within
            // the bound.
            rememberedUsed[bestRem] = true;
            var o = remembered[bestRem];
            hits[bestHit] = hits[bestHit] with
            {
                Label = o.Label ?? string.Empty,
                LabelOffset = o.LabelOffset,
            };
        }
    }

    /// <summary>
    /// Con gli assi spenti ricorda le intersezioni sugli assi che hanno un'etichetta,
    /// escluse quelle che condividono una chiave con un'intersezione visibile.
    /// </summary>
    private void ParkAxisIntersectionLabels(
        List<GeometryPoint> remembered,
        List<GeometrySegment> edgeList)
    {
        // Chiavi delle intersezioni attualmente visibili.
        var visibleKeys = new HashSet<string>(StringComparer.Ordinal);
        // Keys are '|'-separated, and each non-empty part of every visible intersection key is
        // collected.
        foreach (var p in _drawPoints)
        {
            if (p.Role != GeometryPointRole.Intersection
                || string.IsNullOrEmpty(p.IntersectionKey))
            {
                continue;
            }

            foreach (var part in p.IntersectionKey.Split('|'))
            {
                if (part.Length == 0)
                {
                    continue;
                }

                visibleKeys.Add(part);
            }
        }

        // The parked list is rebuilt from scratch on each call.
        _parkedAxisIntersections.Clear();
        var hits = new List<GeometryPoint>();
        // Recollects with the axes included and keeps only axis hits that share no key part with a
        // visible intersection. This way a crossing that is still shown is not parked as well.
        foreach (var h in GeometryIntersections.Collect(_drawCurves, edgeList, true))
        {
            if (!GeometryIntersections.IsAxisKey(h.Keys)
                || SharesVisibleKey(h.Keys, visibleKeys))
            {
                continue;
            }

            hits.Add(new GeometryPoint(h.X, h.Y, string.Empty, null, GeometryPointRole.Intersection,
                false, null, h.Keys));
        }

        // Labels come from the same pool the visible hits used. Only hits that end up with a label
        // or a custom offset are parked.
        AssignRememberedIntersectionLabels(hits, remembered);
        foreach (var hit in hits)
        {
            if (!string.IsNullOrWhiteSpace(hit.Label) || hit.HasCustomLabelOffset)
            {
                _parkedAxisIntersections.Add(hit);
            }
        }
    }

    /// <summary>
    /// Returns true if any non-empty '|'-separated part of keys is in the set. For example, "a|b"
    /// against {"a"} gives true.
    /// </summary>
    private static bool SharesVisibleKey(string keys, HashSet<string> visible)
    {
        foreach (var part in keys.Split('|'))
        {
            if (part.Length > 0 && visible.Contains(part))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// -1 and null mean that no drag is in progress. CommitSoftCurveSelect, for instance, returns
    /// early while the curve baseline is null. Clearing the undo flag lets the next drag push its
    /// own snapshot.
    /// </summary>
    private void ResetCurveDragState()
    {
        _dragCurveIndex = -1;
        _dragCurveBaseline = null;
        _dragCurveAttachedBaseline = null;
        _dragStrokeIndex = -1;
        _dragStrokeBaseline = null;
        _dragGeometrySoftSelect = false;
        _dragGeometrySelectCommitted = false;
        _dragGeometryMoveUndoPushed = false;
    }

    /// <summary>
    /// Pushes one undo snapshot per drag, at the first movement and before any geometry changes, so
    /// a single undo restores the state before the drag.
    /// </summary>
    private void EnsureGeometryMoveUndoPushed()
    {
        if (_dragGeometryMoveUndoPushed)
        {
            return;
        }

        PushDrawUndo();
        _dragGeometryMoveUndoPushed = true;
    }

    [RelayCommand]
    private void ApplyDrawSelectionLabel()
    {
        // Point and edge commits read their own editor properties, while curve and stroke commits
        // take DrawSelectionLabel. The None target does nothing. Editor focus is requested only
        // when a commit succeeds.
        switch (ResolveDrawTextTarget())
        {
            case DrawTextTarget.Point:
                ApplyDrawPointLabel();
                break;
            case DrawTextTarget.Edge:
                ApplyDrawEdgeLabel();
                break;
            case DrawTextTarget.Curve:
                if (CommitDrawCurveLabel(DrawSelectionLabel, announce: true))
                {
                    RequestEditorFocus();
                }
                break;
            case DrawTextTarget.Stroke:
                if (CommitDrawStrokeLabel(DrawSelectionLabel, announce: true))
                {
                    RequestEditorFocus();
                }
                break;
        }
    }

    [RelayCommand]
    private void ApplyDrawPointLabel()
    {
        if (!CommitDrawPointLabel(announce: true))
        {
            return;
        }

        RequestEditorFocus();
    }

    [RelayCommand]
    private void ApplyDrawEdgeLabel()
    {
        if (!CommitDrawEdgeLabel(announce: true))
        {
            return;
        }

        RequestEditorFocus();
    }

    private bool CommitDrawPointLabel(bool announce)
    {
        // Returns false when no valid point is selected. When one is, it returns true even if the
        // label did not change.
        if (DrawSelectedPointIndex is not { } idx || idx < 0 || idx >= _drawPoints.Count)
        {
            return false;
        }

        var raw = (DrawSelectedPointLabel ?? string.Empty).Trim();
        var point = _drawPoints[idx];
        if (!string.Equals(point.Label ?? string.Empty, raw, StringComparison.Ordinal))
        {
            // The undo snapshot is pushed only on the first actual change of an edit session.
            // EndDrawLabelEdit clears the flag.
            if (!_drawPointLabelUndoPushed)
            {
                PushDrawUndo();
                _drawPointLabelUndoPushed = true;
            }

            // Clearing the label also clears its offset.
            _drawPoints[idx] = string.IsNullOrEmpty(raw)
                ? point with { Label = raw, LabelOffset = null }
                : point with { Label = raw };
            PublishDrawScene();
            NotifyDrawHistoryCommands();
        }

        if (announce)
        {
            DrawStatus = Localizer.Tf(
                "Draw.PointLabelSet",
                string.IsNullOrWhiteSpace(raw) ? "—" : raw);
            StatusText = Localizer.T("Msg.Valore_punto_aggiornato");
        }

        return true;
    }

    private bool CommitDrawEdgeLabel(bool announce)
    {
        // Edge commits check in this order: angle, then segment, then vector. It returns false
        // when none of them is selected.
        if (HasDrawSelectedAngle)
        {
            return CommitDrawAngleLabel(announce);
        }

        var raw = (DrawSelectedEdgeLabel ?? string.Empty).Trim();

        if (DrawSelectedSegmentIndex is { } segIdx
            && segIdx >= 0
            && segIdx < _drawSegments.Count)
        {
            var segment = _drawSegments[segIdx];
            if (!string.Equals(segment.Label ?? string.Empty, raw, StringComparison.Ordinal))
            {
                // Segment and vector edits share one undo flag for the edit session.
                if (!_drawEdgeLabelUndoPushed)
                {
                    PushDrawUndo();
                    _drawEdgeLabelUndoPushed = true;
                }

                _drawSegments[segIdx] = string.IsNullOrEmpty(raw)
                    ? segment with { Label = raw, LabelOffset = null }
                    : segment with { Label = raw };
                PublishDrawScene();
                NotifyDrawHistoryCommands();
            }

            if (announce)
            {
                DrawStatus = Localizer.Tf(
                    "Draw.EdgeLabelSet",
                    string.IsNullOrWhiteSpace(raw) ? "—" : raw);
                StatusText = Localizer.T("Msg.Etichetta_linea_aggiornata");
            }

            return true;
        }

        if (DrawSelectedVectorIndex is { } vecIdx
            && vecIdx >= 0
            && vecIdx < _drawVectors.Count)
        {
            // Vector labels are normalized with DisplayText before they are compared and stored.
            var label = GeometryVectorLabel.DisplayText(raw);
            var vector = _drawVectors[vecIdx];
            if (!string.Equals(vector.Label ?? string.Empty, label, StringComparison.Ordinal))
            {
                if (!_drawEdgeLabelUndoPushed)
                {
                    PushDrawUndo();
                    _drawEdgeLabelUndoPushed = true;
                }

                _drawVectors[vecIdx] = string.IsNullOrEmpty(label)
                    ? vector with { Label = label, LabelOffset = null }
                    : vector with { Label = label };
                PublishDrawScene();
                NotifyDrawHistoryCommands();
            }

            if (announce)
            {
                // When normalization changed the text, the editor is rewritten with the normalized
                // form, wrapped in the suppress flag like other programmatic writes to the editor.
                if (!string.Equals(DrawSelectedEdgeLabel, label, StringComparison.Ordinal))
                {
                    _suppressDrawLabelCommit = true;
                    DrawSelectedEdgeLabel = label;
                    _suppressDrawLabelCommit = false;
                }

                DrawStatus = Localizer.Tf(
                    "Draw.EdgeLabelSet",
                    string.IsNullOrWhiteSpace(label) ? "—" : label);
                StatusText = Localizer.T("Msg.Etichetta_vettore_aggiornata");
                RefreshDrawLabelEditor();
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Chiude la modifica dell'etichetta. Vettore: se il testo differisce
    /// dalla forma normalizzata, aggiorna l'editor. Angolo: normalizza il testo
    /// e lo applica. In ogni caso azzera i flag di undo e aggiorna l'editor.
    /// </summary>
    public void EndDrawLabelEdit()
    {
        // The vector branch only resyncs the editor with the stored label and stores nothing. The
        // angle branch normalizes the editor text and then commits it without announcing.
        if (
            DrawSelectedVectorIndex is { } vecEnd
            && vecEnd >= 0
            && vecEnd < _drawVectors.Count)
        {
            var normalized = GeometryVectorLabel.DisplayText(_drawVectors[vecEnd].Label);
            if (!string.Equals(DrawSelectedEdgeLabel, normalized, StringComparison.Ordinal))
            {
                _suppressDrawLabelCommit = true;
                DrawSelectedEdgeLabel = normalized;
                _suppressDrawLabelCommit = false;
            }
        }
        else if (HasDrawSelectedAngle)
        {
            var normalized = GeometryAngles.NormalizeMeasureLabel(DrawSelectedEdgeLabel);
            if (!string.Equals(DrawSelectedEdgeLabel, normalized, StringComparison.Ordinal))
            {
                _suppressDrawLabelCommit = true;
                DrawSelectedEdgeLabel = normalized;
                _suppressDrawLabelCommit = false;
            }

            CommitDrawAngleLabel(announce: false);
        }

        // Clearing all three undo flags makes the next edit session push a fresh snapshot.
        _drawPointLabelUndoPushed = false;
        _drawEdgeLabelUndoPushed = false;
        _drawCurveLabelUndoPushed = false;
        RefreshDrawLabelEditor();
    }

    private void PreferDrawText(DrawTextTarget target)
    {
        // Only the curve undo flag is reset when the target changes, so a curve edit on a new
        // target gets its own snapshot.
        if (_preferredDrawText != target)
        {
            _drawCurveLabelUndoPushed = false;
        }

        _preferredDrawText = target;
        RefreshDrawLabelEditor();
    }

    /// <summary>
    /// The preference counts only while a matching object is selected. Edge also accepts a selected
    /// angle.
    /// </summary>
    private bool PreferredDrawTextIsValid() => _preferredDrawText switch
    {
        DrawTextTarget.Point => HasDrawSelectedPoint,
        DrawTextTarget.Curve => HasDrawSelectedCurve,
        DrawTextTarget.Stroke => HasDrawSelectedStroke,
        DrawTextTarget.Edge => HasDrawSelectedEdge || HasDrawSelectedAngle,
        _ => false,
    };

    /// <summary>
    /// Falls back in the order Point, Curve, Stroke, Edge. For example, if Curve is preferred but
    /// no curve is selected while a point is, the result is Point.
    /// </summary>
    private DrawTextTarget ResolveDrawTextTarget()
    {
        if (PreferredDrawTextIsValid())
        {
            return _preferredDrawText;
        }

        if (HasDrawSelectedPoint)
        {
            return DrawTextTarget.Point;
        }

        if (HasDrawSelectedCurve)
        {
            return DrawTextTarget.Curve;
        }

        if (HasDrawSelectedStroke)
        {
            return DrawTextTarget.Stroke;
        }

        if (HasDrawSelectedAngle || HasDrawSelectedEdge)
        {
            return DrawTextTarget.Edge;
        }

        return DrawTextTarget.None;
    }

    /// <summary>
    /// Returns the stored label, or an empty string for an index that is missing or out of range.
    /// The edge lookup follows the same angle, segment, vector order as the commit. Vector labels
    /// pass through the same DisplayText normalization.
    /// </summary>
    private string ReadDrawText(DrawTextTarget target)
    {
        switch (target)
        {
            case DrawTextTarget.Point:
                return DrawSelectedPointIndex is { } pointIdx
                    && pointIdx >= 0
                    && pointIdx < _drawPoints.Count
                    ? _drawPoints[pointIdx].Label ?? string.Empty
                    : string.Empty;
            case DrawTextTarget.Edge:
                if (HasDrawSelectedAngle
                    && DrawSelectedAngleIndex is { } angleIdx
                    && angleIdx >= 0
                    && angleIdx < _drawAngles.Count)
                {
                    return _drawAngles[angleIdx].Label ?? string.Empty;
                }

                if (DrawSelectedSegmentIndex is { } segIdx
                    && segIdx >= 0
                    && segIdx < _drawSegments.Count)
                {
                    return _drawSegments[segIdx].Label ?? string.Empty;
                }

                if (DrawSelectedVectorIndex is { } vecIdx
                    && vecIdx >= 0
                    && vecIdx < _drawVectors.Count)
                {
                    return GeometryVectorLabel.DisplayText(_drawVectors[vecIdx].Label);
                }

                return string.Empty;
            case DrawTextTarget.Curve:
                return DrawSelectedCurveIndex is { } curveIdx
                    && curveIdx >= 0
                    && curveIdx < _drawCurves.Count
                    ? _drawCurves[curveIdx].Label ?? string.Empty
                    : string.Empty;
            case DrawTextTarget.Stroke:
                return DrawSelectedStrokeIndex is { } strokeIdx
                    && strokeIdx >= 0
                    && strokeIdx < _drawStrokes.Count
                    ? _drawStrokes[strokeIdx].Label ?? string.Empty
                    : string.Empty;
            default:
                return string.Empty;
        }
    }

    private void RefreshDrawLabelEditor()
    {
        var target = ResolveDrawTextTarget();
        var text = ReadDrawText(target);
        // Writes the editor only when its text differs, so unchanged text raises no change
        // notification.
        if (!string.Equals(DrawSelectionLabel, text, StringComparison.Ordinal))
        {
            _suppressDrawLabelCommit = true;
            DrawSelectionLabel = text;
            _suppressDrawLabelCommit = false;
        }

        // Editor visibility depends on the resolved target, so it is re-announced on every
        // refresh.
        OnPropertyChanged(nameof(ShowDrawLabelEditor));
    }
}
