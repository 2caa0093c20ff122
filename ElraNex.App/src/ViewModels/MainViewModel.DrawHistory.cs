/*
 * Manages the drawing plane's undo and redo history and moves drawings between the plane and the
 * sheet. Each history frame is a GeometryScene snapshot of every drawing list plus the pending
 * input. The undo and redo stacks are capped at 64 frames, and parallel stacks hold the
 * hidden-intersection list for each frame. Restoring a frame replaces all lists, clears selection
 * and drag state, and recomputes intersection points; PublishDrawScene then exposes the current
 * snapshot. A finished drawing is rendered to PNG and serialized to JSON, then inserted into the
 * sheet or used to replace the graph being edited, and a sheet graph holding scene JSON can be
 * loaded back for editing.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Picks the localized status message for a recognized curve, using OpensUpward to choose
    /// between the two parabola messages; any kind not listed falls back to the generic
    /// recognized-shape message.
    /// </summary>
    private string RecognizedShapeStatus(GeometryFittedCurve curve)
    {
        return curve.Kind switch
        {
            GeometryCurveKind.Parabola => curve.OpensUpward
                ? Localization.Localizer.T("Draw.RecognizedParabolaUp")
                : Localization.Localizer.T("Draw.RecognizedParabolaDown"),
            GeometryCurveKind.Line => Localization.Localizer.T("Draw.RecognizedLine"),
            GeometryCurveKind.Circle => Localization.Localizer.T("Draw.RecognizedCircle"),
            GeometryCurveKind.Ellipse => Localization.Localizer.T("Draw.RecognizedEllipse"),
            GeometryCurveKind.Sinusoid => Localization.Localizer.T("Draw.RecognizedSinusoid"),
            GeometryCurveKind.Tangent => Localization.Localizer.T("Draw.RecognizedTangent"),
            GeometryCurveKind.Exponential => Localization.Localizer.T("Draw.RecognizedExponential"),
            GeometryCurveKind.Logarithm => Localization.Localizer.T("Draw.RecognizedLogarithm"),
            GeometryCurveKind.Hyperbola => Localization.Localizer.T("Draw.RecognizedHyperbola"),
            GeometryCurveKind.Cubic => Localization.Localizer.T("Draw.RecognizedCubic"),
            _ => Localization.Localizer.T("Msg.Forma_riconosciuta")
        };
    }

    /// <summary>
    /// A non-blank label always wins; otherwise a one-letter tag is chosen by role, and every other
    /// role shows a middle dot.
    /// </summary>
    private static string PointDisplayName(GeometryPoint p)
    {
        if (!string.IsNullOrWhiteSpace(p.Label))
            return p.Label!;
        return p.Role switch
        {
            GeometryPointRole.Vertex => "V",
            GeometryPointRole.Focus => "L",
            GeometryPointRole.Directrix => "R",
            GeometryPointRole.Centroid => "A",
            _ => "·"
        };
    }

    /// <summary>Sposta le estremità dei tratti collegati al punto.</summary>
    private void UpdateSegmentsForMovedPoint(double oldX, double oldY, double newX, double newY)
    {
        // Each endpoint that matches the old position (as judged by PointsEqual) is moved to the
        // new one; if both ends match, both move. Example: segment (0,0)-(2,2) with (2,2) moved to
        // (3,1) becomes (0,0)-(3,1).
        for (var i = 0; i < _drawSegments.Count; i++)
        {
            var seg = _drawSegments[i];
            // Locked segments keep their endpoints even when they touch the moved point.
            if (seg.Locked) continue;
            var x1 = PointsEqual(seg.X1, seg.Y1, oldX, oldY) ? newX : seg.X1;
            var y1 = PointsEqual(seg.X1, seg.Y1, oldX, oldY) ? newY : seg.Y1;
            var x2 = PointsEqual(seg.X2, seg.Y2, oldX, oldY) ? newX : seg.X2;
            var y2 = PointsEqual(seg.X2, seg.Y2, oldX, oldY) ? newY : seg.Y2;
            // Only segments that actually changed are rewritten into the list.
            if (PointsEqual(x1, y1, seg.X1, seg.Y1) && PointsEqual(x2, y2, seg.X2, seg.Y2))
                continue;
            // The with expression builds an updated copy, so the list slot must be reassigned for
            // the change to take effect.
            _drawSegments[i] = seg with { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
        }
    }

    /// <summary>Sposta le estremità delle freccette collegate al punto.</summary>
    private void UpdateVectorsForMovedPoint(double oldX, double oldY, double newX, double newY)
    {
        // Same rule as for segments, applied to both the tail and the head of each unlocked
        // vector.
        for (var i = 0; i < _drawVectors.Count; i++)
        {
            var vec = _drawVectors[i];
            if (vec.Locked) continue;
            var x1 = PointsEqual(vec.X1, vec.Y1, oldX, oldY) ? newX : vec.X1;
            var y1 = PointsEqual(vec.X1, vec.Y1, oldX, oldY) ? newY : vec.Y1;
            var x2 = PointsEqual(vec.X2, vec.Y2, oldX, oldY) ? newX : vec.X2;
            var y2 = PointsEqual(vec.X2, vec.Y2, oldX, oldY) ? newY : vec.Y2;
            if (PointsEqual(x1, y1, vec.X1, vec.Y1) && PointsEqual(x2, y2, vec.X2, vec.Y2))
                continue;
            _drawVectors[i] = vec with { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
        }
    }

    /// <summary>
    /// Moves one step back: the current scene goes onto the redo stack and the top undo frame is
    /// restored.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndoDraw))]
    private void UndoDraw()
    {
        if (_drawUndoStack.Count == 0)
            return;

        _drawRedoStack.Add(CaptureDrawScene());
        // The hidden-intersection list is saved in a parallel stack so each redo frame keeps its
        // own copy.
        _hiddenRedo.Add(_hiddenIntersections.ToArray());
        // Caps redo at 64 frames by dropping the oldest, and trims the hidden stack in step so
        // both stacks stay index-aligned.
        if (_drawRedoStack.Count > 64)
        {
            _drawRedoStack.RemoveAt(0);
            if (_hiddenRedo.Count > 0)
                _hiddenRedo.RemoveAt(0);
        }

        var prev = _drawUndoStack[^1];
        _drawUndoStack.RemoveAt(_drawUndoStack.Count - 1);
        // The hidden list is restored first, so it already matches the frame when
        // RestoreDrawFromScene recomputes intersection points at its end.
        RestoreHiddenUndoFrame();
        RestoreDrawFromScene(prev);
        // The restored frame may carry a pending first point, which must be re-armed so it can
        // later be discarded cleanly.
        SyncOpenEndpointAfterRestore();
        ClearDrawPointSelection();
        PublishDrawScene();
        DrawStatus = Localization.Localizer.T("Draw.UndoLastStroke");
        StatusText = Localization.Localizer.T("Msg.Disegno_undo");
        // The lists changed wholesale, so command availability and the visibility properties for
        // delete buttons must be re-evaluated.
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    private bool CanUndoDraw() => _drawUndoStack.Count > 0;

    /// <summary>
    /// Mirror of UndoDraw: the current scene goes onto the undo stack, with the same 64-frame cap
    /// and parallel hidden stack, and the top redo frame is restored.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRedoDraw))]
    private void RedoDraw()
    {
        if (_drawRedoStack.Count == 0)
            return;

        _drawUndoStack.Add(CaptureDrawScene());
        _hiddenUndo.Add(_hiddenIntersections.ToArray());
        if (_drawUndoStack.Count > 64)
        {
            _drawUndoStack.RemoveAt(0);
            if (_hiddenUndo.Count > 0)
                _hiddenUndo.RemoveAt(0);
        }

        var next = _drawRedoStack[^1];
        _drawRedoStack.RemoveAt(_drawRedoStack.Count - 1);
        RestoreHiddenRedoFrame();
        RestoreDrawFromScene(next);
        SyncOpenEndpointAfterRestore();
        ClearDrawPointSelection();
        PublishDrawScene();
        DrawStatus = Localization.Localizer.T("Draw.RedoLastStroke");
        StatusText = Localization.Localizer.T("Msg.Disegno_redo");
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    private bool CanRedoDraw() => _drawRedoStack.Count > 0;

    /// <summary>
    /// Also refreshes the shared undo/redo commands, so the general commands follow the drawing
    /// history.
    /// </summary>
    private void NotifyDrawHistoryCommands()
    {
        UndoDrawCommand.NotifyCanExecuteChanged();
        RedoDrawCommand.NotifyCanExecuteChanged();
        NotifyUndoRedoCommands();
    }

    /// <summary>
    /// Clears the whole plane after a confirmation dialog; the clear itself is recorded as an undo
    /// frame.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearDraw))]
    private async Task ClearDrawAsync()
    {
        if (_drawPoints.Count == 0 && _drawSegments.Count == 0 && _drawVectors.Count == 0
            && _drawStrokes.Count == 0 && _drawCurves.Count == 0 && _drawPolygons.Count == 0
            && _drawAngles.Count == 0)
        {
            // With nothing drawn and no pending point, stroke or polygon vertex, there is nothing
            // to clear and no dialog is shown.
            if (_drawPending is null && _drawPendingStrokePoints.Count == 0
                && _drawPendingPolygonVertices.Count == 0)
                return;
        }

        var ok = await ConfirmDrawActionAsync(
            Localization.Localizer.T("Dialog.ClearDraw"),
            Localization.Localizer.T("Dialog.ClearDrawTitle"));
        // A null result (dialog dismissed) counts as a refusal, just like false.
        if (ok != true)
            return;

        // The snapshot is taken before anything is cleared, so Undo brings the full drawing back.
        PushDrawUndo();
        _hiddenIntersections.Clear();
        _drawPoints.Clear();
        _drawSegments.Clear();
        _drawVectors.Clear();
        _drawStrokes.Clear();
        _drawCurves.Clear();
        _drawPolygons.Clear();
        _drawAngles.Clear();
        _drawPendingStrokePoints.Clear();
        ClearPendingPolygonVertices();
        _drawPending = null;
        ClearDrawAngleSelection();
        // Resets the view to -10..10 on both axes.
        _drawViewport = new GraphViewport(-10, 10, -10, 10);
        // Drops the link to the sheet graph, so the next insert adds a new graph instead of
        // replacing the old one.
        _editingDrawGraph = null;
        ClearDrawPointSelection();
        ClearDrawCurveSelection();
        ClearDrawEdgeSelection();
        SyncSelectedPointLabelUi();
        PublishDrawScene();
        DrawStatus = Localization.Localizer.T("Draw.PlaneCleared");
        StatusText = Localization.Localizer.T("Msg.Disegno_cancellato");
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    /// <summary>
    /// Unlike CanInsertDraw, pending input alone makes clearing available.
    /// </summary>
    private bool CanClearDraw() =>
        _drawPoints.Count > 0
        || _drawSegments.Count > 0
        || _drawVectors.Count > 0
        || _drawStrokes.Count > 0
        || _drawCurves.Count > 0
        || _drawPolygons.Count > 0
        || _drawAngles.Count > 0
        || _drawPending is not null
        || _drawPendingStrokePoints.Count > 0
        || _drawPendingPolygonVertices.Count > 0;

    /// <summary>
    /// Renders the drawing and puts it into the sheet, either replacing the graph being edited or
    /// inserting a new graph after the active line.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInsertDraw))]
    private void InsertDrawIntoSheet()
    {
        if (_drawPoints.Count == 0 && _drawSegments.Count == 0 && _drawVectors.Count == 0
            && _drawStrokes.Count == 0 && _drawCurves.Count == 0
            && _drawPolygons.Count == 0 && _drawAngles.Count == 0)
        {
            StatusText = Localization.Localizer.T("Msg.Niente_da_inserire_aggiungi_punti_o_linee");
            return;
        }

        // The pending point and pending stroke are passed as null, so unfinished input never
        // reaches the sheet.
        var scene = new GeometryScene(
            DrawScene.Viewport,
            _drawPoints.ToArray(),
            _drawSegments.ToArray(),
            _drawStrokes.ToArray(),
            _drawCurves.ToArray(),
            null,
            null,
            _drawVectors.ToArray(),
            _drawPolygons.ToArray(),
            _drawAngles.ToArray());
        // The viewport is refitted to the content and the scene rebuilt with it; the fitted view
        // is used both for the 640x400 PNG and for the saved JSON, so reopening starts from that
        // view.
        var fitted = GeometrySceneViewportFit.FitViewportToContent(scene);
        scene = new GeometryScene(
            fitted,
            scene.Points,
            scene.Segments,
            scene.Strokes,
            scene.Curves,
            null,
            null,
            scene.Vectors,
            scene.Polygons,
            scene.Angles);
        var png = GeometrySceneImageRenderer.RenderPng(
            scene,
            640,
            400,
            DrawShowCartesianPlane,
            DrawShowAxisNumbers);
        var caption = BuildDrawCaption();
        var sceneJson = GeometrySceneSerializer.Serialize(scene);

        var editLine = FindEditingDrawLineIndex();
        // Replacement happens only while the edited graph object is still in the document; the new
        // graph keeps the old display width.
        if (editLine >= 0 && _editingDrawGraph is { } before)
        {
            var updated = new EmbeddedGraph(
                caption,
                -10,
                10,
                -10,
                10,
                png,
                before.DisplayWidthPx,
                sceneJson);
            // If ReplaceGraph returns false, control falls through and the drawing is inserted as
            // a new graph instead.
            if (_editor.ReplaceGraph(editLine, updated))
            {
                _editingDrawGraph = null;
                DrawStatus = Localization.Localizer.Tf("Draw.UpdatedInSheet", caption);
                StatusText = Localization.Localizer.T("Msg.Disegno_aggiornato_nel_documento");
                RequestAutoSaveAfterExternalInsert();
                CloseSidePlotAfterInsert();
                return;
            }
        }

        _editingDrawGraph = null;
        var graph = EmbeddedGraph.FromImportedImage(png, caption, sceneJson);
        _editor.InsertGraphAfterActive(graph);
        DrawStatus = Localization.Localizer.Tf("Draw.InsertedIntoSheet", caption);
        StatusText = Localization.Localizer.T("Msg.Disegno_inserito_nel_documento");
        RequestAutoSaveAfterExternalInsert();
        CloseSidePlotAfterInsert();
    }

    public bool IsEditingSheetDrawing => _editingDrawGraph is not null;

    /// <summary>
    /// Finds the edited graph by reference identity, returning -1 when no edit is active or that
    /// exact object is no longer on any line.
    /// </summary>
    private int FindEditingDrawLineIndex()
    {
        if (_editingDrawGraph is null)
            return -1;
        var lines = _editor.Document.Lines;
        for (var i = 0; i < lines.Count; i++)
        {
            if (ReferenceEquals(lines[i].Graph, _editingDrawGraph))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// True when the active line's graph has a draw scene, or has an imported image that is not a
    /// sign-chart scene; false when the line has no graph.
    /// </summary>
    public bool CanEditActiveDrawing
    {
        get
        {
            var g = _editor.Document.ActiveLine.Graph;
            return g is { HasDrawScene: true } or { HasImportedImage: true, HasSignChartScene: false };
        }
    }

    [RelayCommand]
    private void EditDrawing()
    {
        EditDrawingAtLine(_editor.Document.ActiveLineIndex);
    }

    /// <summary>Apre la modifica del grafico/disegno alla riga indicata (anche se non è quella col cursore).</summary>
    public void EditDrawingAtLine(int lineIndex)
    {
        var lines = _editor.Document.Lines;
        // An out-of-range index or a line without a graph is ignored silently.
        if (lineIndex < 0 || lineIndex >= lines.Count || lines[lineIndex].Graph is not { } graph)
            return;

        // A graph whose scene JSON cannot be deserialized only gets a status message.
        var scene = GeometrySceneSerializer.TryDeserialize(graph.DrawSceneJson);
        if (scene is null)
        {
            StatusText = Localization.Localizer.T("Msg.Disegno_non_modificabile");
            return;
        }

        SelectDrawMode();
        DrawTool = DrawTool.Select;
        // Pending freehand input and any open endpoint are dropped before the undo push, so the
        // saved frame holds no abandoned input and Undo returns to the drawing as it was before
        // the load.
        CancelPendingFreehand();
        DiscardOpenEndpoint();
        PushDrawUndo();
        // The loaded scene carries no hidden intersections.
        _hiddenIntersections.Clear();
        RestoreDrawFromScene(scene);
        // RestoreDrawFromScene does not touch the viewport, so the saved one is applied here after
        // normalization.
        _drawViewport = GraphViewportNavigation.Normalize(scene.Viewport);
        _editingDrawGraph = graph;
        PublishDrawScene();
        DrawStatus = Localization.Localizer.T("Draw.EditingSheetDrawing");
        StatusText = Localization.Localizer.T("Draw.EditingSheetDrawing");
        NotifyDrawHistoryCommands();
        ClearDrawCommand.NotifyCanExecuteChanged();
        InsertDrawIntoSheetCommand.NotifyCanExecuteChanged();
        DeleteSelectedDrawCurveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDrawSelectedCurve));
        OnPropertyChanged(nameof(ShowDeleteDrawPointButton));
        OnPropertyChanged(nameof(ShowDeleteDrawCurveBesideLabel));
    }

    private bool CanInsertDraw() =>
        _drawPoints.Count > 0
        || _drawSegments.Count > 0
        || _drawVectors.Count > 0
        || _drawStrokes.Count > 0
        || _drawCurves.Count > 0
        || _drawPolygons.Count > 0
        || _drawAngles.Count > 0;

    /// <summary>
    /// Chooses one caption template by priority: curves, then strokes alone, then strokes with
    /// other items, then vectors without segments, then segments or vectors, then points only.
    /// Example: 3 points, 2 segments, 1 vector and no strokes or curves give CaptionPtsSeg with 3
    /// and 3.
    /// </summary>
    private string BuildDrawCaption()
    {
        var parts = new List<string>();
        if (_drawCurves.Count > 0)
            parts.Add(Localization.Localizer.Tf("Draw.CaptionPtsCurves",
                Localization.Localizer.Tn("Draw.N.Pt", _drawPoints.Count),
                Localization.Localizer.Tn("Draw.N.Shapes", _drawCurves.Count)));
        else if (_drawStrokes.Count > 0 && _drawPoints.Count == 0 && _drawSegments.Count == 0 && _drawVectors.Count == 0)
            parts.Add(Localization.Localizer.Tf("Draw.CaptionStrokes", Localization.Localizer.Tn("Draw.N.Curves", _drawStrokes.Count)));
        else if (_drawStrokes.Count > 0)
            parts.Add(Localization.Localizer.Tf("Draw.CaptionPtsSegStroke",
                Localization.Localizer.Tn("Draw.N.Pt", _drawPoints.Count),
                _drawSegments.Count + _drawVectors.Count,
                Localization.Localizer.Tn("Draw.N.Curves", _drawStrokes.Count)));
        else if (_drawVectors.Count > 0 && _drawSegments.Count == 0)
            parts.Add(Localization.Localizer.Tf("Draw.CaptionPtsVec", _drawPoints.Count, _drawVectors.Count));
        else if (_drawSegments.Count > 0 || _drawVectors.Count > 0)
            parts.Add(Localization.Localizer.Tf("Draw.CaptionPtsSeg", _drawPoints.Count, _drawSegments.Count + _drawVectors.Count));
        else
            parts.Add(Localization.Localizer.Tf("Draw.CaptionPts", Localization.Localizer.Tn("Draw.N.Points", _drawPoints.Count)));

        // The list always holds exactly one entry, so the join just returns it.
        var text = string.Join("", parts);
        // Angles wrap the base caption in a second template instead of choosing their own branch.
        if (_drawAngles.Count > 0)
            text = Localization.Localizer.Tf("Draw.CaptionWithAngles", text, Localization.Localizer.Tn("Draw.N.Angles", _drawAngles.Count));
        return text;
    }

    /// <summary>
    /// Records the current state before an edit: ends open-endpoint tracking, pushes scene and
    /// hidden list in step, caps both at 64 frames, and clears redo because a new edit invalidates
    /// the redone future.
    /// </summary>
    private void PushDrawUndo()
    {
        DisarmOpenEndpoint();
        _drawUndoStack.Add(CaptureDrawScene());
        _hiddenUndo.Add(_hiddenIntersections.ToArray());
        if (_drawUndoStack.Count > 64)
        {
            _drawUndoStack.RemoveAt(0);
            if (_hiddenUndo.Count > 0)
                _hiddenUndo.RemoveAt(0);
        }

        _drawRedoStack.Clear();
        _hiddenRedo.Clear();
        NotifyDrawHistoryCommands();
    }

    /// <summary>
    /// Drops the hidden frame paired with an undo frame that is being discarded, without applying
    /// it.
    /// </summary>
    private void PopHiddenUndoFrame()
    {
        if (_hiddenUndo.Count > 0)
            _hiddenUndo.RemoveAt(_hiddenUndo.Count - 1);
    }

    /// <summary>
    /// Replaces the hidden-intersection list with the contents of the top saved frame, removing
    /// that frame.
    /// </summary>
    private void RestoreHiddenUndoFrame()
    {
        if (_hiddenUndo.Count == 0)
            return;

        var frame = _hiddenUndo[^1];
        _hiddenUndo.RemoveAt(_hiddenUndo.Count - 1);
        _hiddenIntersections.Clear();
        _hiddenIntersections.AddRange(frame);
    }

    private void RestoreHiddenRedoFrame()
    {
        if (_hiddenRedo.Count == 0)
            return;

        var frame = _hiddenRedo[^1];
        _hiddenRedo.RemoveAt(_hiddenRedo.Count - 1);
        _hiddenIntersections.Clear();
        _hiddenIntersections.AddRange(frame);
    }

    /// <summary>
    /// Stores the undo depth at arming time; DiscardOpenEndpoint rolls back only if the depth is
    /// still the same, meaning no other frame was pushed since.
    /// </summary>
    private void ArmOpenEndpoint()
    {
        _drawOpenEndpointArmed = true;
        _drawOpenEndpointFrameCount = _drawUndoStack.Count;
    }

    private void DisarmOpenEndpoint() => _drawOpenEndpointArmed = false;

    /// <summary>Primo punto canvas confermato: gli undo precedenti restano validi; il redo "aperto" viene scartato.</summary>
    private void SealOpenEndpoint()
    {
        DisarmOpenEndpoint();
        // Redo is cleared only when it is non-empty, so the history commands are notified only on
        // a real change.
        if (_drawRedoStack.Count == 0)
            return;

        _drawRedoStack.Clear();
        _hiddenRedo.Clear();
        NotifyDrawHistoryCommands();
    }

    /// <summary>Annulla un primo punto lasciato in sospeso (es. cambio strumento).</summary>
    private void DiscardOpenEndpoint()
    {
        // With no pending point and no pending polygon vertices, there is nothing to undo beyond
        // disarming.
        if (_drawPending is null && _drawPendingPolygonVertices.Count == 0)
        {
            DisarmOpenEndpoint();
            return;
        }

        // When armed and no frame was pushed since arming, the top undo frame is popped and
        // restored to undo the pending first point completely. Its paired hidden frame is dropped
        // rather than applied. The Count > 0 check guards against indexing an empty stack.
        if (_drawOpenEndpointArmed && _drawUndoStack.Count > 0
            && _drawUndoStack.Count == _drawOpenEndpointFrameCount)
        {
            var prev = _drawUndoStack[^1];
            _drawUndoStack.RemoveAt(_drawUndoStack.Count - 1);
            PopHiddenUndoFrame();
            DisarmOpenEndpoint();
            ClearPendingPolygonVertices();
            RestoreDrawFromScene(prev);
            NotifyDrawHistoryCommands();
            return;
        }

        // Otherwise the pending input is removed by hand: the plain point placed at the pending
        // position, any polygon vertices, and the pending reference.
        RemoveLoosePendingPoint();
        if (_drawPendingPolygonVertices.Count > 0)
            ClearPendingPolygonVertices();
        _drawPending = null;
        DisarmOpenEndpoint();
    }

    /// <summary>
    /// Arms only when a pending point exists and there is an undo frame to roll back to.
    /// </summary>
    private void SyncOpenEndpointAfterRestore()
    {
        if (_drawPending is not null && _drawUndoStack.Count > 0)
            ArmOpenEndpoint();
        else
            DisarmOpenEndpoint();
    }

    /// <summary>
    /// Scans from the end to find the newest plain point at the pending position, skipping line
    /// handles, curve controls, line endpoints and points attached to a curve, and removes only
    /// that one.
    /// </summary>
    private void RemoveLoosePendingPoint()
    {
        if (_drawPending is not { } p)
            return;

        for (var i = _drawPoints.Count - 1; i >= 0; i--)
        {
            var dp = _drawPoints[i];
            if (dp.Role == GeometryPointRole.LineHandle
                || dp.IsCurveControl
                || !PointsEqual(dp.X, dp.Y, p.X, p.Y)
                || IsLineEndpoint(dp)
                || dp.AttachedCurveId is not null)
                continue;

            _drawPoints.RemoveAt(i);
            // Keeps the selection consistent: a removed selected point clears the selection, and a
            // selected index after the removed one shifts down. Example: selected 5 with index 2
            // removed becomes 4.
            if (DrawSelectedPointIndex == i)
            {
                ClearDrawPointSelection();
                SyncSelectedPointLabelUi();
            }
            else if (DrawSelectedPointIndex is { } selIdx && selIdx > i)
            {
                DrawSelectedPointIndex = selIdx - 1;
            }

            break;
        }
    }

    /// <summary>
    /// ToArray copies every list, so later edits to the live lists leave the snapshot unchanged; a
    /// pending stroke is wrapped as a GeometryStroke, otherwise null.
    /// </summary>
    private GeometryScene CaptureDrawScene() =>
        new(
            _drawViewport,
            _drawPoints.ToArray(),
            _drawSegments.ToArray(),
            _drawStrokes.ToArray(),
            _drawCurves.ToArray(),
            _drawPending,
            _drawPendingStrokePoints.Count > 0
                ? new GeometryStroke(_drawPendingStrokePoints.ToArray(), default, false)
                : null,
            _drawVectors.ToArray(),
            _drawPolygons.ToArray(),
            _drawAngles.ToArray());

    /// <summary>
    /// Replaces every drawing list with the scene's contents but leaves the viewport as it is.
    /// Selections and drag state are reset because their indices referred to the old lists.
    /// </summary>
    private void RestoreDrawFromScene(GeometryScene scene)
    {
        _drawPoints.Clear();
        _drawPoints.AddRange(scene.Points);
        _drawSegments.Clear();
        _drawSegments.AddRange(scene.Segments);
        _drawVectors.Clear();
        _drawVectors.AddRange(scene.Vectors);
        _drawStrokes.Clear();
        _drawStrokes.AddRange(scene.Strokes);
        _drawCurves.Clear();
        _drawCurves.AddRange(scene.Curves);
        _drawPolygons.Clear();
        _drawPolygons.AddRange(scene.Polygons);
        _drawAngles.Clear();
        _drawAngles.AddRange(scene.Angles);
        _drawPendingStrokePoints.Clear();
        ClearPendingPolygonVertices();
        if (scene.PendingStroke is not null)
            _drawPendingStrokePoints.AddRange(scene.PendingStroke.Points);
        _drawPending = scene.PendingPoint;
        // Parked axis intersections belong to the previous lists and are dropped before
        // intersections are recomputed.
        _parkedAxisIntersections.Clear();
        ClearDrawPointSelection();
        ClearDrawCurveSelection();
        ClearDrawEdgeSelection();
        ClearDrawAngleSelection();
        SyncSelectedPointLabelUi();
        ResetCurveDragState();
        ResetEdgeDragState();
        RefreshIntersectionPoints();
    }

    public void ApplyDrawViewport(GraphViewport viewport)
    {
        // The viewport is normalized before use, and the scene is republished so the view updates.
        _drawViewport = GraphViewportNavigation.Normalize(viewport);
        PublishDrawScene();
    }

    private void PublishDrawScene()
    {
        // Publishes a fresh snapshot; the endpoint preview is cleared unless a second line or
        // vector endpoint is still awaited.
        DrawScene = CaptureDrawScene();
        if (!IsAwaitingLineOrVectorEndpoint())
            ClearDrawEndpointPreview();
    }
}
