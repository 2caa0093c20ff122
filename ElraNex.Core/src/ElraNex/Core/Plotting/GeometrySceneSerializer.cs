/*
 * Converts a GeometryScene to and from a versioned JSON document. Serialize copies each scene
 * collection into document objects through the Map overloads and writes them with the
 * DrawingJsonContext type metadata. TryDeserialize reads the same metadata back and rebuilds the
 * scene through Map(Workbook). Strokes are split into a list of flat coordinate arrays plus
 * optional lists (styles, locks, group ids, labels, label offsets) matched by stroke position, so
 * both directions must keep stroke order. Decoding fills in defaults for missing or undefined
 * values and drops entries it cannot rebuild: short polygons, unknown curve kinds, control points
 * whose curve is gone and angles the rebuilt geometry no longer supports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using App.Serialization;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Versioned JSON envelope for <see cref="GeometryScene"/>.
/// </summary>
public static class GeometrySceneSerializer
{
    /// <summary>Current document schema version.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Encodes a scene to a versioned JSON envelope.
    /// Stroke points are a flat <c>[x1,y1,x2,y2,...]</c> array per stroke.
    /// </summary>
    public static string Serialize(GeometryScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var document = new Workbook();
        document.SetVersion(CurrentVersion);
        var viewport = new ValueRange();
        viewport.SetXMin(scene.Viewport.XMin);
        viewport.SetXMax(scene.Viewport.XMax);
        viewport.SetYMin(scene.Viewport.YMin);
        viewport.SetYMax(scene.Viewport.YMax);
        document.SetViewport(viewport);
        // Points, segments, vectors and curves are always written as lists, even when empty;
        // polygons and angles below become null instead.
        document.Points = scene.Points.Select(Map).ToList();
        document.Segments = scene.Segments.Select(Map).ToList();
        document.Vectors = scene.Vectors.Select(Map).ToList();
        // Each stroke becomes one flat array, so points (1,2),(3,4) are written as [1,2,3,4];
        // decoding pairs the values back up in that order.
        document.Strokes = scene.Strokes.Select(stroke => stroke.Points.SelectMany(point => new[] { point.X, point.Y }).ToList()).ToList();
        // One style entry per stroke, in stroke order, so the entry at index i belongs to stroke
        // i.
        document.StrokeStyles = scene.Strokes.Select(stroke => Map(stroke.StrokeStyle)).ToList();
        // The lock list is written only if at least one stroke is locked, and holds true or null
        // per stroke. For example, locked then unlocked gives [true, null], and no locked strokes
        // leaves the whole property null.
        document.SetStrokeLocked(scene.Strokes.Any(stroke => stroke.Locked) ? scene.Strokes.Select(stroke => stroke.Locked ? true : (bool?)null).ToList() : null);
        document.SetStrokeGroupIds(scene.Strokes.Any(stroke => stroke.GroupId != null) ? scene.Strokes.Select(stroke => stroke.GroupId).ToList() : null);
        // Empty labels are stored as null, both per entry and for the whole list when no stroke
        // has a label.
        document.SetStrokeLabels(scene.Strokes.Any(stroke => !string.IsNullOrEmpty(stroke.Label)) ? scene.Strokes.Select(stroke => string.IsNullOrEmpty(stroke.Label) ? null : stroke.Label).ToList() : null);
        // The X and Y offset lists use the same condition, so they are present or absent together;
        // a stroke without an offset gets null in both.
        document.SetStrokeLabelOffsetX(scene.Strokes.Any(stroke => stroke.LabelOffset != null) ? scene.Strokes.Select(stroke => stroke.LabelOffset?.X).ToList() : null);
        document.SetStrokeLabelOffsetY(scene.Strokes.Any(stroke => stroke.LabelOffset != null) ? scene.Strokes.Select(stroke => stroke.LabelOffset?.Y).ToList() : null);
        document.Curves = scene.Curves.Select(Map).ToList();
        document.Polygons = scene.Polygons.Count == 0 ? null : scene.Polygons.Select(Map).ToList();
        document.Angles = scene.Angles.Count == 0 ? null : scene.Angles.Select(Map).ToList();

        return JsonSerializer.Serialize(document, DrawingJsonContext.Default.DiagramTypeInfo);
    }

    /// <summary>
    /// Decodes an envelope, returning <c>null</c> when the input is not valid scene JSON.
    /// </summary>
    public static GeometryScene? TryDeserialize(string? json)
    {
        // Null, empty or whitespace input returns null without attempting to parse.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Only JSON, not-supported, argument and format exceptions are turned into a null result;
        // any other exception propagates to the caller.
        try
        {
            var document = JsonSerializer.Deserialize(json, DrawingJsonContext.Default.DiagramTypeInfo);
            // A JSON literal null deserializes to a null document and yields a null scene.
            return document is null ? null : Map(document);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    // --- document <-> domain mapping -------------------------------------------------------

    private static GeometryScene Map(Workbook document)
    {
        // A missing viewport falls back to -10..10 on both axes.
        GraphViewport viewport = document.GetViewport() is { } viewportDoc
            ? new GraphViewport(viewportDoc.GetXMin(), viewportDoc.GetXMax(), viewportDoc.GetYMin(), viewportDoc.GetYMax())
            : new GraphViewport(-10, 10, -10, 10);

        // Missing collections are treated as empty, so an envelope holding only a version still
        // decodes to an empty scene.
        GeometryPoint[] points = (document.Points ?? []).Select(Map).ToArray();
        GeometrySegment[] segments = (document.Segments ?? []).Select(Map).ToArray();
        GeometryVector[] vectors = (document.Vectors ?? []).Select(MapVector).ToArray();
        List<GeometryStroke> strokes = [];
        // The per-stroke lists default to empty, so the index checks in the loop fall back to
        // defaults rather than throwing.
        List<Options3> strokeStyles = document.StrokeStyles ?? [];
        List<bool?> strokeLocks = document.GetStrokeLocked() ?? [];
        List<Guid?> strokeGroups = document.GetStrokeGroupIds() ?? [];
        List<string?> strokeLabels = document.GetStrokeLabels() ?? [];
        List<double?> strokeOffsetXs = document.GetStrokeLabelOffsetX() ?? [];
        List<double?> strokeOffsetYs = document.GetStrokeLabelOffsetY() ?? [];
        int strokeIndex = 0;
        foreach (List<double>? strokeDoc in document.Strokes ?? [])
        {
            // A null stroke entry is skipped, but the index still advances so later strokes keep
            // lining up with their style, lock, group, label and offset entries.
            if (strokeDoc is null)
            {
                strokeIndex++;
                continue;
            }

            var pts = new List<(double X, double Y)>(strokeDoc.Count / 2);
            // Values are read in pairs, and an odd trailing value is ignored: [1,2,3] gives only
            // (1,2).
            for (int i = 0; i + 1 < strokeDoc.Count; i += 2)
            {
                pts.Add((strokeDoc[i], strokeDoc[i + 1]));
            }

            // A missing or null style entry gives the default style; a present one has its color
            // validated by the style Map.
            GeometryStrokeStyle style = strokeIndex < strokeStyles.Count && strokeStyles[strokeIndex] is { } sd ? Map(sd.GetDashed(), sd.GetThick(), sd.GetColor(), sd.GetThin()) : default;
            // Only an explicit true locks the stroke; null or a short list means unlocked.
            bool locked = strokeIndex < strokeLocks.Count && strokeLocks[strokeIndex] == true;
            Guid? group = strokeIndex < strokeGroups.Count ? strokeGroups[strokeIndex] : null;
            string? label = strokeIndex < strokeLabels.Count ? strokeLabels[strokeIndex] : null;
            // An offset is built only when both X and Y exist at this index.
            GeometryLabelOffset? offset = Map(strokeIndex < strokeOffsetXs.Count ? strokeOffsetXs[strokeIndex] : null, strokeIndex < strokeOffsetYs.Count ? strokeOffsetYs[strokeIndex] : null);
            strokes.Add(new GeometryStroke(pts.ToArray(), style, locked, group, label, offset));
            strokeIndex++;
        }

        // Curves whose stored kind is not a defined GeometryCurveKind are dropped here, before
        // Map(Sample) casts the kind.
        var curves = (document.Curves ?? [])
            .Where(curve => Enum.IsDefined(typeof(GeometryCurveKind), curve.GetKind()))
            .Select(Map)
            .ToArray();

        // Curve-control points attached to an id missing from the kept curves are removed.
        // Ordinary points, and control points with no attached id, stay.
        var curveIds = new HashSet<Guid>(curves.Select(curve => curve.Id));
        points = points
            .Where(point => !(point.IsCurveControl && point.AttachedCurveId is { } attached && !curveIds.Contains(attached)))
            .ToArray();

        var polygons = new List<GeometryPolygon>();
        foreach (Trace? polygon in document.Polygons ?? [])
        {
            // A null polygon, null vertices or fewer than six numbers (three vertices) skips the
            // polygon.
            if (polygon?.GetVertices() is not { Count: >= 6 } flat)
            {
                continue;
            }

            var vertices = new List<(double X, double Y)>(flat.Count / 2);
            for (int i = 0; i + 1 < flat.Count; i += 2)
            {
                vertices.Add((flat[i], flat[i + 1]));
            }

            if (vertices.Count < 3)
            {
                continue;
            }

            // An undefined stored color becomes Automatic rather than failing.
            GeometrySegmentColor color = Enum.IsDefined(typeof(GeometrySegmentColor), polygon.GetColor())
                ? (GeometrySegmentColor)polygon.GetColor()
                : GeometrySegmentColor.Automatic;
            polygons.Add(new GeometryPolygon(vertices, color, polygon.GetGroupId()));
        }

        GeometryAngle[] angles = (document.Angles ?? []).Select(Map).ToArray();

        // Points go through GeometryCurveFitter.UpgradeCurveControls with the kept curves, only
        // after dangling control points were removed.
        points = GeometryCurveFitter.UpgradeCurveControls(points, curves).ToArray();

        // This scene has no angles and exists only so that each decoded angle can be checked
        // against the rebuilt points, segments, curves, polygons and vectors.
        var supportScene = new GeometryScene(viewport, points, segments, strokes.ToArray(), curves, Polygons: polygons.ToArray(), Vectors: vectors);
        // Angles that GeometryAngles.IsStillSupported rejects within DefaultCoordTolerance are
        // dropped from the final scene.
        angles = angles.Where(angle => GeometryAngles.IsStillSupported(supportScene, angle, GeometryAngles.DefaultCoordTolerance)).ToArray();

        return new GeometryScene(viewport, points, segments, strokes.ToArray(), curves, Polygons: polygons.ToArray(), Vectors: vectors, Angles: angles);
    }

    /// <summary>
    /// Writes a stroke style with its color enum stored as an int; the four-argument Map turns the
    /// int back into a color.
    /// </summary>
    private static Options3 Map(GeometryStrokeStyle style)
    {
        var doc = new Options3();
        doc.SetDashed(style.Dashed);
        doc.SetThick(style.Thick);
        doc.SetColor((int)style.Color);
        doc.SetThin(style.Thin);
        return doc;
    }

    /// <summary>
    /// An int outside GeometrySegmentColor becomes Automatic, so unknown colors in a document still
    /// decode.
    /// </summary>
    private static GeometryStrokeStyle Map(bool dashed, bool thick, int color, bool thin) => new(
        Dashed: dashed,
        Thick: thick,
        Color: Enum.IsDefined(typeof(GeometrySegmentColor), color) ? (GeometrySegmentColor)color : GeometrySegmentColor.Automatic,
        Thin: thin);

    /// <summary>
    /// Both coordinates are required: (1.5, null) yields no offset.
    /// </summary>
    private static GeometryLabelOffset? Map(double? x, double? y) => x is { } offsetX && y is { } offsetY ? new GeometryLabelOffset(offsetX, offsetY) : null;

    /// <summary>
    /// A null label is written as an empty string, Locked is written only as true (otherwise null)
    /// and an empty intersection key as null. The role is stored as an int.
    /// </summary>
    private static Annotation Map(GeometryPoint point)
    {
        var doc = new Annotation();
        doc.SetX(point.X);
        doc.SetY(point.Y);
        doc.SetLabel(point.Label ?? string.Empty);
        doc.SetAttachedCurveId(point.AttachedCurveId);
        doc.SetRole((int)point.Role);
        doc.SetLocked(point.Locked ? true : (bool?)null);
        doc.SetLabelOffsetX(point.LabelOffset?.X);
        doc.SetLabelOffsetY(point.LabelOffset?.Y);
        doc.SetIntersectionKey(string.IsNullOrEmpty(point.IntersectionKey) ? null : point.IntersectionKey);
        doc.SetGroupId(point.GroupId);
        return doc;
    }

    /// <summary>
    /// Infinite and Locked are written only as true and otherwise left null; color is stored as an
    /// int.
    /// </summary>
    private static Options2 Map(GeometrySegment segment)
    {
        var doc = new Options2();
        doc.SetX1(segment.X1);
        doc.SetY1(segment.Y1);
        doc.SetX2(segment.X2);
        doc.SetY2(segment.Y2);
        doc.SetLabel(segment.Label ?? string.Empty);
        doc.SetDashed(segment.Dashed);
        doc.SetThick(segment.Thick);
        doc.SetColor((int)segment.Color);
        doc.SetThin(segment.Thin);
        doc.SetInfinite(segment.Infinite ? true : (bool?)null);
        doc.SetLocked(segment.Locked ? true : (bool?)null);
        doc.SetLabelOffsetX(segment.LabelOffset?.X);
        doc.SetLabelOffsetY(segment.LabelOffset?.Y);
        doc.SetGroupId(segment.GroupId);
        return doc;
    }

    /// <summary>
    /// Vectors share the Options2 shape with segments but never set Infinite. MapVector has its own
    /// name for decoding because Map(Options2) already builds segments.
    /// </summary>
    private static Options2 Map(GeometryVector vector)
    {
        var doc = new Options2();
        doc.SetX1(vector.X1);
        doc.SetY1(vector.Y1);
        doc.SetX2(vector.X2);
        doc.SetY2(vector.Y2);
        doc.SetLabel(vector.Label ?? string.Empty);
        doc.SetDashed(vector.StrokeStyle.Dashed);
        doc.SetThick(vector.StrokeStyle.Thick);
        doc.SetColor((int)vector.StrokeStyle.Color);
        doc.SetThin(vector.StrokeStyle.Thin);
        doc.SetLocked(vector.Locked ? true : (bool?)null);
        doc.SetLabelOffsetX(vector.LabelOffset?.X);
        doc.SetLabelOffsetY(vector.LabelOffset?.Y);
        doc.SetGroupId(vector.GroupId);
        return doc;
    }

    /// <summary>
    /// Vertices are flattened the same way as strokes; decoding needs at least six numbers to keep
    /// the polygon.
    /// </summary>
    private static Trace Map(GeometryPolygon polygon)
    {
        var doc = new Trace();
        doc.SetVertices(polygon.Vertices.SelectMany(vertex => new[] { vertex.X, vertex.Y }).ToList());
        doc.SetColor((int)polygon.Color);
        doc.SetGroupId(polygon.GroupId);
        return doc;
    }

    /// <summary>
    /// Reflex and Locked are written only as true, and an empty label as null.
    /// </summary>
    private static Measurement Map(GeometryAngle angle)
    {
        var doc = new Measurement();
        doc.SetVertexX(angle.VertexX);
        doc.SetVertexY(angle.VertexY);
        doc.SetArm1X(angle.Arm1X);
        doc.SetArm1Y(angle.Arm1Y);
        doc.SetArm2X(angle.Arm2X);
        doc.SetArm2Y(angle.Arm2Y);
        doc.SetReflex(angle.Reflex ? true : (bool?)null);
        doc.SetLabel(string.IsNullOrEmpty(angle.Label) ? null : angle.Label);
        doc.SetLocked(angle.Locked ? true : (bool?)null);
        doc.SetLabelOffsetX(angle.LabelOffset?.X);
        doc.SetLabelOffsetY(angle.LabelOffset?.Y);
        doc.SetGroupId(angle.GroupId);
        return doc;
    }

    /// <summary>
    /// An undefined role becomes Normal, a null label becomes empty, and an offset needs both
    /// coordinates.
    /// </summary>
    private static GeometryPoint Map(Annotation doc) => new(
        X: doc.GetX(),
        Y: doc.GetY(),
        Label: doc.GetLabel() ?? string.Empty,
        Locked: doc.GetLocked() == true,
        Role: Enum.IsDefined(typeof(GeometryPointRole), doc.GetRole()) ? (GeometryPointRole)doc.GetRole() : GeometryPointRole.Normal,
        AttachedCurveId: doc.GetAttachedCurveId(),
        LabelOffset: doc.GetLabelOffsetX() is { } lox && doc.GetLabelOffsetY() is { } loy ? new GeometryLabelOffset(lox, loy) : null,
        IntersectionKey: string.IsNullOrEmpty(doc.GetIntersectionKey()) ? null : doc.GetIntersectionKey(),
        GroupId: doc.GetGroupId());

    /// <summary>
    /// Decodes a segment; a null or false Infinite or Locked reads as false, and an undefined color
    /// becomes Automatic.
    /// </summary>
    private static GeometrySegment Map(Options2 doc) => new(
        X1: doc.GetX1(),
        Y1: doc.GetY1(),
        X2: doc.GetX2(),
        Y2: doc.GetY2(),
        Label: doc.GetLabel() ?? string.Empty,
        Dashed: doc.GetDashed(),
        Thick: doc.GetThick(),
        Color: Enum.IsDefined(typeof(GeometrySegmentColor), doc.GetColor()) ? (GeometrySegmentColor)doc.GetColor() : GeometrySegmentColor.Automatic,
        Thin: doc.GetThin(),
        Infinite: doc.GetInfinite() == true,
        Locked: doc.GetLocked() == true,
        LabelOffset: doc.GetLabelOffsetX() is { } lox && doc.GetLabelOffsetY() is { } loy ? new GeometryLabelOffset(lox, loy) : null,
        GroupId: doc.GetGroupId());

    /// <summary>
    /// Decodes a vector, with its dash, thickness, color and thinness collected into one stroke
    /// style.
    /// </summary>
    private static GeometryVector MapVector(Options2 doc) => new(
        X1: doc.GetX1(),
        Y1: doc.GetY1(),
        X2: doc.GetX2(),
        Y2: doc.GetY2(),
        Label: doc.GetLabel() ?? string.Empty,
        StrokeStyle: Map(doc.GetDashed(), doc.GetThick(), doc.GetColor(), doc.GetThin()),
        Locked: doc.GetLocked() == true,
        LabelOffset: doc.GetLabelOffsetX() is { } vlox && doc.GetLabelOffsetY() is { } vloy ? new GeometryLabelOffset(vlox, vloy) : null,
        GroupId: doc.GetGroupId());

    /// <summary>
    /// A null label becomes an empty string, reversing the null written for empty labels.
    /// </summary>
    private static GeometryAngle Map(Measurement doc) => new(
        VertexX: doc.GetVertexX(),
        VertexY: doc.GetVertexY(),
        Arm1X: doc.GetArm1X(),
        Arm1Y: doc.GetArm1Y(),
        Arm2X: doc.GetArm2X(),
        Arm2Y: doc.GetArm2Y(),
        Reflex: doc.GetReflex() == true,
        Label: doc.GetLabel() ?? string.Empty,
        Locked: doc.GetLocked() == true,
        LabelOffset: Map(doc.GetLabelOffsetX(), doc.GetLabelOffsetY()),
        GroupId: doc.GetGroupId());

    /// <summary>
    /// The kind cast is not range-checked here; Map(Workbook) filters out undefined kinds before
    /// calling this.
    /// </summary>
    private static GeometryFittedCurve Map(Sample doc) => GeometryFittedCurve.From(
        doc.GetId(),
        (GeometryCurveKind)doc.GetKind(),
        doc.GetXMin(),
        doc.GetXMax(),
        doc.GetA(),
        doc.GetH(),
        doc.GetK(),
        doc.GetM(),
        doc.GetQ(),
        doc.GetRx(),
        doc.GetRy(),
        doc.GetOmega(),
        doc.GetPhase(),
        doc.GetAmp(),
        doc.GetBaseline(),
        Map(doc.GetDashed(), doc.GetThick(), doc.GetColor(), doc.GetThin()),
        doc.GetLocked() == true,
        doc.GetGroupId(),
        doc.GetLabel(),
        Map(doc.GetLabelOffsetX(), doc.GetLabelOffsetY()));

    /// <summary>
    /// Writes every curve parameter whatever the kind; Locked is written only as true, and an empty
    /// label as null.
    /// </summary>
    private static Sample Map(GeometryFittedCurve curve)
    {
        var doc = new Sample();
        doc.SetId(curve.Id);
        doc.SetKind((int)curve.Kind);
        doc.SetXMin(curve.XMin);
        doc.SetXMax(curve.XMax);
        doc.SetA(curve.A);
        doc.SetH(curve.H);
        doc.SetK(curve.K);
        doc.SetM(curve.M);
        doc.SetQ(curve.Q);
        doc.SetRx(curve.Rx);
        doc.SetRy(curve.Ry);
        doc.SetOmega(curve.Omega);
        doc.SetPhase(curve.Phase);
        doc.SetAmp(curve.Amp);
        doc.SetBaseline(curve.Baseline);
        doc.SetDashed(curve.StrokeStyle.Dashed);
        doc.SetThick(curve.StrokeStyle.Thick);
        doc.SetColor((int)curve.StrokeStyle.Color);
        doc.SetThin(curve.StrokeStyle.Thin);
        doc.SetLocked(curve.Locked ? true : (bool?)null);
        doc.SetGroupId(curve.GroupId);
        doc.SetLabel(string.IsNullOrEmpty(curve.Label) ? null : curve.Label);
        doc.SetLabelOffsetX(curve.LabelOffset?.X);
        doc.SetLabelOffsetY(curve.LabelOffset?.Y);
        return doc;
    }
}
