namespace App.Serialization;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// Rank and both values default to 0, and the other fields to null, until set.
/// </summary>
internal sealed class Annotation
{
    [JsonInclude, JsonPropertyName("x")] internal double startValue;
    [JsonInclude, JsonPropertyName("y")] internal double endValue;
    [JsonInclude, JsonPropertyName("label")] internal string title;
    [JsonInclude, JsonPropertyName("attachedCurveId")] internal Guid? sourceId;
    [JsonInclude, JsonPropertyName("role")] internal int rank;
    [JsonInclude, JsonPropertyName("locked")] internal bool? isVisible;
    [JsonInclude, JsonPropertyName("labelOffsetX")] internal double? minimumOverride;
    [JsonInclude, JsonPropertyName("labelOffsetY")] internal double? maximumOverride;
    [JsonInclude, JsonPropertyName("intersectionKey")] internal string caption;
    [JsonInclude, JsonPropertyName("groupId")] internal Guid? targetId;

    public double GetStartValue() => startValue;
    public void SetStartValue(double value) => startValue = value;

    public double GetEndValue() => endValue;
    public void SetEndValue(double value) => endValue = value;

    public string GetTitle() => title;
    public void SetTitle(string value) => title = value;

    public Guid? GetSourceId() => sourceId;
    /// <summary>
    /// SetIsVisible is split by argument type: Guid? sets sourceId, bool? sets isVisible and
    /// double? sets minimumOverride. SetMaximumOverride likewise takes double? for maximumOverride
    /// and Guid? for targetId.
    /// </summary>
    public void SetIsVisible(Guid? value) => sourceId = value;

    public int GetRank() => rank;
    public void SetRank(int value) => rank = value;

    public bool? GetIsVisible() => isVisible;
    public void SetIsVisible(bool? value) => isVisible = value;

    public double? GetMinimumOverride() => minimumOverride;
    public void SetIsVisible(double? value) => minimumOverride = value;

    public double? GetMaximumOverride() => maximumOverride;
    public void SetMaximumOverride(double? value) => maximumOverride = value;

    public string GetCaption() => caption;
    public void SetCaption(string value) => caption = value;

    public Guid? GetTargetId() => targetId;
    public void SetMaximumOverride(Guid? value) => targetId = value;
}
