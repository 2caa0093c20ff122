using System.Text.Json;
using System.Text.Json.Serialization;
using ElraNex.Core.Persistence;
using ElraNex.Core.Settings;

namespace App.Serialization;
// Source-generated JSON metadata keeps trimming (PublishTrimmed) from silently
// dropping a model's constructor or serializable members.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true)]
[JsonSerializable(typeof(AppSettings), TypeInfoPropertyName = "AppSettingsTypeInfo")]
[JsonSerializable(typeof(SettingsExportFile), TypeInfoPropertyName = "SettingsExportFileTypeInfo")]
[JsonSerializable(typeof(ElraNexNodeDto))]
internal partial class SettingsJsonContext : JsonSerializerContext;
