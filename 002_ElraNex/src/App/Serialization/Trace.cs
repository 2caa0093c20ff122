namespace App.Serialization;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Holds a trace's values, index and id. The values list and id stay null and the index stays 0
/// until set.
/// </summary>
internal sealed class Trace
{
    [JsonInclude, JsonPropertyName("vertices")] internal List<double> values;
    [JsonInclude, JsonPropertyName("color")] internal int index;
    [JsonInclude, JsonPropertyName("groupId")] internal Guid? traceId;

    public List<double> GetValues() => values;
    public void SetValues(List<double> value) => values = value;

    public int GetIndex() => index;
    public void SetIndex(int value) => index = value;

    public Guid? GetTraceId() => traceId;
    public void SetTraceId(Guid? value) => traceId = value;
}
