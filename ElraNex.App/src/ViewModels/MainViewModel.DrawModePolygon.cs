/*
 * Implements the polygon draw tool and keeps committed polygons consistent with the segments that
 * form their sides. Each click in PlacePolygonVertex adds a vertex and a segment from the previous
 * vertex. Clicking the first vertex again, once three or more vertices are placed, runs
 * ClosePendingPolygon, which adds the closing side, stores a GeometryPolygon and switches to the
 * Select tool. Pending vertices live in _drawPendingPolygonVertices, with the latest point in
 * _drawPending. UpdatePolygonsForMovedPoint, PruneBrokenPolygons and SyncPolygonColorFromSegment
 * keep polygons in step when points move, segments disappear or a side's color changes.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    public bool IsDrawPolygonTool => _drawTool == DrawTool.Polygon;

    [RelayCommand]
    private void SelectDrawPolygonTool() => ActivateDrawTool(DrawTool.Polygon);

    /// <summary>
    /// A polygon is in progress while the tool is active and at least one vertex is pending.
    /// </summary>
    private bool IsAwaitingPolygonVertex() => IsDrawPolygonTool && _drawPendingPolygonVertices.Count > 0;

    private void ClearPendingPolygonVertices() => _drawPendingPolygonVertices.Clear();

    /// <summary>
    /// Vertex coordinates come from the point AddOrGetPoint returns, so the stored vertex uses that
    /// point's X and Y rather than the raw click. In this method, undo is pushed only at the first
    /// vertex.
    /// </summary>
    private void PlacePolygonVertex(double sx, double sy)
    {
        if (_drawPendingPolygonVertices.Count == 0)
        {
            PushDrawUndo();
            ArmOpenEndpoint();
            var first = AddOrGetPoint(sx, sy);
            _drawPendingPolygonVertices.Add((first.X, first.Y));
            _drawPending = first;
            DrawStatus = Localizer.Tf("Draw.FirstEndpoint",
                string.IsNullOrWhiteSpace(first.Label) ? "·" : first.Label);
            StatusText = Localizer.T("Msg.Disegna_poligono_continua");
            return;
        }

        var anchor = _drawPendingPolygonVertices[0];
        var prev = _drawPendingPolygonVertices[^1];
        // Closing needs at least three vertices plus a click on the anchor. Example: after placing
        // A, B and C, clicking A closes the triangle. Clicking A after only A and B falls through
        // and draws a side instead.
        if (_drawPendingPolygonVertices.Count >= 3 && PointsEqual(anchor.X, anchor.Y, sx, sy))
        {
            ClosePendingPolygon();
            return;
        }

        // A repeated click on the previous vertex is ignored, so no zero-length side is created.
        if (PointsEqual(prev.X, prev.Y, sx, sy))
            return;

        var vertex = AddOrGetPoint(sx, sy);
        _drawSegments.Add(new GeometrySegment(prev.X, prev.Y, vertex.X, vertex.Y));
        _drawPendingPolygonVertices.Add((vertex.X, vertex.Y));
        _drawPending = vertex;
        // The count shown includes the anchor, so the third click reports 3.
        DrawStatus = Localizer.Tf("Draw.PolygonVertex", _drawPendingPolygonVertices.Count.ToString());
        StatusText = Localizer.T("Msg.Disegna_poligono_continua");
    }

    /// <summary>
    /// The closing side is added only when the last vertex differs from the first. The polygon
    /// stores each vertex once, without repeating the anchor.
    /// </summary>
    private void ClosePendingPolygon()
    {
        if (_drawPendingPolygonVertices.Count < 3)
            return;

        SealOpenEndpoint();
        var first = _drawPendingPolygonVertices[0];
        var last = _drawPendingPolygonVertices[^1];
        if (!PointsEqual(last.X, last.Y, first.X, first.Y))
        {
            AddOrGetPoint(first.X, first.Y);
            _drawSegments.Add(new GeometrySegment(last.X, last.Y, first.X, first.Y));
        }

        var polygon = new GeometryPolygon(_drawPendingPolygonVertices.ToArray());
        _drawPolygons.Add(polygon);
        ClearPendingPolygonVertices();
        _drawPending = null;
        ClearDrawPointSelection();
        SyncSelectedPointLabelUi();
        DrawSelectedVectorIndex = null;
        // Selects the last segment in the list, which is the closing side whenever one was just
        // added.
        DrawSelectedSegmentIndex = _drawSegments.Count - 1;
        SyncSelectedEdgeLabelUi();
        CancelDrawEdgeLabelFocusRequest();
        DrawStatus = Localizer.T("Draw.PolygonClosed");
        StatusText = Localizer.T("Msg.Poligono_aggiunto");
        DrawTool = DrawTool.Select;
    }

    /// <summary>
    /// Matches with PointsEqual and updates committed polygons, pending vertices and the pending
    /// point, so an in-progress polygon follows a dragged vertex.
    /// </summary>
    private void UpdatePolygonsForMovedPoint(double oldX, double oldY, double newX, double newY)
    {
        for (var i = 0; i < _drawPolygons.Count; i++)
            _drawPolygons[i] = _drawPolygons[i].RemapVertex(oldX, oldY, newX, newY, PointsEqual);

        for (var i = 0; i < _drawPendingPolygonVertices.Count; i++)
        {
            var (x, y) = _drawPendingPolygonVertices[i];
            if (PointsEqual(x, y, oldX, oldY))
                _drawPendingPolygonVertices[i] = (newX, newY);
        }

        // The updated coordinates are written back to _drawPending after being changed on the
        // local copy.
        if (_drawPending is { } pending && PointsEqual(pending.X, pending.Y, oldX, oldY))
        {
            pending.X = newX;
            pending.Y = newY;
            _drawPending = pending;
        }
    }

    private void PruneBrokenPolygons()
    {
        if (_drawPolygons.Count == 0)
            return;

        // Iterates backwards so that RemoveAt does not shift entries not yet checked.
        for (var i = _drawPolygons.Count - 1; i >= 0; i--)
        {
            if (!PolygonSidesIntact(_drawPolygons[i]))
                _drawPolygons.RemoveAt(i);
        }
    }

    /// <summary>
    /// A polygon without fill is reported broken, so PruneBrokenPolygons removes it. Sides run from
    /// vertex i to (i + 1) % count; with three vertices they are 0–1, 1–2 and 2–0.
    /// </summary>
    private bool PolygonSidesIntact(GeometryPolygon polygon)
    {
        if (!polygon.HasFill)
            return false;

        var count = polygon.Vertices.Count;
        for (var i = 0; i < count; i++)
        {
            var a = polygon.Vertices[i];
            var b = polygon.Vertices[(i + 1) % count];
            if (!HasFiniteSegmentBetween(a.X, a.Y, b.X, b.Y))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Infinite segments never count as a side. A finite segment matches in either direction.
    /// </summary>
    private bool HasFiniteSegmentBetween(double x1, double y1, double x2, double y2)
    {
        for (var i = 0; i < _drawSegments.Count; i++)
        {
            var segment = _drawSegments[i];
            if (segment.Infinite)
                continue;
            if (PointsEqual(segment.X1, segment.Y1, x1, y1) && PointsEqual(segment.X2, segment.Y2, x2, y2)
                || PointsEqual(segment.X1, segment.Y1, x2, y2) && PointsEqual(segment.X2, segment.Y2, x1, y1))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Gives the segment's color to every polygon with that segment as a side. Invalid indices, or
    /// an empty polygon list, change nothing.
    /// </summary>
    private void SyncPolygonColorFromSegment(int segmentIndex, GeometrySegmentColor color)
    {
        if (segmentIndex < 0 || segmentIndex >= _drawSegments.Count || _drawPolygons.Count == 0)
            return;

        var segment = _drawSegments[segmentIndex];
        for (var i = 0; i < _drawPolygons.Count; i++)
        {
            if (PolygonUsesSegment(_drawPolygons[i], segment))
                _drawPolygons[i] = _drawPolygons[i].WithColor(color);
        }
    }

    /// <summary>
    /// Compares each coordinate with the fixed tolerance of Near rather than PointsEqual, and
    /// accepts the segment in either direction.
    /// </summary>
    private static bool PolygonUsesSegment(GeometryPolygon polygon, GeometrySegment segment)
    {
        var count = polygon.Vertices.Count;
        for (var i = 0; i < count; i++)
        {
            var a = polygon.Vertices[i];
            var b = polygon.Vertices[(i + 1) % count];
            if (Near(a.X, segment.X1) && Near(a.Y, segment.Y1) && Near(b.X, segment.X2)
                && Near(b.Y, segment.Y2))
                return true;
            if (Near(a.X, segment.X2) && Near(a.Y, segment.Y2) && Near(b.X, segment.X1)
                && Near(b.Y, segment.Y1))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The test is strictly less than 1e-6. For example, 1.0000004 is near 1.0, but 1.000001 is
    /// not.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) < 1e-6;
}
