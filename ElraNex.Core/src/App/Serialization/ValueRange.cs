namespace App.Serialization;

using System.Text.Json.Serialization;

internal sealed class ValueRange
{
    /// <summary>
    /// The x bounds are -10 and 10 when never set, and both y bounds start null. Setters store values
    /// as given, with no ordering check between lower and upper.
    /// </summary>
    [JsonInclude, JsonPropertyName("xMin")] internal double xMin = -10d;
    [JsonInclude, JsonPropertyName("xMax")] internal double xMax = 10d;
    [JsonInclude, JsonPropertyName("yMin")] internal double? yMin;
    [JsonInclude, JsonPropertyName("yMax")] internal double? yMax;

    public double GetXMin() => xMin;
    public void SetXMin(double value) => xMin = value;

    public double GetXMax() => xMax;
    public void SetXMax(double value) => xMax = value;

    public double? GetYMin() => yMin;
    public void SetYMin(double? value) => yMin = value;

    public double? GetYMax() => yMax;
    public void SetYMax(double? value) => yMax = value;
}
