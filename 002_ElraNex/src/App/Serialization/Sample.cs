namespace App.Serialization;

using System.Text.Json.Serialization;

/// <summary>
/// Plain holder: every setter stores its argument as given, so no range, sign or bounds check
/// applies to the measurements, rank or priority.
/// </summary>
internal sealed class Sample
{
    [JsonInclude, JsonPropertyName("id")] internal System.Guid identifier;
    [JsonInclude, JsonPropertyName("kind")] internal int priority;
    [JsonInclude, JsonPropertyName("xMin")] internal double weight;
    [JsonInclude, JsonPropertyName("xMax")] internal double height;
    [JsonInclude, JsonPropertyName("a")] internal double depth;
    [JsonInclude, JsonPropertyName("h")] internal double length;
    [JsonInclude, JsonPropertyName("k")] internal double radius;
    [JsonInclude, JsonPropertyName("m")] internal double angle;
    [JsonInclude, JsonPropertyName("q")] internal double offset;
    [JsonInclude, JsonPropertyName("rx")] internal double scale;
    [JsonInclude, JsonPropertyName("ry")] internal double speed;
    [JsonInclude, JsonPropertyName("omega")] internal double mass;
    [JsonInclude, JsonPropertyName("phase")] internal double pressure;
    [JsonInclude, JsonPropertyName("amp")] internal double temperature;
    [JsonInclude, JsonPropertyName("baseline")] internal double velocity;
    [JsonInclude, JsonPropertyName("dashed")] internal bool isEnabled;
    [JsonInclude, JsonPropertyName("thick")] internal bool isVisible;
    [JsonInclude, JsonPropertyName("color")] internal int rank;
    [JsonInclude, JsonPropertyName("thin")] internal bool isLocked;
    /// <summary>
    /// Tri-state: null stays distinct from false, so a record never set differs from one set to
    /// false.
    /// </summary>
    [JsonInclude, JsonPropertyName("locked")] internal bool? confirmed;
    /// <summary>
    /// Null until set; nothing checks that it differs from identifier.
    /// </summary>
    [JsonInclude, JsonPropertyName("groupId")] internal System.Guid? parentId;
    /// <summary>
    /// Starts null despite the non-nullable type, so GetLabel returns null until SetLabel is
    /// called.
    /// </summary>
    [JsonInclude, JsonPropertyName("label")] internal string label = null!;
    /// <summary>
    /// Either bound may be null on its own; nothing keeps minValue at or below maxValue.
    /// </summary>
    [JsonInclude, JsonPropertyName("labelOffsetX")] internal double? minValue;
    [JsonInclude, JsonPropertyName("labelOffsetY")] internal double? maxValue;

    public System.Guid GetIdentifier() => identifier;

    public void SetIdentifier(System.Guid value) => identifier = value;

    public int GetPriority() => priority;

    public void SetPriority(int value) => priority = value;

    public double GetWeight() => weight;

    public void SetWeight(double value) => weight = value;

    public double GetHeight() => height;

    public void SetHeight(double value) => height = value;

    public double GetDepth() => depth;

    public void SetDepth(double value) => depth = value;

    public double GetLength() => length;

    public void SetLength(double value) => length = value;

    public double GetRadius() => radius;

    public void SetRadius(double value) => radius = value;

    public double GetAngle() => angle;

    public void SetAngle(double value) => angle = value;

    public double GetOffset() => offset;

    public void SetOffset(double value) => offset = value;

    public double GetScale() => scale;

    public void SetScale(double value) => scale = value;

    public double GetSpeed() => speed;

    public void SetSpeed(double value) => speed = value;

    public double GetMass() => mass;

    public void SetMass(double value) => mass = value;

    public double GetPressure() => pressure;

    public void SetPressure(double value) => pressure = value;

    public double GetTemperature() => temperature;

    public void SetTemperature(double value) => temperature = value;

    public double GetVelocity() => velocity;

    public void SetVelocity(double value) => velocity = value;

    public bool GetIsEnabled() => isEnabled;

    public void SetIsEnabled(bool value) => isEnabled = value;

    public bool GetIsVisible() => isVisible;

    public void SetIsVisible(bool value) => isVisible = value;

    public int GetRank() => rank;

    public void SetRank(int value) => rank = value;

    public bool GetIsLocked() => isLocked;

    public void SetIsLocked(bool value) => isLocked = value;

    public bool? GetConfirmed() => confirmed;

    public void SetConfirmed(bool? value) => confirmed = value;

    public System.Guid? GetParentId() => parentId;

    public void SetParentId(System.Guid? value) => parentId = value;

    public string GetLabel() => label;

    public void SetLabel(string value) => label = value;

    public double? GetMinValue() => minValue;

    public void SetMinValue(double? value) => minValue = value;

    public double? GetMaxValue() => maxValue;

    public void SetMaxValue(double? value) => maxValue = value;
}
