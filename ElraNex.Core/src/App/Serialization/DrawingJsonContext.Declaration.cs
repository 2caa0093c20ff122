using System.Text.Json.Serialization;

namespace App.Serialization;

/// <summary>
/// The drawing file format, written by the System.Text.Json source generator. The DTO fields carry
/// their JSON names. DrawingJsonContext.cs, .2 and .3 are a hand-written imitation of this output
/// and stay out of the build.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(Workbook), TypeInfoPropertyName = "DiagramTypeInfo")]
internal partial class DrawingJsonContext : JsonSerializerContext
{
}
