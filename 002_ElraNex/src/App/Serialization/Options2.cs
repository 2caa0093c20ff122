namespace App.Serialization;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// Display values that are not nullable default to 0 or false, so scale is 0 unless set. Nullable
/// options start null, which lets a reader tell unset from explicit.
/// </summary>
internal sealed class Options2
{
    [JsonInclude, JsonPropertyName("x1")] internal double originX;
    [JsonInclude, JsonPropertyName("y1")] internal double originY;
    [JsonInclude, JsonPropertyName("x2")] internal double scale;
    [JsonInclude, JsonPropertyName("y2")] internal double rotation;
    [JsonInclude, JsonPropertyName("label")] internal string label;
    [JsonInclude, JsonPropertyName("dashed")] internal bool isLocked;
    [JsonInclude, JsonPropertyName("thick")] internal bool isHidden;
    [JsonInclude, JsonPropertyName("color")] internal int zOrder;
    [JsonInclude, JsonPropertyName("thin")] internal bool isSelected;
    [JsonInclude, JsonPropertyName("infinite")] internal bool? isEnabled;
    [JsonInclude, JsonPropertyName("locked")] internal bool? isDefault;
    [JsonInclude, JsonPropertyName("labelOffsetX")] internal double? opacity;
    [JsonInclude, JsonPropertyName("labelOffsetY")] internal double? lineWidth;
    [JsonInclude, JsonPropertyName("groupId")] internal Guid? colorKey;

    public double GetOriginX() => originX;
    public void SetOriginX(double value) => originX = value;

    public double GetOriginY() => originY;
    public void SetOriginY(double value) => originY = value;

    public double GetScale() => scale;
    public void SetScale(double value) => scale = value;

    public double GetRotation() => rotation;
    public void SetRotation(double value) => rotation = value;

    public string GetLabel() => label;
    public void SetLabel(string value) => label = value;

    public bool GetIsLocked() => isLocked;
    public void SetIsLocked(bool value) => isLocked = value;

    public bool GetIsHidden() => isHidden;
    public void SetIsHidden(bool value) => isHidden = value;

    public int GetZOrder() => zOrder;
    public void SetZOrder(int value) => zOrder = value;

    public bool GetIsSelected() => isSelected;
    public void SetIsSelected(bool value) => isSelected = value;

    public bool? GetIsEnabled() => isEnabled;
    /// <summary>
    /// SetColorKey is overloaded by type: bool? stores isEnabled, double? stores opacity and Guid?
    /// stores colorKey. SetIsDefault with double? stores lineWidth.
    /// </summary>
    public void SetColorKey(bool? value) => isEnabled = value;

    public bool? GetIsDefault() => isDefault;
    public void SetIsDefault(bool? value) => isDefault = value;

    public double? GetOpacity() => opacity;
    public void SetColorKey(double? value) => opacity = value;

    public double? GetLineWidth() => lineWidth;
    public void SetIsDefault(double? value) => lineWidth = value;

    public Guid? GetColorKey() => colorKey;
    public void SetColorKey(Guid? value) => colorKey = value;
}
