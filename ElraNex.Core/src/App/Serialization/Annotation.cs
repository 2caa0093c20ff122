/*
 * Holds one point record that System.Text.Json reads and writes directly through its fields, while
 * other code goes through the paired Get and Set methods. Both paths share the same storage, so a
 * setter call changes what is serialized next.
 */
namespace App.Serialization;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// A point: its role and both coordinates default to 0, and the other fields to null, until set.
/// </summary>
internal sealed class Annotation
{
    /// <summary>
    /// JsonInclude makes the serializer handle these fields under the given JSON names. The Get and
    /// Set methods are not properties, so the serializer does not use them.
    /// </summary>
    [JsonInclude, JsonPropertyName("x")] internal double x;
    [JsonInclude, JsonPropertyName("y")] internal double y;
    [JsonInclude, JsonPropertyName("label")] internal string label;
    /// <summary>
    /// Nullable fields stay null whether the JSON omits them or writes null, so callers should
    /// check HasValue before using them. A JSON null for x, y or role fails to deserialize instead.
    /// </summary>
    [JsonInclude, JsonPropertyName("attachedCurveId")] internal Guid? attachedCurveId;
    [JsonInclude, JsonPropertyName("role")] internal int role;
    [JsonInclude, JsonPropertyName("locked")] internal bool? locked;
    [JsonInclude, JsonPropertyName("labelOffsetX")] internal double? labelOffsetX;
    [JsonInclude, JsonPropertyName("labelOffsetY")] internal double? labelOffsetY;
    [JsonInclude, JsonPropertyName("intersectionKey")] internal string intersectionKey;
    [JsonInclude, JsonPropertyName("groupId")] internal Guid? groupId;

    public double GetX() => x;
    public void SetX(double value) => x = value;

    public double GetY() => y;
    public void SetY(double value) => y = value;

    public string GetLabel() => label;
    public void SetLabel(string value) => label = value;

    public Guid? GetAttachedCurveId() => attachedCurveId;
    public void SetAttachedCurveId(Guid? value) => attachedCurveId = value;

    public int GetRole() => role;
    public void SetRole(int value) => role = value;

    public bool? GetLocked() => locked;
    public void SetLocked(bool? value) => locked = value;

    public double? GetLabelOffsetX() => labelOffsetX;
    public void SetLabelOffsetX(double? value) => labelOffsetX = value;

    public double? GetLabelOffsetY() => labelOffsetY;
    public void SetLabelOffsetY(double? value) => labelOffsetY = value;

    public string GetIntersectionKey() => intersectionKey;
    public void SetIntersectionKey(string value) => intersectionKey = value;

    public Guid? GetGroupId() => groupId;
    public void SetGroupId(Guid? value) => groupId = value;
}
