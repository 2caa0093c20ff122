/*
 * Manages the angles of the drawing panel: the selection state, queries for wedges and incident
 * segment pairs at the selected point, creation and deletion, and preview and guide overlays. The
 * queries and the snapping work on a fresh scene built by CaptureDrawScene. Each mutation calls
 * PushDrawUndo before changing _drawAngles, then publishes the scene and refreshes the history,
 * clear and insert commands. Selecting an angle clears point, edge, curve and label selections and
 * replaces the multi-selection with that one angle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;
namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    public IReadOnlyList<int> DrawSelectedAngleIndices
    {
        get => _drawSelectedAngleIndices;
        // Equality here is by reference, so only a new list instance raises a notification; this
        // is why the removal code builds a new array.
        private set
        {
            if (ReferenceEquals(_drawSelectedAngleIndices, value))
                return;
            _drawSelectedAngleIndices = value;
            OnPropertyChanged();
        }
    }

    public int? DrawSelectedAngleIndex
    {
        get => _drawSelectedAngleIndex;
        // Changing the index also notifies the two dependent flags and resyncs the label editor.
        private set
        {
            if (_drawSelectedAngleIndex == value)
                return;
            _drawSelectedAngleIndex = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasDrawSelectedAngle));
            OnPropertyChanged(nameof(ShowDrawMeasureLabelEditor));
            SyncSelectedAngleLabelUi();
        }
    }

    /// <summary>
    /// The index is also checked against the current angle count, so a stale index reads as no
    /// selection.
    /// </summary>
    public bool HasDrawSelectedAngle =>
        DrawSelectedAngleIndex is { } i && i >= 0 && i < _drawAngles.Count;

    public bool ShowDrawMeasureLabelEditor => HasDrawSelectedEdge || HasDrawSelectedAngle;

    public bool CanCreateAngleAtSelectedPoint()
    {
        // True only for a valid selected point that has at least one wedge in the current scene.
        if (DrawSelectedPointIndex is not { } index || index < 0 || index >= _drawPoints.Count)
            return false;
        GeometryPoint point = _drawPoints[index];
        GeometryScene scene = CaptureDrawScene();
        return GeometryAngles.FindWedges(scene, point.X, point.Y).Count > 0;
    }

    public IReadOnlyList<GeometryAngles.IncidentPair> GetAnglePairsAtSelectedPoint()
    {
        if (DrawSelectedPointIndex is not { } index || index < 0 || index >= _drawPoints.Count)
            return Array.Empty<GeometryAngles.IncidentPair>();
        GeometryPoint point = _drawPoints[index];
        return GeometryAngles.FindIncidentPairs(CaptureDrawScene(), point.X, point.Y);
    }

    public IReadOnlyList<GeometryAngles.AngleWedge> GetAngleWedgesAtSelectedPoint()
    {
        if (DrawSelectedPointIndex is not { } index || index < 0 || index >= _drawPoints.Count)
            return Array.Empty<GeometryAngles.AngleWedge>();
        GeometryPoint point = _drawPoints[index];
        return GeometryAngles.FindWedges(CaptureDrawScene(), point.X, point.Y);
    }

    public bool IsAngleWedgePresent(GeometryAngles.AngleWedge wedge) => IndexOfWedge(wedge) >= 0;

    public bool TryCreateAngleAtSelectedPoint()
    {
        IReadOnlyList<GeometryAngles.AngleWedge> wedges = GetAngleWedgesAtSelectedPoint();
        if (wedges.Count == 0)
            return false;
        // The first wedge is used. If it already exists, TrySetAngleWedge reports success, and the
        // existing angle is found and selected.
        GeometryAngles.AngleWedge wedge = wedges[0];
        if (!TrySetAngleWedge(wedge, true))
            return false;
        int created = IndexOfWedge(wedge);
        return created >= 0 && SelectDrawAngle(created);
    }

    public bool TryCreateAngleFromPair(GeometryAngles.IncidentPair pair)
    {
        if (DrawSelectedPointIndex is not { } index || index < 0 || index >= _drawPoints.Count)
            return false;

        GeometryPoint vertex = _drawPoints[index];
        // A non-reflex angle is built from the two segments and snapped onto their supporting
        // lines.
        GeometryAngle angle = GeometryAngles.SnapToSupportingLines(
            CaptureDrawScene(),
            GeometryAngles.Create(vertex.X, vertex.Y, pair.First, pair.Second, reflex: false));

        foreach (GeometryAngle existing in _drawAngles)
        {
            // A duplicate, matched by angle or by drawn sector, is selected and reported without
            // pushing undo, and the call still returns true.
            if (SameAngle(existing, angle) || GeometryAngles.SameDrawnSector(existing, angle))
            {
                SelectDrawAngle(IndexOfAngle(existing));
                DrawStatus = Localizer.T("Draw.AngleAlreadyExists");
                return true;
            }
        }

        PushDrawUndo();
        _drawAngles.Add(angle);
        ClearDrawPointSelection();
        ClearDrawEdgeSelection();
        ClearDrawCurveSelection();
        ClearDrawLabelSelection();
        // The new angle is last in the list, and it alone fills the angle slot of the
        // multi-selection.
        DrawSelectedAngleIndex = _drawAngles.Count - 1;
        PreferDrawText(DrawTextTarget.Edge);
        ReplaceMultiSelectionWithSingle(null, null, null, null, null, [_drawAngles.Count - 1]);
        FocusSideObject();
        RequestDrawEdgeLabelFocus();
        PublishDrawScene();
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DrawStatus = Localizer.T("Draw.AngleCreated");
        StatusText = Localizer.T("Msg.Angolo_creato");
        return true;
    }

    public bool TrySetAngleWedge(GeometryAngles.AngleWedge wedge, bool enabled)
    {
        // Returns false only when a locked angle blocks deletion. Enabling an existing wedge and
        // disabling an absent one both succeed without changes.
        int existing = IndexOfWedge(wedge);
        if (enabled)
        {
            if (existing >= 0)
            {
                DrawStatus = Localizer.T("Draw.AngleAlreadyExists");
                return true;
            }

            PushDrawUndo();
            // A wedge added this way is snapped to the scene but not selected.
            _drawAngles.Add(GeometryAngles.CreateSnapped(CaptureDrawScene(), wedge));
            PublishDrawScene();
            NotifyDrawHistoryCommands();
            ClearDrawCommand.NotifyCanExecuteChanged();
            InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
            DrawStatus = Localizer.T("Draw.AngleCreated");
            StatusText = Localizer.T("Msg.Angolo_creato");
            return true;
        }

        if (existing < 0)
            return true;

        GeometryAngle target = _drawAngles[existing];
        if (target.Locked)
        {
            StatusText = Localizer.T("Msg.Elemento_bloccato");
            DrawStatus = Localizer.T("Draw.LockedCannotDelete");
            return false;
        }

        PushDrawUndo();
        _drawAngles.RemoveAt(existing);
        // The selections shift past the removed index: after removing 2, a selected 4 becomes 3,
        // and the list [1,2,4] becomes [1,3].
        if (DrawSelectedAngleIndex == existing)
            DrawSelectedAngleIndex = null;
        else if (DrawSelectedAngleIndex is { } selected && selected > existing)
            DrawSelectedAngleIndex = selected - 1;
        if (DrawSelectedAngleIndices.Count > 0)
        {
            DrawSelectedAngleIndices = DrawSelectedAngleIndices
                .Where(i => i != existing)
                .Select(i => i > existing ? i - 1 : i)
                .ToArray();
        }

        PublishDrawScene();
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DrawStatus = Localizer.T("Draw.AngleDeleted");
        StatusText = Localizer.T("Msg.Angolo_eliminato");
        return true;
    }

    public void SetDrawAngleWedgePreview(GeometryAngles.AngleWedge? wedge)
    {
        // Reassigns nothing when both the old and new previews are absent, or when they are the
        // same angle with the same reflex flag.
        GeometryAngle? next = wedge.HasValue ? GeometryAngles.Create(wedge.Value) : null;
        if (DrawAngleWedgePreview is null && next is null)
            return;
        if (DrawAngleWedgePreview is GeometryAngle prev && next is GeometryAngle n &&
            SameAngle(prev, n) && prev.Reflex == n.Reflex)
        {
            return;
        }

        DrawAngleWedgePreview = next;
    }

    public void ClearDrawAngleWedgePreview() => SetDrawAngleWedgePreview(null);

    public void SetDrawAngleWedgeGuides(IReadOnlyList<GeometryAngles.AngleWedge>? wedges)
    {
        // An empty list is stored as null, so the guides read as absent.
        DrawAngleWedgeGuides = wedges is { Count: > 0 } ? wedges : null;
    }

    public void ClearDrawAngleWedgeGuides()
    {
        if (DrawAngleWedgeGuides is null)
            return;
        DrawAngleWedgeGuides = null;
    }

    private int IndexOfWedge(GeometryAngles.AngleWedge wedge)
    {
        // Linear scan that returns the first matching angle, or -1 when none matches.
        for (int i = 0; i < _drawAngles.Count; i++)
        {
            if (GeometryAngles.MatchesWedge(_drawAngles[i], wedge))
                return i;
        }
        return -1;
    }

    public bool SelectDrawAngle(int index)
    {
        if (index < 0 || index >= _drawAngles.Count)
            return false;

        ClearDrawPointSelection();
        ClearDrawEdgeSelection();
        ClearDrawCurveSelection();
        ClearDrawLabelSelection();
        // The stroke selection uses -1 for none.
        DrawSelectedStrokeIndex = -1;
        DrawSelectedAngleIndex = index;
        PreferDrawText(DrawTextTarget.Edge);
        ReplaceMultiSelectionWithSingle(null, null, null, null, null, [index]);
        FocusSideObject();
        RequestDrawEdgeLabelFocus();
        PublishDrawScene();
        DrawStatus = Localizer.T("Draw.AngleSelected");
        StatusText = Localizer.T("Msg.Angolo_selezionato");
        return true;
    }

    /// <summary>Seleziona angolo per lucchetto, mantenendo multi-selezione se include l'indice.</summary>
    public bool SelectDrawAngleForLock(int index)
    {
        // Unlike SelectDrawAngle, this keeps an existing multi-selection that already contains the
        // index and changes only the primary angle.
        if (index < 0 || index >= _drawAngles.Count)
            return false;
        if (HasDrawMultiSelection && DrawSelectedAngleIndices.Contains(index))
        {
            DrawSelectedAngleIndex = index;
            PreferDrawText(DrawTextTarget.Edge);
            // Called directly because the index setter does nothing, not even this sync, when the
            // index is already selected.
            SyncSelectedAngleLabelUi();
            FocusSideObject();
            RequestDrawEdgeLabelFocus();
            PublishDrawScene();
            return true;
        }

        return SelectDrawAngle(index);
    }
}
