namespace App.Serialization;

using System.Text.Json.Serialization;

/// <summary>
/// A stroke style: every flag starts false and color starts at 0 until set; SetColor accepts any int.
/// </summary>
internal sealed class Options3
{
    [JsonInclude, JsonPropertyName("dashed")] internal bool dashed;
    [JsonInclude, JsonPropertyName("thick")] internal bool thick;
    [JsonInclude, JsonPropertyName("color")] internal int color;
    [JsonInclude, JsonPropertyName("thin")] internal bool thin;

    public bool GetDashed() => dashed;

    public void SetDashed(bool value) => dashed = value;

    public bool GetThick() => thick;

    public void SetThick(bool value) => thick = value;

    public int GetColor() => color;

    public void SetColor(int value) => color = value;

    public bool GetThin() => thin;

    public void SetThin(bool value) => thin = value;
}
