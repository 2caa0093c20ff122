/*
 * Holds the state of one fitted curve as internal fields that System.Text.Json reads and writes
 * under the JsonPropertyName keys, with a get/set method pair for each field. The setters and
 * getters only copy values in and out, so no call order is needed. Code in the same assembly can
 * also reach the fields directly and bypass the methods.
 */
namespace App.Serialization;

using System.Text.Json.Serialization;

/// <summary>
/// A fitted curve, a plain holder: every setter stores its argument as given, so no range, sign or
/// bounds check applies to the kind, the x range, the shape parameters or the colour.
/// </summary>
internal sealed class Sample
{
    /// <summary>
    /// Defaults to Guid.Empty until SetId or deserialization assigns it, since nothing here
    /// generates a new Guid.
    /// </summary>
    [JsonInclude, JsonPropertyName("id")] internal System.Guid id;
    [JsonInclude, JsonPropertyName("kind")] internal int kind;
    /// <summary>
    /// xMin and xMax are stored separately and never compared, so SetXMin(5) followed by SetXMax(2)
    /// keeps the inverted range 5..2.
    /// </summary>
    [JsonInclude, JsonPropertyName("xMin")] internal double xMin;
    [JsonInclude, JsonPropertyName("xMax")] internal double xMax;
    [JsonInclude, JsonPropertyName("a")] internal double a;
    [JsonInclude, JsonPropertyName("h")] internal double h;
    [JsonInclude, JsonPropertyName("k")] internal double k;
    [JsonInclude, JsonPropertyName("m")] internal double m;
    [JsonInclude, JsonPropertyName("q")] internal double q;
    [JsonInclude, JsonPropertyName("rx")] internal double rx;
    [JsonInclude, JsonPropertyName("ry")] internal double ry;
    [JsonInclude, JsonPropertyName("omega")] internal double omega;
    [JsonInclude, JsonPropertyName("phase")] internal double phase;
    [JsonInclude, JsonPropertyName("amp")] internal double amp;
    [JsonInclude, JsonPropertyName("baseline")] internal double baseline;
    /// <summary>
    /// These four stroke fields use the same JSON keys as Options3 (dashed, thick, color, thin),
    /// but here they sit flat on the curve rather than in a nested Options3 object.
    /// </summary>
    [JsonInclude, JsonPropertyName("dashed")] internal bool dashed;
    [JsonInclude, JsonPropertyName("thick")] internal bool thick;
    [JsonInclude, JsonPropertyName("color")] internal int color;
    [JsonInclude, JsonPropertyName("thin")] internal bool thin;
    /// <summary>
    /// Three states: null means never set, which is distinct from an explicit false; a JSON object
    /// without the locked key leaves it null.
    /// </summary>
    [JsonInclude, JsonPropertyName("locked")] internal bool? locked;
    /// <summary>
    /// Null until set; nothing checks that it differs from id.
    /// </summary>
    [JsonInclude, JsonPropertyName("groupId")] internal System.Guid? groupId;
    /// <summary>
    /// The null! initialiser only silences the nullable warning, so the field really is null after
    /// construction and GetLabel returns null until a label is set or read from JSON.
    /// </summary>
    [JsonInclude, JsonPropertyName("label")] internal string label = null!;
    /// <summary>
    /// Either offset may be null on its own.
    /// </summary>
    [JsonInclude, JsonPropertyName("labelOffsetX")] internal double? labelOffsetX;
    [JsonInclude, JsonPropertyName("labelOffsetY")] internal double? labelOffsetY;

    public System.Guid GetId() => id;

    public void SetId(System.Guid value) => id = value;

    public int GetKind() => kind;

    public void SetKind(int value) => kind = value;

    public double GetXMin() => xMin;

    public void SetXMin(double value) => xMin = value;

    public double GetXMax() => xMax;

    public void SetXMax(double value) => xMax = value;

    public double GetA() => a;

    public void SetA(double value) => a = value;

    public double GetH() => h;

    public void SetH(double value) => h = value;

    public double GetK() => k;

    public void SetK(double value) => k = value;

    public double GetM() => m;

    public void SetM(double value) => m = value;

    public double GetQ() => q;

    public void SetQ(double value) => q = value;

    public double GetRx() => rx;

    public void SetRx(double value) => rx = value;

    public double GetRy() => ry;

    public void SetRy(double value) => ry = value;

    public double GetOmega() => omega;

    public void SetOmega(double value) => omega = value;

    public double GetPhase() => phase;

    public void SetPhase(double value) => phase = value;

    public double GetAmp() => amp;

    public void SetAmp(double value) => amp = value;

    public double GetBaseline() => baseline;

    public void SetBaseline(double value) => baseline = value;

    public bool GetDashed() => dashed;

    public void SetDashed(bool value) => dashed = value;

    public bool GetThick() => thick;

    public void SetThick(bool value) => thick = value;

    public int GetColor() => color;

    public void SetColor(int value) => color = value;

    public bool GetThin() => thin;

    public void SetThin(bool value) => thin = value;

    /// <summary>
    /// Returns the nullable as stored, so callers must handle null separately from false.
    /// </summary>
    public bool? GetLocked() => locked;

    public void SetLocked(bool? value) => locked = value;

    public System.Guid? GetGroupId() => groupId;

    public void SetGroupId(System.Guid? value) => groupId = value;

    public string GetLabel() => label;

    public void SetLabel(string value) => label = value;

    public double? GetLabelOffsetX() => labelOffsetX;

    public void SetLabelOffsetX(double? value) => labelOffsetX = value;

    public double? GetLabelOffsetY() => labelOffsetY;

    public void SetLabelOffsetY(double? value) => labelOffsetY = value;
}
