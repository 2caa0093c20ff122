namespace App.Serialization;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Holds a polygon's vertices, colour and group id. The vertex list and group id stay null and the
/// colour stays 0 until set.
/// </summary>
internal sealed class Trace
{
    [JsonInclude, JsonPropertyName("vertices")] internal List<double> vertices;
    [JsonInclude, JsonPropertyName("color")] internal int color;
    [JsonInclude, JsonPropertyName("groupId")] internal Guid? groupId;

    public List<double> GetVertices() => vertices;
    public void SetVertices(List<double> value) => vertices = value;

    public int GetColor() => color;
    public void SetColor(int value) => color = value;

    public Guid? GetGroupId() => groupId;
    public void SetGroupId(Guid? value) => groupId = value;
}
