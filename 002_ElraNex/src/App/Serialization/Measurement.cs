namespace App.Serialization;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// Statistics default to 0 and nullable fields to null, so a stored 0 cannot be told from one never
/// set.
/// </summary>
internal sealed class Measurement
{
    [JsonInclude, JsonPropertyName("vertexX")] internal double mean;
    [JsonInclude, JsonPropertyName("vertexY")] internal double variance;
    [JsonInclude, JsonPropertyName("arm1X")] internal double minimum;
    [JsonInclude, JsonPropertyName("arm1Y")] internal double maximum;
    [JsonInclude, JsonPropertyName("arm2X")] internal double total;
    [JsonInclude, JsonPropertyName("arm2Y")] internal double weight;
    [JsonInclude, JsonPropertyName("reflex")] internal bool? isValid;
    [JsonInclude, JsonPropertyName("label")] internal string note;
    [JsonInclude, JsonPropertyName("locked")] internal bool? isPinned;
    [JsonInclude, JsonPropertyName("labelOffsetX")] internal double? tolerance;
    [JsonInclude, JsonPropertyName("labelOffsetY")] internal double? offset;
    [JsonInclude, JsonPropertyName("groupId")] internal Guid? key;

    public double GetMean() => mean;
    public void SetMean(double value) => mean = value;

    public double GetVariance() => variance;
    public void SetVariance(double value) => variance = value;

    public double GetMinimum() => minimum;
    public void SetMinimum(double value) => minimum = value;

    public double GetMaximum() => maximum;
    public void SetMaximum(double value) => maximum = value;

    public double GetTotal() => total;
    public void SetTotal(double value) => total = value;

    public double GetWeight() => weight;
    public void SetWeight(double value) => weight = value;

    public bool? GetIsValid() => isValid;
    public void SetIsValid(bool? value) => isValid = value;

    public string GetNote() => note;
    public void SetNote(string value) => note = value;

    public bool? GetIsPinned() => isPinned;
    public void SetIsPinned(bool? value) => isPinned = value;

    public double? GetTolerance() => tolerance;
    /// <summary>
    /// SetIsValid and SetIsPinned are overloaded by argument type. Here double? stores tolerance,
    /// the next double? stores offset, and Guid? stores key.
    /// </summary>
    public void SetIsValid(double? value) => tolerance = value;

    public double? GetOffset() => offset;
    public void SetIsPinned(double? value) => offset = value;

    public Guid? GetKey() => key;
    public void SetIsValid(Guid? value) => key = value;
}
