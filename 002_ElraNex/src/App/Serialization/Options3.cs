namespace App.Serialization;

using System.Text.Json.Serialization;

/// <summary>
/// Every flag starts false and mode starts at 0 until set; SetMode accepts any int.
/// </summary>
internal sealed class Options3
{
    [JsonInclude, JsonPropertyName("dashed")] internal bool isActive;
    [JsonInclude, JsonPropertyName("thick")] internal bool isReadOnly;
    [JsonInclude, JsonPropertyName("color")] internal int mode;
    [JsonInclude, JsonPropertyName("thin")] internal bool isHidden;

    public bool GetIsActive() => isActive;

    public void SetIsActive(bool value) => isActive = value;

    public bool GetIsReadOnly() => isReadOnly;

    public void SetIsReadOnly(bool value) => isReadOnly = value;

    public int GetMode() => mode;

    public void SetMode(int value) => mode = value;

    public bool GetIsHidden() => isHidden;

    public void SetIsHidden(bool value) => isHidden = value;
}
