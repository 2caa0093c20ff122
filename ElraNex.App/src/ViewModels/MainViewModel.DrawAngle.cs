/*
 * Edits the angles of the drawing and manages rectangle (area) multi-selection. For angles, it
 * switches the sector around the same vertex, deletes, and edits the measure through the shared
 * edge-label field. It also keeps angles consistent after a point moves by remapping, snapping and
 * pruning them, and it matches angles by coordinates. For area selection, it keeps one immutable
 * index list per element kind next to the scalar selections, builds, merges and clears them, and
 * records baselines when a group drag starts. Changes to angles follow PushDrawUndo, then the list
 * change, then PublishDrawScene and NotifyDrawHistoryCommands.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.Core.Plotting;
using System.Collections.Immutable;
using static ElraNex.Core.Plotting.GeometryAngles;
using static ElraNex.Core.Plotting.GeometryAreaSelect;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    // --- Flip geometrico ---

    /// <summary>
    /// Cambia il settore dell'angolo selezionato mantenendo il vertice: tra i settori trovati
    /// attorno al vertice sceglie quello opposto all'attuale; se non ne trova almeno due,
    /// ribalta l'angolo.
    /// </summary>
    public void FlipSelectedDrawAngle()
    {
        // No selection, or an index left over from an older list, makes the flip a silent no-op.
        if (DrawSelectedAngleIndex is not int index || index < 0 || index >= _drawAngles.Count)
        {
            return;
        }

        // A locked angle only updates the status texts; nothing is pushed to undo and the angle is
        // left as is.
        if (_drawAngles[index].Locked)
        {
            StatusText = Localizer.T("Msg.Elemento_bloccato");
            DrawStatus = Localizer.T("Draw.Locked");
            return;
        }

        GeometryAngle current = _drawAngles[index];
        GeometryScene scene = CaptureDrawScene();
        // The wedges are computed from a fresh scene capture, so they reflect the figures as they
        // are now.
        IReadOnlyList<AngleWedge> wedges = GeometryAngles.FindWedges(scene, current.VertexX, current.VertexY);
        // A negative result means the current angle matches none of the wedges, which forces the
        // fallback branch below.
        int currentIndex = GeometryAngles.IndexOfMatchingWedge(current, wedges);
        GeometryAngle next;
        if (currentIndex >= 0 && wedges.Count >= 2)
        {
            // The target is half the list count ahead, wrapping around. With 4 wedges and the
            // current one at 1, (1 + 4/2) % 4 = 3. With 2 wedges at 0 it is 1. With 3 wedges, 3/2
            // = 1, so the target is the next one.
            AngleWedge target = wedges[(currentIndex + wedges.Count / 2) % wedges.Count];
            // The snapped angle is a new object, so the user attributes are copied onto it.
            // Without these copies a flip would lose the label, lock, label offset and group.
            next = GeometryAngles.CreateSnapped(scene, target);
            next.Label = current.Label;
            next.Locked = current.Locked;
            next.LabelOffset = current.LabelOffset;
            next.GroupId = current.GroupId;
        }
        else
        {
            // Fewer than two wedges, or no match, falls back to the angle's own Flipped form.
            next = current.Flipped();
        }

        // The undo snapshot is taken before the list slot is replaced, so undo brings back the
        // previous sector.
        PushDrawUndo();
        _drawAngles[index] = next;
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        DrawStatus = Localizer.T("Draw.AngleFlipped");
        StatusText = Localizer.T("Msg.Angolo_altro_settore");
    }

    // --- Misura: stesso campo etichetta dei lati ---

    public bool BeginInsertAngleMeasure(int index)
    {
        // If the index cannot be selected, no focus is requested and false tells the caller
        // nothing happened.
        if (!SelectDrawAngle(index))
        {
            return false;
        }

        SyncSelectedAngleLabelUi();
        // Both focus requests are raised in this order: first the shared edge-label editor, then
        // the angle-specific event.
        RequestDrawEdgeLabelFocus();
        RequestDrawAngleMeasureFocus();
        DrawStatus = Localizer.T("Draw.AngleInsertMeasure");
        StatusText = Localizer.T("Msg.Inserisci_ampiezza_angolo");
        return true;
    }

    public bool TryDeleteSelectedDrawAngle()
    {
        // Any multi or area selection sends the delete to the area deletion, whatever the draw
        // mode or angle selection.
        if (HasDrawMultiSelection || HasAnyDrawAreaSelection)
        {
            return TryDeleteAllAreaSelected();
        }

        // Outside draw mode and with the panel closed, the key is not consumed.
        if (!IsDrawMode && !IsDrawPanelOpen)
        {
            return false;
        }

        if (DrawSelectedAngleIndex is not int index || index < 0 || index >= _drawAngles.Count)
        {
            return false;
        }

        if (_drawAngles[index].Locked)
        {
            StatusText = Localizer.T("Msg.Elemento_bloccato");
            DrawStatus = Localizer.T("Draw.LockedCannotDelete");
            // True here means the request was handled, even though nothing was removed.
            return true;
        }

        PushDrawUndo();
        _drawAngles.RemoveAt(index);
        // After RemoveAt the old index points at another angle or past the end, so the selection
        // is cleared.
        ClearDrawAngleSelection();
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        // These commands depend on how many elements the drawing holds, so they must re-query
        // their availability.
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DrawStatus = Localizer.T("Draw.AngleDeleted");
        StatusText = Localizer.T("Msg.Angolo_eliminato");
        return true;
    }

    private void SyncSelectedAngleLabelUi()
    {
        // Resetting this flag makes the next label change in CommitDrawAngleLabel push a fresh
        // undo entry.
        _drawEdgeLabelUndoPushed = false;
        if (HasDrawSelectedAngle && DrawSelectedAngleIndex is int index)
        {
            string label = _drawAngles[index].Label ?? string.Empty;
            if (!string.Equals(DrawSelectedEdgeLabel, label, StringComparison.Ordinal))
            {
                // The flag stays true only for the duration of the assignment, which marks this
                // text change as coming from the model rather than from typing.
                _suppressDrawLabelCommit = true;
                DrawSelectedEdgeLabel = label;
                _suppressDrawLabelCommit = false;
            }

            // The editor visibility is re-notified in both branches, so the view refreshes whether
            // or not an angle is selected.
            OnPropertyChanged(nameof(ShowDrawMeasureLabelEditor));
        }
        else
        {
            OnPropertyChanged(nameof(ShowDrawMeasureLabelEditor));
        }

        RefreshDrawLabelEditor();
    }

    private bool CommitDrawAngleLabel(bool announce)
    {
        if (DrawSelectedAngleIndex is not int index || index < 0 || index >= _drawAngles.Count)
        {
            return false;
        }

        // A null stored label is compared as empty, so clearing an empty label creates no undo
        // entry.
        string normalized = GeometryAngles.NormalizeMeasureLabel(DrawSelectedEdgeLabel);
        if (!string.Equals(_drawAngles[index].Label ?? string.Empty, normalized, StringComparison.Ordinal))
        {
            // Only the first real change after SyncSelectedAngleLabelUi pushes undo. Later
            // keystrokes in the same editing session share that one entry.
            if (!_drawEdgeLabelUndoPushed)
            {
                PushDrawUndo();
                _drawEdgeLabelUndoPushed = true;
            }

            // WithLabel yields a new angle that replaces the old one in the list.
            _drawAngles[index] = _drawAngles[index].WithLabel(normalized);
            PublishDrawScene();
            NotifyDrawHistoryCommands();
        }

        // Announcing also writes the normalized text back into the field, so the user sees what
        // was stored. A blank measure is shown as a dash in the status.
        if (announce)
        {
            if (!string.Equals(DrawSelectedEdgeLabel, normalized, StringComparison.Ordinal))
            {
                _suppressDrawLabelCommit = true;
                DrawSelectedEdgeLabel = normalized;
                _suppressDrawLabelCommit = false;
            }

            DrawStatus = Localizer.Tf("Draw.AngleMeasureSet", string.IsNullOrWhiteSpace(normalized) ? "—" : normalized);
            StatusText = Localizer.T("Msg.Ampiezza_angolo_aggiornata");
            RefreshDrawLabelEditor();
        }

        // True whenever the index is valid, even if the label did not change.
        return true;
    }

    // --- Aggiornamento degli angoli ---

    /// <summary>
    /// Chiamato dopo lo spostamento di un punto: ricollega gli angoli non bloccati che
    /// coincidevano col punto mosso, poi li riallinea alle figure.
    /// </summary>
    private void UpdateAnglesForMovedPoint(double oldX, double oldY, double newX, double newY)
    {
        for (int i = 0; i < _drawAngles.Count; i++)
        {
            // Locked angles keep their old coordinates, even when the moved point was their vertex
            // or arm end.
            if (_drawAngles[i].Locked)
            {
                continue;
            }

            _drawAngles[i] = GeometryAngles.RemapPoint(_drawAngles[i], oldX, oldY, newX, newY);
        }

        // Snapping runs on every unlocked angle, not only on those that were remapped.
        SnapAnglesToSupportingLines();
    }

    /// <summary>
    /// Riallinea tutti gli angoli non bloccati alle figure che ancora li sostengono.
    /// </summary>
    private void SnapAnglesToSupportingLines()
    {
        // An empty list skips the scene capture.
        if (_drawAngles.Count == 0)
        {
            return;
        }

        // The scene is captured once and shared by every snap in the loop.
        GeometryScene scene = CaptureDrawScene();
        for (int i = 0; i < _drawAngles.Count; i++)
        {
            if (!_drawAngles[i].Locked)
            {
                _drawAngles[i] = GeometryAngles.SnapToSupportingLines(scene, _drawAngles[i]);
            }
        }
    }

    /// <summary>
    /// Rimuove gli angoli non più sostenuti da alcuna figura e aggiorna la selezione.
    /// </summary>
    private void PruneUnsupportedAngles()
    {
        GeometryScene scene = CaptureDrawScene();
        // The loop runs backwards, so RemoveAt never shifts an index that is still to be visited.
        for (int i = _drawAngles.Count - 1; i >= 0; i--)
        {
            if (!GeometryAngles.IsStillSupported(scene, _drawAngles[i]))
            {
                _drawAngles.RemoveAt(i);
                // The scalar selection is cleared if it was the removed angle, or shifted down if
                // it came after it. For example, with 5 selected and 2 removed, the selection
                // becomes 4.
                if (DrawSelectedAngleIndex == i)
                {
                    ClearDrawAngleSelection();
                }
                else if (DrawSelectedAngleIndex is int s && s > i)
                {
                    DrawSelectedAngleIndex = s - 1;
                }

                if (DrawSelectedAngleIndices.Count > 0)
                {
                    // The removed index is dropped and the higher ones are shifted. For example,
                    // [1, 3, 4] with 3 removed becomes [1, 3].
                    DrawSelectedAngleIndices = DrawSelectedAngleIndices
                        .Where(a => a != i)
                        .Select(a => a > i ? a - 1 : a)
                        .ToArray();
                }
            }
        }

        // Indices still past the end of the list are dropped. The remaining values are kept as
        // they are.
        if (DrawSelectedAngleIndices.Count > 0)
        {
            DrawSelectedAngleIndices = DrawSelectedAngleIndices
                .Where(i => i >= 0 && i < _drawAngles.Count)
                .ToArray();
        }
    }

    // --- Blocco ---

    /// <summary>Imposta il blocco dell'angolo. Restituisce true se lo stato è cambiato.</summary>
    private bool SetAngleLocked(int index, bool locked)
    {
        // An out-of-range index returns false, the same as no change.
        if (index < 0 || index >= _drawAngles.Count)
        {
            return false;
        }

        GeometryAngle angle = _drawAngles[index];
        // Asking for the current state is a no-op that reports false.
        if (angle.Locked == locked)
        {
            return false;
        }

        _drawAngles[index] = angle.WithLocked(locked);
        return true;
    }

    private int IndexOfAngle(GeometryAngle angle)
    {
        // This is a linear scan that returns the first angle matching by SameAngle, or -1 if none
        // matches.
        for (int i = 0; i < _drawAngles.Count; i++)
        {
            if (SameAngle(_drawAngles[i], angle))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Stesso vertice e stessi raggi, in qualunque ordine.</summary>
    private static bool SameAngle(GeometryAngle first, GeometryAngle second)
    {
        // The vertices must match first, or the arms are not checked.
        if (!NearCoord(first.VertexX, second.VertexX) || !NearCoord(first.VertexY, second.VertexY))
        {
            return false;
        }

        // The arms may match in the same order or swapped. Arms (1,0)/(0,1) match (0,1)/(1,0)
        // through the swapped check.
        bool sameOrder = NearCoord(first.Arm1X, second.Arm1X) && NearCoord(first.Arm1Y, second.Arm1Y)
            && NearCoord(first.Arm2X, second.Arm2X) && NearCoord(first.Arm2Y, second.Arm2Y);
        bool swapped = NearCoord(first.Arm1X, second.Arm2X) && NearCoord(first.Arm1Y, second.Arm2Y)
            && NearCoord(first.Arm2X, second.Arm1X) && NearCoord(first.Arm2Y, second.Arm1Y);
        return sameOrder | swapped;
    }

    private static bool NearCoord(double first, double second)
    {
        // Each coordinate is compared with an absolute tolerance: a difference of 0.0000005 counts
        // as equal, and 0.000001 does not.
        return Math.Abs(first - second) < 1e-06;
    }

    public event EventHandler? DrawAngleMeasureFocusRequested;

    private void RequestDrawAngleMeasureFocus()
    {
        // With no subscriber the request is simply dropped.
        DrawAngleMeasureFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    // --- Selezione per area ---

    // Selezione multipla per area: liste parallele alle selezioni scalari (DrawSelected…Index).
    // Popolate dalla selezione d'area e ampliate con i membri dei gruppi persistenti.
    // Salvate come snapshot immutabili.
    public IReadOnlyList<int> DrawSelectedPointIndices
    {
        get => _drawSelectedPointIndices;
        // The setter compares references, not contents. A new list with equal values still raises
        // PropertyChanged, while assigning the same instance does not. The four setters below
        // follow the same rule.
        private set
        {
            if (ReferenceEquals(_drawSelectedPointIndices, value))
            {
                return;
            }

            _drawSelectedPointIndices = value;
            OnPropertyChanged(nameof(DrawSelectedPointIndices));
        }
    }

    public IReadOnlyList<int> DrawSelectedSegmentIndices
    {
        get => _drawSelectedSegmentIndices;
        private set
        {
            if (ReferenceEquals(_drawSelectedSegmentIndices, value))
            {
                return;
            }

            _drawSelectedSegmentIndices = value;
            OnPropertyChanged(nameof(DrawSelectedSegmentIndices));
        }
    }

    public IReadOnlyList<int> DrawSelectedVectorIndices
    {
        get => _drawSelectedVectorIndices;
        private set
        {
            if (ReferenceEquals(_drawSelectedVectorIndices, value))
            {
                return;
            }

            _drawSelectedVectorIndices = value;
            OnPropertyChanged(nameof(DrawSelectedVectorIndices));
        }
    }

    public IReadOnlyList<int> DrawSelectedCurveIndices
    {
        get => _drawSelectedCurveIndices;
        private set
        {
            if (ReferenceEquals(_drawSelectedCurveIndices, value))
            {
                return;
            }

            _drawSelectedCurveIndices = value;
            OnPropertyChanged(nameof(DrawSelectedCurveIndices));
        }
    }

    public IReadOnlyList<int> DrawSelectedStrokeIndices
    {
        get => _drawSelectedStrokeIndices;
        private set
        {
            if (ReferenceEquals(_drawSelectedStrokeIndices, value))
            {
                return;
            }

            _drawSelectedStrokeIndices = value;
            OnPropertyChanged(nameof(DrawSelectedStrokeIndices));
        }
    }

    /// <summary>
    /// The counts are summed across all kinds, and more than one counts as multi. One point plus
    /// one angle gives 2, which is true. A single item is false.
    /// </summary>
    public bool HasDrawMultiSelection =>
        DrawSelectedPointIndices.Count + DrawSelectedSegmentIndices.Count + DrawSelectedVectorIndices.Count
        + DrawSelectedCurveIndices.Count + DrawSelectedStrokeIndices.Count + DrawSelectedAngleIndices.Count > 1;

    /// <summary>
    /// This is true as soon as any list holds an index, even a single element.
    /// </summary>
    public bool HasAnyDrawAreaSelection =>
        DrawSelectedPointIndices.Count > 0 || DrawSelectedSegmentIndices.Count > 0 || DrawSelectedVectorIndices.Count > 0 || DrawSelectedCurveIndices.Count > 0 || DrawSelectedStrokeIndices.Count > 0 || DrawSelectedAngleIndices.Count > 0;

    // --- Strumento dedicato "Seleziona (area)" ---

    public bool IsDrawAreaSelectTool => _drawTool == DrawTool.AreaSelect;

    /// <summary>
    /// The RelayCommand attribute generates the bindable command for this method.
    /// </summary>
    [RelayCommand]
    private void SelectDrawAreaSelectTool()
    {
        ActivateDrawTool(DrawTool.AreaSelect);
    }

    /// <summary>
    /// Chiamato da un click/trascinamento (in coordinate geometriche):
    /// converte il rettangolo nella selezione multipla e la propaga ai gruppi intersecati.
    /// <paramref name="isEmptyGesture"/>: un semplice click sul vuoto (rettangolo degenere)
    /// → fuori dai gruppi e deseleziona.
    /// </summary>
    public void ApplyDrawAreaSelection(double x0, double y0, double x1, double y1, bool addToSelection, bool isEmptyGesture)
    {
        // A degenerate click never builds a rectangle or touches the scene selection results.
        if (isEmptyGesture)
        {
            // Click sul vuoto: se la selezione è un gruppo persistente (o una selezione d'area
            // nello strumento Area) la chiude e torna allo strumento Seleziona; altrimenti,
            // nello strumento Area, deseleziona soltanto.
            if (ShouldDismissDrawGrouping())
            {
                ClearDrawMultiSelection(clearScalars: true);
                ClearDrawLabelSelection();
                ActivateDrawTool(DrawTool.Select);
            }
            else if (IsDrawAreaSelectTool)
            {
                ClearDrawMultiSelection(clearScalars: true);
                ClearDrawLabelSelection();
                PublishDrawScene();
            }

            return;
        }

        // The scene is captured first so the containment tests see the current geometry.
        GeometryScene scene = CaptureDrawScene();
        MathRect rect = MathRect.FromCorners(x0, y0, x1, y1);
        // Elements fully inside the rectangle are collected first. Elements whose label anchors
        // fall inside are then added to them.
        Result hit = GeometryAreaSelect.CollectFullyContained(scene, rect);
        Result final = GeometryAreaSelect.UnionLabelAnchors(scene, rect, hit);

        // In additive mode the hit is combined with both the current lists and the scalar
        // selections.
        if (addToSelection)
        {
            final = MergeAreaSelection(final);
        }

        ApplyAreaSelectionResult(final);
        DrawStatus = Localizer.Tf("Draw.AreaSelectedCount", final.TotalCount);
        StatusText = Localizer.T("Msg.Disegna_seleziona_area");
        PublishDrawScene();
        // These commands and properties depend on the scalar selections that
        // ApplyAreaSelectionResult just changed.
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawPointCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(HasDrawSelectedStroke));
        OnPropertyChanged(nameof(HasDrawSelectedEdge));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    private bool ShouldDismissDrawGrouping()
    {
        // Because && binds tighter than ||, a persistent group alone is enough. Otherwise the area
        // tool must be active and something must be area-selected.
        return SelectionIsPersistentGroup() || IsDrawAreaSelectTool && HasAnyDrawAreaSelection;
    }

    /// <summary>
    /// Se è attiva una selezione (d'area o scalare) la annulla e restituisce true.
    /// </summary>
    public bool ClearDrawAreaSelectionIfAny()
    {
        // Points, curves and strokes use -1 as no selection, so they need a value of 0 or more.
        // Segments and vectors count as selected whenever they are non-null.
        bool hasAny = HasAnyDrawAreaSelection
                      || DrawSelectedPointIndex is not null && DrawSelectedPointIndex.Value >= 0
                      || DrawSelectedSegmentIndex is not null
                      || DrawSelectedVectorIndex is not null
                      || DrawSelectedCurveIndex is not null && DrawSelectedCurveIndex.Value >= 0
                      || DrawSelectedStrokeIndex is not null && DrawSelectedStrokeIndex.Value >= 0;

        if (!hasAny)
        {
            return false;
        }

        // Everything is cleared, then the scene is republished so the highlights disappear.
        ClearDrawMultiSelection(clearScalars: true);
        ClearDrawLabelSelection();
        PublishDrawScene();

        return true;
    }

    /// <summary>
    /// Unisce il risultato dell'area alla selezione corrente (multipla e scalare).
    /// </summary>
    private Result MergeAreaSelection(Result hit)
    {
        // Each kind is passed as its list plus its scalar, so a scalar-only selection also takes
        // part in the merge.
        return GeometryAreaSelect.MergeWithVisible(
            hit,
            DrawSelectedPointIndices,
            DrawSelectedPointIndex,
            DrawSelectedSegmentIndices,
            DrawSelectedSegmentIndex,
            DrawSelectedVectorIndices,
            DrawSelectedVectorIndex,
            DrawSelectedCurveIndices,
            DrawSelectedCurveIndex,
            DrawSelectedStrokeIndices,
            DrawSelectedStrokeIndex,
            DrawSelectedAngleIndices,
            DrawSelectedAngleIndex);
    }

    /// <summary>
    /// Pubblica un <see cref="Result"/> come selezione multipla e allinea le selezioni
    /// scalari al primo elemento di ogni lista; inizializza l'editor dell'etichetta dal
    /// primo segmento o vettore, poi estende la selezione ai gruppi persistenti.
    /// </summary>
    private void ApplyAreaSelectionResult(Result hit)
    {
        // The preferred text target is reset before the new selection is published.
        _preferredDrawText = DrawTextTarget.None;

        ClearDrawLabelSelection();

        DrawSelectedPointIndices = SnapshotIndices(hit.Points);
        DrawSelectedSegmentIndices = SnapshotIndices(hit.Segments);
        DrawSelectedVectorIndices = SnapshotIndices(hit.Vectors);
        DrawSelectedCurveIndices = SnapshotIndices(hit.Curves);
        DrawSelectedStrokeIndices = SnapshotIndices(hit.Strokes);
        DrawSelectedAngleIndices = SnapshotIndices(hit.AngleIndices);
        // Each scalar takes the first element of its list. An empty list gives -1 for points,
        // curves and strokes, and null for segments, vectors and angles.
        DrawSelectedPointIndex = hit.Points.Count > 0 ? hit.Points[0] : -1;
        DrawSelectedSegmentIndex = hit.Segments.Count > 0 ? hit.Segments[0] : null;
        DrawSelectedVectorIndex = hit.Vectors.Count > 0 ? hit.Vectors[0] : null;
        DrawSelectedCurveIndex = hit.Curves.Count > 0 ? hit.Curves[0] : -1;
        DrawSelectedStrokeIndex = hit.Strokes.Count > 0 ? hit.Strokes[0] : -1;
        DrawSelectedAngleIndex = hit.AngleIndices.Count > 0 ? hit.AngleIndices[0] : null;

        // The point label UI is synced only for an index inside _drawPoints.
        if (DrawSelectedPointIndex is int pointIndex
            && pointIndex >= 0
            && pointIndex < _drawPoints.Count)
        {
            SyncSelectedPointLabelUi();
            HasDrawSelectedPoint = true;
        }
        else
        {
            HasDrawSelectedPoint = false;
        }

        // A valid segment wins over a vector. If neither is valid, the label field keeps its
        // previous text.
        if (DrawSelectedSegmentIndex is int segmentIndex
            && segmentIndex >= 0
            && segmentIndex < _drawSegments.Count)
        {
            DrawSelectedEdgeLabel = _drawSegments[segmentIndex].Label ?? string.Empty;
        }
        else if (DrawSelectedVectorIndex is int vectorIndex
                 && vectorIndex >= 0
                 && vectorIndex < _drawVectors.Count)
        {
            DrawSelectedEdgeLabel = _drawVectors[vectorIndex].Label ?? string.Empty;
        }

        // Expansion runs after the scalars are set, so group members are added on top of the area
        // hit.
        ExpandSelectionToPersistentGroups();
        OnPropertyChanged(nameof(HasDrawMultiSelection));
        OnPropertyChanged(nameof(HasAnyDrawAreaSelection));
    }

    /// <summary>
    /// Svuota la selezione multipla; con <paramref name="clearScalars"/> azzera anche
    /// le selezioni scalari, deselezionando tutto.
    /// </summary>
    private void ClearDrawMultiSelection(bool clearScalars)
    {
        // Every list gets the same shared empty instance, so clearing an already empty list raises
        // no notification.
        DrawSelectedPointIndices = EmptyIndexList;
        DrawSelectedSegmentIndices = EmptyIndexList;
        DrawSelectedVectorIndices = EmptyIndexList;
        DrawSelectedCurveIndices = EmptyIndexList;
        DrawSelectedStrokeIndices = EmptyIndexList;
        DrawSelectedAngleIndices = EmptyIndexList;

        // Without clearScalars, single selections survive and only the area lists are emptied.
        if (clearScalars)
        {
            ClearDrawPointSelection();
            ClearDrawEdgeSelection();
            ClearDrawCurveSelection();
            DrawSelectedStrokeIndex = -1;
            ClearDrawAngleSelection();
            HasDrawSelectedPoint = false;
        }

        OnPropertyChanged(nameof(HasDrawMultiSelection));
        OnPropertyChanged(nameof(HasAnyDrawAreaSelection));
    }

    /// <summary>
    /// True se almeno un membro della selezione multipla non è bloccato.
    /// </summary>
    private bool MultiSelectionHasUnlockedMember()
    {
        // This returns on the first unlocked member. An empty selection yields false.
        foreach (bool locked in EnumerateMultiSelectionLockStates())
        {
            if (!locked)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Copia immutabile degli indici, così la selezione non cambia se la sorgente
    /// viene modificata in seguito.
    /// </summary>
    private static IReadOnlyList<int> SnapshotIndices(IReadOnlyList<int> source)
    {
        if (source.Count == 0)
        {
            // Returning the shared empty instance lets the reference-checking setters skip
            // notifications when the lists are already empty.
            return EmptyIndexList;
        }

        // The ImmutableArray copy is independent of later changes to the source.
        return source.ToImmutableArray();
    }

    /// <summary>
    /// Sostituisce la selezione multipla con le liste indicate (quelle omesse restano vuote).
    /// </summary>
    private void ReplaceMultiSelectionWithSingle(
        IReadOnlyList<int>? points = null,
        IReadOnlyList<int>? segments = null,
        IReadOnlyList<int>? vectors = null,
        IReadOnlyList<int>? curves = null,
        IReadOnlyList<int>? strokes = null,
        IReadOnlyList<int>? angles = null)
    {
        // Omitted arguments become empty, so the whole multi-selection is replaced rather than
        // merged.
        DrawSelectedPointIndices = SnapshotIndices(points ?? EmptyIndexList);
        DrawSelectedSegmentIndices = SnapshotIndices(segments ?? EmptyIndexList);
        DrawSelectedVectorIndices = SnapshotIndices(vectors ?? EmptyIndexList);
        DrawSelectedCurveIndices = SnapshotIndices(curves ?? EmptyIndexList);
        DrawSelectedStrokeIndices = SnapshotIndices(strokes ?? EmptyIndexList);
        DrawSelectedAngleIndices = SnapshotIndices(angles ?? EmptyIndexList);
        OnPropertyChanged(nameof(HasDrawMultiSelection));
        OnPropertyChanged(nameof(HasAnyDrawAreaSelection));
    }

    /// <summary>
    /// Avvia il trascinamento di gruppo sulla selezione multipla, memorizzando gli indici
    /// e lo stato iniziale di ogni membro (anche i punti agganciati alle curve).
    /// </summary>
    private bool TryBeginGroupDrag(double x, double y)
    {
        // A drag needs more than one selected element, as defined by HasDrawMultiSelection.
        if (!HasDrawMultiSelection)
        {
            return false;
        }

        // These flags are reset so the lock message and the move undo are issued at most once in
        // the new drag.
        _groupDragActive = true;
        _groupDragLockAnnounced = false;
        _dragGeometryMoveUndoPushed = false;
        _groupDragOriginX = x;
        _groupDragOriginY = y;
        // The indices are copied into arrays, so later selection changes do not alter the drag in
        // progress.
        _groupPointIndices = [.. DrawSelectedPointIndices];
        _groupSegmentIndices = [.. DrawSelectedSegmentIndices];
        _groupVectorIndices = [.. DrawSelectedVectorIndices];
        _groupCurveIndices = [.. DrawSelectedCurveIndices];
        _groupStrokeIndices = [.. DrawSelectedStrokeIndices];
        // Angle indices outside the current list are dropped before any baseline is read.
        _groupAngleIndices = [.. DrawSelectedAngleIndices.Where(i => i >= 0 && i < _drawAngles.Count)];

        // The baselines hold each element's value at drag start, in the same order as its index
        // array.
        _groupPointBaselines = [.. _groupPointIndices.Select(i => _drawPoints[i])];
        _groupSegmentBaselines = [.. _groupSegmentIndices.Select(i => _drawSegments[i])];
        _groupVectorBaselines = [.. _groupVectorIndices.Select(i => _drawVectors[i])];

        _groupCurveBaselines = [.. _groupCurveIndices.Select(i => _drawCurves[i])];
        // For each curve there is one list of the points attached to it by Id, excluding the
        // CurvePlacement role. The lists follow the order of _groupCurveBaselines.
        _groupCurveAttachedBaselines = [.. _groupCurveBaselines.Select(baseline =>
            _drawPoints.Where(p => p.AttachedCurveId == baseline.Id && p.Role != GeometryPointRole.CurvePlacement).ToList())];

        _groupStrokeBaselines = [.. _groupStrokeIndices.Select(i => _drawStrokes[i])];
        _groupAngleBaselines = [.. _groupAngleIndices.Select(i => _drawAngles[i])];
        // True tells the caller that the group drag has started.
        return true;
    }
}
