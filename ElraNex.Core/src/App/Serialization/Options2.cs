/*
 * Holds one straight-line record with two endpoints, a label and style options, which the
 * serializer reads and writes through the fields while other code uses the accessors. The Workbook
 * stores both its segments and its vectors as lists of this one type, so any field added here
 * appears in both.
 */
namespace App.Serialization;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// A segment or a vector: values that are not nullable default to 0 or false, so x2 is 0 unless set.
/// Nullable options start null, which lets a reader tell unset from explicit.
/// </summary>
internal sealed class Options2
{
    /// <summary>
    /// Endpoints are stored exactly as set. Nothing checks that (x1, y1) differs from (x2, y2), so
    /// a zero-length record is accepted.
    /// </summary>
    [JsonInclude, JsonPropertyName("x1")] internal double x1;
    [JsonInclude, JsonPropertyName("y1")] internal double y1;
    [JsonInclude, JsonPropertyName("x2")] internal double x2;
    [JsonInclude, JsonPropertyName("y2")] internal double y2;
    [JsonInclude, JsonPropertyName("label")] internal string label;
    /// <summary>
    /// dashed, thick and thin are plain bools, so omitting one in JSON and writing false give the
    /// same result. They are independent flags, and nothing stops thick and thin from both being
    /// true.
    /// </summary>
    [JsonInclude, JsonPropertyName("dashed")] internal bool dashed;
    [JsonInclude, JsonPropertyName("thick")] internal bool thick;
    /// <summary>
    /// color is kept as a raw int with no range check.
    /// </summary>
    [JsonInclude, JsonPropertyName("color")] internal int color;
    [JsonInclude, JsonPropertyName("thin")] internal bool thin;
    [JsonInclude, JsonPropertyName("infinite")] internal bool? infinite;
    [JsonInclude, JsonPropertyName("locked")] internal bool? locked;
    /// <summary>
    /// The label offsets are nullable per axis, so one can be set while the other stays null.
    /// </summary>
    [JsonInclude, JsonPropertyName("labelOffsetX")] internal double? labelOffsetX;
    [JsonInclude, JsonPropertyName("labelOffsetY")] internal double? labelOffsetY;
    [JsonInclude, JsonPropertyName("groupId")] internal Guid? groupId;

    public double GetX1() => x1;
    public void SetX1(double value) => x1 = value;

    public double GetY1() => y1;
    public void SetY1(double value) => y1 = value;

    public double GetX2() => x2;
    public void SetX2(double value) => x2 = value;

    public double GetY2() => y2;
    public void SetY2(double value) => y2 = value;

    public string GetLabel() => label;
    public void SetLabel(string value) => label = value;

    public bool GetDashed() => dashed;
    public void SetDashed(bool value) => dashed = value;

    public bool GetThick() => thick;
    public void SetThick(bool value) => thick = value;

    public int GetColor() => color;
    public void SetColor(int value) => color = value;

    public bool GetThin() => thin;
    public void SetThin(bool value) => thin = value;

    public bool? GetInfinite() => infinite;
    public void SetInfinite(bool? value) => infinite = value;

    public bool? GetLocked() => locked;
    public void SetLocked(bool? value) => locked = value;

    public double? GetLabelOffsetX() => labelOffsetX;
    public void SetLabelOffsetX(double? value) => labelOffsetX = value;

    public double? GetLabelOffsetY() => labelOffsetY;
    public void SetLabelOffsetY(double? value) => labelOffsetY = value;

    public Guid? GetGroupId() => groupId;
    public void SetGroupId(Guid? value) => groupId = value;
}
