/*
 * Collects a drawing's records into one object whose JsonInclude fields and public properties are
 * both mapped to JSON names. Callers reach the scalar values and stroke lists through Get and Set
 * methods and the record lists through properties, and the serializer treats both kinds the same.
 */
namespace App.Serialization;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// A drawing: a plain holder filled by other code. Fields start at 0 or null until set, and each
/// getter returns the stored list itself rather than a copy.
/// </summary>
internal sealed class Workbook
{
    [JsonInclude, JsonPropertyName("version")] internal int version;
    /// <summary>
    /// viewport stays null when the JSON omits it. The -10 and 10 x bounds of ValueRange only apply
    /// once a ValueRange object is created, which includes when the JSON gives an empty object.
    /// </summary>
    [JsonInclude, JsonPropertyName("viewport")] internal ValueRange viewport;
    /// <summary>
    /// Each stroke list is a separate field stored as given. Nothing in this class keeps their
    /// lengths equal to Strokes or to one another.
    /// </summary>
    [JsonInclude, JsonPropertyName("strokeLocked")] internal List<bool?> strokeLocked;
    [JsonInclude, JsonPropertyName("strokeGroupIds")] internal List<Guid?> strokeGroupIds;
    [JsonInclude, JsonPropertyName("strokeLabels")] internal List<string> strokeLabels;
    [JsonInclude, JsonPropertyName("strokeLabelOffsetX")] internal List<double?> strokeLabelOffsetX;
    [JsonInclude, JsonPropertyName("strokeLabelOffsetY")] internal List<double?> strokeLabelOffsetY;

    public int GetVersion() => version;
    public void SetVersion(int value) => version = value;

    public ValueRange GetViewport() => viewport;
    public void SetViewport(ValueRange value) => viewport = value;

    [JsonPropertyName("points")] public List<Annotation> Points { get; set; }
    /// <summary>
    /// Segments and Vectors share the Options2 type, so a record is told apart only by which list
    /// holds it.
    /// </summary>
    [JsonPropertyName("segments")] public List<Options2> Segments { get; set; }
    [JsonPropertyName("vectors")] public List<Options2> Vectors { get; set; }
    [JsonPropertyName("strokes")] public List<List<double>> Strokes { get; set; }
    [JsonPropertyName("strokeStyles")] public List<Options3> StrokeStyles { get; set; }

    public List<bool?> GetStrokeLocked() => strokeLocked;
    public void SetStrokeLocked(List<bool?> value) => strokeLocked = value;

    public List<Guid?> GetStrokeGroupIds() => strokeGroupIds;
    public void SetStrokeGroupIds(List<Guid?> value) => strokeGroupIds = value;

    public List<string> GetStrokeLabels() => strokeLabels;
    public void SetStrokeLabels(List<string> value) => strokeLabels = value;

    public List<double?> GetStrokeLabelOffsetX() => strokeLabelOffsetX;
    public void SetStrokeLabelOffsetX(List<double?> value) => strokeLabelOffsetX = value;

    public List<double?> GetStrokeLabelOffsetY() => strokeLabelOffsetY;
    public void SetStrokeLabelOffsetY(List<double?> value) => strokeLabelOffsetY = value;

    [JsonPropertyName("curves")] public List<Sample> Curves { get; set; }
    [JsonPropertyName("polygons")] public List<Trace> Polygons { get; set; }
    [JsonPropertyName("angles")] public List<Measurement> Angles { get; set; }
}
