namespace App.Serialization;

using System;
using System.Collections.Generic;

/// <summary>
/// Plain holder filled by other code. Fields start at 0 or null until set, and each getter returns
/// the stored list itself rather than a copy.
/// </summary>
internal sealed class Workbook
{
    private int revision;
    private ValueRange bounds;
    private List<bool?> flags;
    private List<Guid?> ids;
    private List<string> names;
    private List<double?> thresholds;
    private List<double?> offsets;

    public int GetRevision() => revision;
    public void SetRevision(int value) => revision = value;

    public ValueRange GetBounds() => bounds;
    public void SetBounds(ValueRange value) => bounds = value;

    public List<Annotation> Annotations { get; set; }
    public List<Options2> Styles { get; set; }
    public List<Options2> FallbackStyles { get; set; }
    public List<List<double>> SeriesValues { get; set; }
    public List<Options3> Markers { get; set; }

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

    public List<Sample> Labels { get; set; }
    public List<Trace> Traces { get; set; }
    public List<Measurement> Measurements { get; set; }
}
