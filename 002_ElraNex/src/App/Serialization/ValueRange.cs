namespace App.Serialization;

using System.Text.Json.Serialization;

internal sealed class ValueRange
{
    /// <summary>
    /// Limits are -10 and 10 when never set, and both overrides start null. Setters store values as
    /// given, with no ordering check between lower and upper.
    /// </summary>
    [JsonInclude, JsonPropertyName("xMin")] internal double lowerLimit = -10d;
    [JsonInclude, JsonPropertyName("xMax")] internal double upperLimit = 10d;
    [JsonInclude, JsonPropertyName("yMin")] internal double? lowerOverride;
    [JsonInclude, JsonPropertyName("yMax")] internal double? upperOverride;

    public double GetLowerLimit() => lowerLimit;
    public void SetLowerLimit(double value) => lowerLimit = value;

    public double GetUpperLimit() => upperLimit;
    public void SetUpperLimit(double value) => upperLimit = value;

    public double? GetLowerOverride() => lowerOverride;
    public void SetLowerOverride(double? value) => lowerOverride = value;

    public double? GetUpperOverride() => upperOverride;
    public void SetUpperOverride(double? value) => upperOverride = value;
}
