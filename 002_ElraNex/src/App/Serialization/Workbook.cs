namespace App.Serialization;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Plain holder filled by other code. Fields start at 0 or null until set, and each getter returns
/// the stored list itself rather than a copy.
/// </summary>
internal sealed class Workbook
{
    [JsonInclude, JsonPropertyName("version")] internal int revision;
    [JsonInclude, JsonPropertyName("viewport")] internal ValueRange bounds;
    [JsonInclude, JsonPropertyName("strokeLocked")] internal List<bool?> flags;
    [JsonInclude, JsonPropertyName("strokeGroupIds")] internal List<Guid?> ids;
    [JsonInclude, JsonPropertyName("strokeLabels")] internal List<string> names;
    [JsonInclude, JsonPropertyName("strokeLabelOffsetX")] internal List<double?> thresholds;
    [JsonInclude, JsonPropertyName("strokeLabelOffsetY")] internal List<double?> offsets;

    public int GetRevision() => revision;
    public void SetRevision(int value) => revision = value;

    public ValueRange GetBounds() => bounds;
    public void SetBounds(ValueRange value) => bounds = value;

    [JsonPropertyName("points")] public List<Annotation> Annotations { get; set; }
    [JsonPropertyName("segments")] public List<Options2> Styles { get; set; }
    [JsonPropertyName("vectors")] public List<Options2> FallbackStyles { get; set; }
    [JsonPropertyName("strokes")] public List<List<double>> SeriesValues { get; set; }
    [JsonPropertyName("strokeStyles")] public List<Options3> Markers { get; set; }

    public List<bool?> GetFlags() => flags;
    public void SetFlags(List<bool?> value) => flags = value;

    public List<Guid?> GetIds() => ids;
    /// <summary>
    /// SetFlags overloads are picked by element type: this one stores ids, and the next two store
    /// names and thresholds. A bare null argument matches several overloads and will not compile.
    /// </summary>
    public void SetFlags(List<Guid?> value) => ids = value;

    public List<string> GetNames() => names;
    public void SetFlags(List<string> value) => names = value;

    public List<double?> GetThresholds() => thresholds;
    public void SetFlags(List<double?> value) => thresholds = value;

    public List<double?> GetOffsets() => offsets;
    public void SetOffsets(List<double?> value) => offsets = value;

    [JsonPropertyName("curves")] public List<Sample> Labels { get; set; }
    [JsonPropertyName("polygons")] public List<Trace> Traces { get; set; }
    [JsonPropertyName("angles")] public List<Measurement> Measurements { get; set; }
}
