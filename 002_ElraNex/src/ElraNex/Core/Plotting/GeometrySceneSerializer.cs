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
        document.SetRevision(CurrentVersion);
        var bounds = new ValueRange();
        bounds.SetLowerLimit(scene.Viewport.XMin);
        bounds.SetUpperLimit(scene.Viewport.XMax);
        bounds.SetLowerOverride(scene.Viewport.YMin);
        bounds.SetUpperOverride(scene.Viewport.YMax);
        document.SetBounds(bounds);
        document.Annotations = scene.Points.Select(Map).ToList();
        document.Styles = scene.Segments.Select(Map).ToList();
        document.FallbackStyles = scene.Vectors.Select(Map).ToList();
        // Each stroke becomes one flat list. Points (1,2) and (3,4) are stored as [1,2,3,4].
        document.SeriesValues = scene.Strokes.Select(stroke => stroke.Points.SelectMany(point => new[] { point.X, point.Y }).ToList()).ToList();
        document.Markers = scene.Strokes.Select(stroke => Map(stroke.StrokeStyle)).ToList();
        document.SetFlags(scene.Strokes.Any(stroke => stroke.Locked) ? scene.Strokes.Select(stroke => stroke.Locked ? true : (bool?)null).ToList() : null);
        document.SetFlags(scene.Strokes.Any(stroke => stroke.GroupId != null) ? scene.Strokes.Select(stroke => stroke.GroupId).ToList() : null);
        document.SetFlags(scene.Strokes.Any(stroke => !string.IsNullOrEmpty(stroke.Label)) ? scene.Strokes.Select(stroke => string.IsNullOrEmpty(stroke.Label) ? null : stroke.Label).ToList() : null);
        document.SetFlags(scene.Strokes.Any(stroke => stroke.LabelOffset != null) ? scene.Strokes.Select(stroke => stroke.LabelOffset?.X).ToList() : null);
        document.SetOffsets(scene.Strokes.Any(stroke => stroke.LabelOffset != null) ? scene.Strokes.Select(stroke => stroke.LabelOffset?.Y).ToList() : null);
        document.Labels = scene.Curves.Select(Map).ToList();
        // Empty polygon and angle collections are written as null. The loader reads null as empty,
        // so both forms load the same way.
        document.Traces = scene.Polygons.Count == 0 ? null : scene.Polygons.Select(Map).ToList();
        document.Measurements = scene.Angles.Count == 0 ? null : scene.Angles.Select(Map).ToList();

        return JsonSerializer.Serialize(document, DrawingJsonContext.Default.DiagramTypeInfo);
    }

    /// <summary>
    /// Decodes an envelope, returning <c>null</c> when the input is not valid scene JSON.
    /// </summary>
    public static GeometryScene? TryDeserialize(string? json)
    {
        // Null, empty and whitespace-only input returns null without calling the JSON parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var document = JsonSerializer.Deserialize(json, DrawingJsonContext.Default.DiagramTypeInfo);
            // A JSON literal of null deserializes to a null document, which also yields a null
            // scene rather than an empty one.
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
        // A document without bounds gets a square viewport from -10 to 10 on both axes.
        GraphViewport viewport = document.GetBounds() is { } viewportDoc
            ? new GraphViewport(viewportDoc.GetLowerLimit(), viewportDoc.GetUpperLimit(), viewportDoc.GetLowerOverride(), viewportDoc.GetUpperOverride())
            : new GraphViewport(-10, 10, -10, 10);

        GeometryPoint[] points = (document.Annotations ?? []).Select(Map).ToArray();
        GeometrySegment[] segments = (document.Styles ?? []).Select(Map).ToArray();
        GeometryVector[] vectors = (document.FallbackStyles ?? []).Select(MapVector).ToArray();
        // Null stroke entries are skipped, so this list can end up shorter than the stored stroke
        // array.
        List<GeometryStroke> strokes = [];
        List<Options3> strokeStyles = document.Markers ?? [];
        List<bool?> strokeLocks = document.GetFlags() ?? [];
        List<Guid?> strokeGroups = document.GetIds() ?? [];
        List<string?> strokeLabels = document.GetNames() ?? [];
        List<double?> strokeOffsetXs = document.GetThresholds() ?? [];
        List<double?> strokeOffsetYs = document.GetOffsets() ?? [];
        // The stroke index moves in step with the stored array, not with the strokes kept, so the
        // parallel style, lock, group, label and offset lists stay aligned.
        int strokeIndex = 0;
        foreach (List<double>? strokeDoc in document.SeriesValues ?? [])
        {
            if (strokeDoc is null)
            {
                // A skipped null entry still uses up its slot. If entry 1 is null, the stroke
                // built from entry 2 reads the style, lock and other values stored at index 2.
                strokeIndex++;
                continue;
            }

            var pts = new List<(double X, double Y)>(strokeDoc.Count / 2);
            // Values are read in x,y pairs and an unpaired trailing value is dropped. Five numbers
            // give two points.
            for (int i = 0; i + 1 < strokeDoc.Count; i += 2)
            {
                pts.Add((strokeDoc[i], strokeDoc[i + 1]));
            }

            // Any parallel list may be shorter than the stroke array or missing. An absent entry
            // falls back to the default style, unlocked, no group, no label and no offset.
            GeometryStrokeStyle style = strokeIndex < strokeStyles.Count && strokeStyles[strokeIndex] is { } sd ? Map(sd.GetIsActive(), sd.GetIsReadOnly(), sd.GetMode(), sd.GetIsHidden()) : default;
            bool locked = strokeIndex < strokeLocks.Count && strokeLocks[strokeIndex] == true;
            Guid? group = strokeIndex < strokeGroups.Count ? strokeGroups[strokeIndex] : null;
            string? label = strokeIndex < strokeLabels.Count ? strokeLabels[strokeIndex] : null;
            // An offset is only restored when both its X and Y entries are present.
            GeometryLabelOffset? offset = Map(strokeIndex < strokeOffsetXs.Count ? strokeOffsetXs[strokeIndex] : null, strokeIndex < strokeOffsetYs.Count ? strokeOffsetYs[strokeIndex] : null);
            strokes.Add(new GeometryStroke(pts.ToArray(), style, locked, group, label, offset));
            strokeIndex++;
        }

        // Curves of an unknown kind are removed before mapping, because the curve mapper casts the
        // kind without checking it.
        var curves = (document.Labels ?? [])
            .Where(curve => Enum.IsDefined(typeof(GeometryCurveKind), curve.GetPriority()))
            .Select(Map)
            .ToArray();

        // Only curves that survived the kind filter count here, so controls of dropped curves are
        // removed too.
        var curveIds = new HashSet<Guid>(curves.Select(curve => curve.Id));
        // Only curve-control points are dropped, and only when their attached id names no loaded
        // curve. Controls with no attached id and ordinary points are kept.
        points = points
            .Where(point => !(point.IsCurveControl && point.AttachedCurveId is { } attached && !curveIds.Contains(attached)))
            .ToArray();

        var polygons = new List<GeometryPolygon>();
        foreach (Trace? polygon in document.Traces ?? [])
        {
            // A polygon needs at least six numbers, which is three vertices. Null polygons and
            // polygons with null or shorter value lists are skipped.
            if (polygon?.GetValues() is not { Count: >= 6 } flat)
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

            // Colour numbers outside the enum fall back to Automatic rather than failing the load.
            GeometrySegmentColor color = Enum.IsDefined(typeof(GeometrySegmentColor), polygon.GetIndex())
                ? (GeometrySegmentColor)polygon.GetIndex()
                : GeometrySegmentColor.Automatic;
            polygons.Add(new GeometryPolygon(vertices, color, polygon.GetTraceId()));
        }

        GeometryAngle[] angles = (document.Measurements ?? []).Select(Map).ToArray();

        // This runs after orphaned controls have been removed and after the curves are final, so
        // it only works with controls whose curve exists.
        points = GeometryCurveFitter.UpgradeCurveControls(points, curves).ToArray();

        // The angle check needs a scene to test against. This scene holds the final points,
        // segments, strokes, curves, polygons and vectors, but no angles yet.
        var supportScene = new GeometryScene(viewport, points, segments, strokes.ToArray(), curves, Polygons: polygons.ToArray(), Vectors: vectors);
        // Angles are kept only when their geometry is still supported in the loaded scene, within
        // a tolerance of 1e-6.
        angles = angles.Where(angle => GeometryAngles.IsStillSupported(supportScene, angle, 1e-6)).ToArray();

        return new GeometryScene(viewport, points, segments, strokes.ToArray(), curves, Polygons: polygons.ToArray(), Vectors: vectors, Angles: angles);
    }

    private static Options3 Map(GeometryStrokeStyle style)
    {
        var doc = new Options3();
        doc.SetIsActive(style.Dashed);
        doc.SetIsReadOnly(style.Thick);
        doc.SetMode((int)style.Color);
        doc.SetIsHidden(style.Thin);
        return doc;
    }

    /// <summary>
    /// As with polygons, an undefined colour number maps to Automatic.
    /// </summary>
    private static GeometryStrokeStyle Map(bool dashed, bool thick, int color, bool thin) => new(
        Dashed: dashed,
        Thick: thick,
        Color: Enum.IsDefined(typeof(GeometrySegmentColor), color) ? (GeometrySegmentColor)color : GeometrySegmentColor.Automatic,
        Thin: thin);

    /// <summary>
    /// A half-present offset is treated as no offset at all.
    /// </summary>
    private static GeometryLabelOffset? Map(double? x, double? y) => x is { } offsetX && y is { } offsetY ? new GeometryLabelOffset(offsetX, offsetY) : null;

    private static Annotation Map(GeometryPoint point)
    {
        var doc = new Annotation();
        doc.SetStartValue(point.X);
        doc.SetEndValue(point.Y);
        doc.SetTitle(point.Label ?? string.Empty);
        doc.SetIsVisible(point.AttachedCurveId);
        doc.SetRank((int)point.Role);
        doc.SetIsVisible(point.Locked ? true : (bool?)null);
        doc.SetIsVisible(point.LabelOffset?.X);
        doc.SetMaximumOverride(point.LabelOffset?.Y);
        doc.SetCaption(string.IsNullOrEmpty(point.IntersectionKey) ? null : point.IntersectionKey);
        doc.SetMaximumOverride(point.GroupId);
        return doc;
    }

    private static Options2 Map(GeometrySegment segment)
    {
        var doc = new Options2();
        doc.SetOriginX(segment.X1);
        doc.SetOriginY(segment.Y1);
        doc.SetScale(segment.X2);
        doc.SetRotation(segment.Y2);
        doc.SetLabel(segment.Label ?? string.Empty);
        doc.SetIsLocked(segment.Dashed);
        doc.SetIsHidden(segment.Thick);
        doc.SetZOrder((int)segment.Color);
        doc.SetIsSelected(segment.Thin);
        doc.SetColorKey(segment.Infinite ? true : (bool?)null);
        doc.SetIsDefault(segment.Locked ? true : (bool?)null);
        doc.SetColorKey(segment.LabelOffset?.X);
        doc.SetIsDefault(segment.LabelOffset?.Y);
        doc.SetColorKey(segment.GroupId);
        return doc;
    }

    private static Options2 Map(GeometryVector vector)
    {
        var doc = new Options2();
        doc.SetOriginX(vector.X1);
        doc.SetOriginY(vector.Y1);
        doc.SetScale(vector.X2);
        doc.SetRotation(vector.Y2);
        doc.SetLabel(vector.Label ?? string.Empty);
        doc.SetIsLocked(vector.StrokeStyle.Dashed);
        doc.SetIsHidden(vector.StrokeStyle.Thick);
        doc.SetZOrder((int)vector.StrokeStyle.Color);
        doc.SetIsSelected(vector.StrokeStyle.Thin);
        doc.SetIsDefault(vector.Locked ? true : (bool?)null);
        doc.SetColorKey(vector.LabelOffset?.X);
        doc.SetIsDefault(vector.LabelOffset?.Y);
        doc.SetColorKey(vector.GroupId);
        return doc;
    }

    private static Trace Map(GeometryPolygon polygon)
    {
        var doc = new Trace();
        doc.SetValues(polygon.Vertices.SelectMany(vertex => new[] { vertex.X, vertex.Y }).ToList());
        doc.SetIndex((int)polygon.Color);
        doc.SetTraceId(polygon.GroupId);
        return doc;
    }

    private static Measurement Map(GeometryAngle angle)
    {
        var doc = new Measurement();
        doc.SetMean(angle.VertexX);
        doc.SetVariance(angle.VertexY);
        doc.SetMinimum(angle.Arm1X);
        doc.SetMaximum(angle.Arm1Y);
        doc.SetTotal(angle.Arm2X);
        doc.SetWeight(angle.Arm2Y);
        doc.SetIsValid(angle.Reflex ? true : (bool?)null);
        doc.SetNote(string.IsNullOrEmpty(angle.Label) ? null : angle.Label);
        doc.SetIsPinned(angle.Locked ? true : (bool?)null);
        doc.SetIsValid(angle.LabelOffset?.X);
        doc.SetIsPinned(angle.LabelOffset?.Y);
        doc.SetIsValid(angle.GroupId);
        return doc;
    }

    /// <summary>
    /// An undefined role number loads as a normal point.
    /// </summary>
    private static GeometryPoint Map(Annotation doc) => new(
        X: doc.GetStartValue(),
        Y: doc.GetEndValue(),
        Label: doc.GetTitle() ?? string.Empty,
        Locked: doc.GetIsVisible() == true,
        Role: Enum.IsDefined(typeof(GeometryPointRole), doc.GetRank()) ? (GeometryPointRole)doc.GetRank() : GeometryPointRole.Normal,
        AttachedCurveId: doc.GetSourceId(),
        LabelOffset: doc.GetMinimumOverride() is { } lox && doc.GetMaximumOverride() is { } loy ? new GeometryLabelOffset(lox, loy) : null,
        IntersectionKey: string.IsNullOrEmpty(doc.GetCaption()) ? null : doc.GetCaption(),
        GroupId: doc.GetTargetId());

    private static GeometrySegment Map(Options2 doc) => new(
        X1: doc.GetOriginX(),
        Y1: doc.GetOriginY(),
        X2: doc.GetScale(),
        Y2: doc.GetRotation(),
        Label: doc.GetLabel() ?? string.Empty,
        Dashed: doc.GetIsLocked(),
        Thick: doc.GetIsHidden(),
        Color: Enum.IsDefined(typeof(GeometrySegmentColor), doc.GetZOrder()) ? (GeometrySegmentColor)doc.GetZOrder() : GeometrySegmentColor.Automatic,
        Thin: doc.GetIsSelected(),
        Infinite: doc.GetIsEnabled() == true,
        Locked: doc.GetIsDefault() == true,
        LabelOffset: doc.GetOpacity() is { } lox && doc.GetLineWidth() is { } loy ? new GeometryLabelOffset(lox, loy) : null,
        GroupId: doc.GetColorKey());

    private static GeometryVector MapVector(Options2 doc) => new(
        X1: doc.GetOriginX(),
        Y1: doc.GetOriginY(),
        X2: doc.GetScale(),
        Y2: doc.GetRotation(),
        Label: doc.GetLabel() ?? string.Empty,
        StrokeStyle: Map(doc.GetIsLocked(), doc.GetIsHidden(), doc.GetZOrder(), doc.GetIsSelected()),
        Locked: doc.GetIsDefault() == true,
        LabelOffset: doc.GetOpacity() is { } vlox && doc.GetLineWidth() is { } vloy ? new GeometryLabelOffset(vlox, vloy) : null,
        GroupId: doc.GetColorKey());

    private static GeometryAngle Map(Measurement doc) => new(
        VertexX: doc.GetMean(),
        VertexY: doc.GetVariance(),
        Arm1X: doc.GetMinimum(),
        Arm1Y: doc.GetMaximum(),
        Arm2X: doc.GetTotal(),
        Arm2Y: doc.GetWeight(),
        Reflex: doc.GetIsValid() == true,
        Label: doc.GetNote() ?? string.Empty,
        Locked: doc.GetIsPinned() == true,
        LabelOffset: Map(doc.GetTolerance(), doc.GetOffset()),
        GroupId: doc.GetKey());

    /// <summary>
    /// The kind cast here is unchecked, so callers must filter out unknown kinds first, as the
    /// loader does.
    /// </summary>
    private static GeometryFittedCurve Map(Sample doc) => GeometryFittedCurve.From(
        doc.GetIdentifier(),
        (GeometryCurveKind)doc.GetPriority(),
        doc.GetWeight(),
        doc.GetHeight(),
        doc.GetDepth(),
        doc.GetLength(),
        doc.GetRadius(),
        doc.GetAngle(),
        doc.GetOffset(),
        doc.GetScale(),
        doc.GetSpeed(),
        doc.GetMass(),
        doc.GetPressure(),
        doc.GetTemperature(),
        doc.GetVelocity(),
        Map(doc.GetIsEnabled(), doc.GetIsVisible(), doc.GetRank(), doc.GetIsLocked()),
        doc.GetConfirmed() == true,
        doc.GetParentId(),
        doc.GetLabel(),
        Map(doc.GetMinValue(), doc.GetMaxValue()));

    private static Sample Map(GeometryFittedCurve curve)
    {
        var doc = new Sample();
        doc.SetIdentifier(curve.Id);
        doc.SetPriority((int)curve.Kind);
        doc.SetWeight(curve.XMin);
        doc.SetHeight(curve.XMax);
        doc.SetDepth(curve.A);
        doc.SetLength(curve.H);
        doc.SetRadius(curve.K);
        doc.SetAngle(curve.M);
        doc.SetOffset(curve.Q);
        doc.SetScale(curve.Rx);
        doc.SetSpeed(curve.Ry);
        doc.SetMass(curve.Omega);
        doc.SetPressure(curve.Phase);
        doc.SetTemperature(curve.Amp);
        doc.SetVelocity(curve.Baseline);
        doc.SetIsEnabled(curve.StrokeStyle.Dashed);
        doc.SetIsVisible(curve.StrokeStyle.Thick);
        doc.SetRank((int)curve.StrokeStyle.Color);
        doc.SetIsLocked(curve.StrokeStyle.Thin);
        doc.SetConfirmed(curve.Locked ? true : (bool?)null);
        doc.SetParentId(curve.GroupId);
        doc.SetLabel(string.IsNullOrEmpty(curve.Label) ? null : curve.Label);
        doc.SetMinValue(curve.LabelOffset?.X);
        doc.SetMaxValue(curve.LabelOffset?.Y);
        return doc;
    }
}
