using System.Text.Json.Serialization;

namespace App.Serialization;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(SceneDocument), TypeInfoPropertyName = "DesignTypeInfo")]
internal partial class DesignJsonContext : JsonSerializerContext
{
}
