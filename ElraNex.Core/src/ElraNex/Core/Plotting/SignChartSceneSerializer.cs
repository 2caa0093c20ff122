/*
 * Converts a sign chart scene to and from JSON through the intermediate SceneDocument records,
 * using a generated serializer context's type info. Serialize stamps the current version, casts
 * every enum to its integer value and copies each collection into a new list. TryDeserialize
 * reverses this and returns null instead of throwing for blank text, a JSON null or a listed parse
 * error. FromDocument then rebuilds the scene, turning null lists into empty ones and unknown enum
 * numbers into defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Serialization;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Serializes and restores the editable state of a sign chart.
/// </summary>
public static class SignChartSceneSerializer
{
    /// <summary>
    /// Written into each document; the reading path does not inspect it.
    /// </summary>
    public const int CurrentVersion = 1;

    public static string Serialize(SignChartScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var document = new SceneDocument
        {
            Version = CurrentVersion,
            Zeros = scene.Zeros.Select(z => new ZeroRecord
            {
                Position = z.Position,
                Label = z.Label,
                Style = (int)z.Style
            }).ToList(),
            Factors = scene.Factors.Select(f => new FactorRecord
            {
                Label = f.Label,
                IntervalSigns = f.IntervalSigns.Select(s => (int)s).ToList(),
                ColumnMarks = f.ColumnMarks.Select(m => (int)m).ToList()
            }).ToList(),
            ProductSigns = scene.ProductSigns.Select(s => (int)s).ToList(),
            ProductColumnMarks = scene.ProductColumnMarks.Select(m => (int)m).ToList()
        };

        // Both directions use the same type info, so the property set written matches the set read
        // back.
        return JsonSerializer.Serialize(document, DesignJsonContext.Default.DesignTypeInfo);
    }

    /// <summary>
    /// Only the four exception types filtered below are swallowed; any other exception propagates
    /// to the caller.
    /// </summary>
    public static SignChartScene? TryDeserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var document = JsonSerializer.Deserialize(json, DesignJsonContext.Default.DesignTypeInfo);
            // The JSON text null deserializes to a null document rather than failing.
            if (document is null)
                return null;

            return FromDocument(document);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    private static SignChartScene FromDocument(SceneDocument document)
    {
        // A missing label becomes an empty string, and a style number such as 99 that no
        // SignZeroStyle member has falls back to default.
        var zeros = (document.Zeros ?? new List<ZeroRecord>()).Select(z => new SignChartZero(
            z.Position,
            z.Label ?? string.Empty,
            Enum.IsDefined(typeof(SignZeroStyle), z.Style) ? (SignZeroStyle)z.Style : default)).ToList();

        var factors = (document.Factors ?? new List<FactorRecord>()).Select(f => new SignChartFactor(
            f.Label ?? string.Empty,
            ToSignMarks(f.IntervalSigns),
            ToColumnMarks(f.ColumnMarks))).ToList();

        return new SignChartScene(
            zeros,
            factors,
            ToSignMarks(document.ProductSigns),
            ToColumnMarks(document.ProductColumnMarks));
    }

    /// <summary>
    /// Null input yields an empty list; each undefined number is replaced by SignMark.Empty,
    /// keeping the list length and positions.
    /// </summary>
    private static List<SignMark> ToSignMarks(List<int>? values)
        => (values ?? new List<int>()).Select(value => Enum.IsDefined(typeof(SignMark), value) ? (SignMark)value : SignMark.Empty).ToList();

    /// <summary>
    /// Same rule as ToSignMarks, with SignColumnMark.Empty as the fallback.
    /// </summary>
    private static List<SignColumnMark> ToColumnMarks(List<int>? values)
        => (values ?? new List<int>()).Select(value => Enum.IsDefined(typeof(SignColumnMark), value) ? (SignColumnMark)value : SignColumnMark.Empty).ToList();
}
