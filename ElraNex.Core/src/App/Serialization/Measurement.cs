/*
 * Stores one angle as three points plus display options: a vertex and one point on each arm. The
 * serializer fills the fields by their JSON names, and other code uses the paired accessors on the
 * same storage. The angle's size is not stored, only the six coordinates it can be derived from.
 */
namespace App.Serialization;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// An angle: the coordinates default to 0 and nullable fields to null, so a stored 0 cannot be told
/// from one never set.
/// </summary>
internal sealed class Measurement
{
    /// <summary>
    /// The vertex and arm coordinates are plain doubles. A JSON null for any of them fails to
    /// deserialize, while a missing one leaves 0, which puts that point at the origin.
    /// </summary>
    [JsonInclude, JsonPropertyName("vertexX")] internal double vertexX;
    [JsonInclude, JsonPropertyName("vertexY")] internal double vertexY;
    [JsonInclude, JsonPropertyName("arm1X")] internal double arm1X;
    [JsonInclude, JsonPropertyName("arm1Y")] internal double arm1Y;
    [JsonInclude, JsonPropertyName("arm2X")] internal double arm2X;
    [JsonInclude, JsonPropertyName("arm2Y")] internal double arm2Y;
    /// <summary>
    /// reflex is nullable, so it can round-trip as true, as false, or as null when the JSON omitted
    /// it or wrote null.
    /// </summary>
    [JsonInclude, JsonPropertyName("reflex")] internal bool? reflex;
    [JsonInclude, JsonPropertyName("label")] internal string label;
    [JsonInclude, JsonPropertyName("locked")] internal bool? locked;
    [JsonInclude, JsonPropertyName("labelOffsetX")] internal double? labelOffsetX;
    [JsonInclude, JsonPropertyName("labelOffsetY")] internal double? labelOffsetY;
    [JsonInclude, JsonPropertyName("groupId")] internal Guid? groupId;

    public double GetVertexX() => vertexX;
    public void SetVertexX(double value) => vertexX = value;

    public double GetVertexY() => vertexY;
    public void SetVertexY(double value) => vertexY = value;

    public double GetArm1X() => arm1X;
    public void SetArm1X(double value) => arm1X = value;

    public double GetArm1Y() => arm1Y;
    public void SetArm1Y(double value) => arm1Y = value;

    public double GetArm2X() => arm2X;
    public void SetArm2X(double value) => arm2X = value;

    public double GetArm2Y() => arm2Y;
    public void SetArm2Y(double value) => arm2Y = value;

    public bool? GetReflex() => reflex;
    public void SetReflex(bool? value) => reflex = value;

    public string GetLabel() => label;
    public void SetLabel(string value) => label = value;

    public bool? GetLocked() => locked;
    public void SetLocked(bool? value) => locked = value;

    public double? GetLabelOffsetX() => labelOffsetX;
    public void SetLabelOffsetX(double? value) => labelOffsetX = value;

    public double? GetLabelOffsetY() => labelOffsetY;
    public void SetLabelOffsetY(double? value) => labelOffsetY = value;

    public Guid? GetGroupId() => groupId;
    public void SetGroupId(Guid? value) => groupId = value;
}
