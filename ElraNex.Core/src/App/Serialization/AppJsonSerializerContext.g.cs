#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but never used
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type
#pragma warning disable CS8602 // Dereference of a possibly null reference
#pragma warning disable CS8603 // Possible null reference return
#pragma warning disable CS8604 // Possible null reference argument
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor
#pragma warning disable CS9264 // Non-nullable property must contain a non-null value when exiting constructor
#pragma warning disable SYSLIB1220 // Single parameter deserialization constructor
namespace App.Serialization
{
    /// <summary>
    /// Source-generated JSON serialization context for all app-level types.
    /// Eliminates runtime reflection overhead for JSON serialization/deserialization.
    /// </summary>
    internal partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// The shared default context instance.
        /// </summary>
        public static global::App.Serialization.SettingsJsonContext Default
        {
            get => defaultContext;
        }

        /// <summary>
        /// Gets the source-generated type information for <see cref="global::System.Collections.Generic.List{T}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>> RecentDocumentListTypeInfo
        {
            get => recentDocumentEntryListTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>));
        }

        /// <summary>
        /// Gets the source-generated type information for <see cref="global::System.Collections.Generic.List{T}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>> SymbolUsageListTypeInfo
        {
            get => symbolUsageEntryListTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.CustomFormulaTemplateEntry>> CreateCustomFormulaTemplateListInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.CustomFormulaTemplateEntry>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.CustomFormulaTemplateEntry>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.CustomFormulaTemplateEntry>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ElraNex.Core.Settings.CustomFormulaTemplateEntry>(),
                    SerializeHandler = WriteCustomFormulaTemplateList,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.CustomFormulaTemplateEntry>, global::ElraNex.Core.Settings.CustomFormulaTemplateEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private void WriteCustomFormulaTemplateList(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ElraNex.Core.Settings.CustomFormulaTemplateEntry>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                WriteCustomFormulaTemplateEntry(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>> CreateRecentDocumentListInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>(),
                    SerializeHandler = WriteRecentDocumentList,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>, global::ElraNex.Core.Settings.RecentDocumentEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private void WriteRecentDocumentList(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                this.WriteRecentDocumentEntry(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>> CreateSymbolUsageListInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>(),
                    SerializeHandler = WriteSymbolUsageList,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>, global::ElraNex.Core.Settings.SymbolUsageEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private void WriteSymbolUsageList(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                this.WriteSymbolUsageEntry(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Gets the source-generated type information for non-reflection-based <see cref="global::System.DateOnly"/> serialization.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly> DateOnlyTypeInfo
        {
            get => dateOnlyTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly>)Options.GetTypeInfo(typeof(global::System.DateOnly));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly> CreateDateOnlyInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.DateOnly>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateOnly>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateOnlyConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the source-generated type information for non-reflection-based <see cref="global::System.Nullable{T}"/> serialization.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly?> NullableDateOnlyTypeInfo
        {
            get => nullableDateOnlyTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly?>)Options.GetTypeInfo(typeof(global::System.DateOnly?));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly?> CreateNullableDateOnlyInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.DateOnly?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<global::System.DateOnly?> valueConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateOnly>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateOnly?>(options, valueConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the source-generated type information for non-reflection-based <see cref="global::System.DateTimeOffset"/> serialization.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffsetTypeInfo
        {
            get => dateTimeOffsetTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> CreateDateTimeOffsetInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.DateTimeOffset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the source-generated type information for non-reflection-based <see cref="global::System.Nullable{T}"/> serialization.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffsetTypeInfo
        {
            get => nullableDateTimeOffsetTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> CreateNullableDateTimeOffsetInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.DateTimeOffset?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<global::System.DateTimeOffset?> valueConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, valueConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the source-generated type information for non-reflection-based <see cref="global::System.Int32"/> serialization.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32TypeInfo
        {
            get => int32TypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> CreateInt32Info(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the source-generated type information for non-reflection-based <see cref="global::System.Int64"/> serialization.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64TypeInfo
        {
            get => int64TypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> CreateInt64Info(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the source-generated type information for non-reflection-based <see cref="global::System.String"/> serialization.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?> StringTypeInfo
        {
            get => stringTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Metadata and serialization code are guarded by JsonIsUnreflectedByDefault.")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?> CreateStringInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The JsonSerializerOptions configured for this context.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = sharedOptions;

        /// <inheritdoc/>
        public SettingsJsonContext() : base(null)
        {
        }

        /// <inheritdoc/>
        public SettingsJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        private static bool TryCreateValueInfo<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? customConverter;
            if ((customConverter = FindConverter(typeof(TJsonMetadataType), options)) != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, customConverter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static global::System.Text.Json.Serialization.JsonConverter? FindConverter(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ResolveConverter(type, converter, options, validate: false);
                }
            }

            return null;
        }

        [return: global::System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(converter))]
        private static global::System.Text.Json.Serialization.JsonConverter? ResolveConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter? converter, global::System.Text.Json.JsonSerializerOptions options, bool validate = true)
        {
            if (validate && converter?.CanConvert(type) != true)
            {
                throw new global::System.InvalidOperationException($"The converter '{converter!.GetType()}' is not compatible with the type '{type}'.");
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(global::System.Boolean))
            {
                return CreateBoolTypeInfo(options);
            }

            if (type == typeof(global::System.Nullable<global::System.Boolean>))
            {
                return CreateNullableBoolTypeInfo(options);
            }

            if (type == typeof(global::System.Double))
            {
                return CreateDoubleTypeInfo(options);
            }

            if (type == typeof(global::ElraNex.Core.Persistence.ElraNexNodeDto))
            {
                return CreateNodeDtoTypeInfo(options);
            }

            if (type == typeof(global::ElraNex.Core.Settings.AppSettings))
            {
                return CreateAppSettingsTypeInfo(options);
            }

            if (type == typeof(global::ElraNex.Core.Settings.CustomFormulaTemplateEntry))
            {
                return BuildCustomFormulaTemplateInfo(options);
            }

            if (type == typeof(global::ElraNex.Core.Settings.RecentDocumentEntry))
            {
                return BuildRecentDocumentEntryInfo(options);
            }

            if (type == typeof(global::ElraNex.Core.Settings.SettingsExportFile))
            {
                return BuildSettingsExportFileInfo(options);
            }

            if (type == typeof(global::ElraNex.Core.Settings.SymbolUsageEntry))
            {
                return CreateSymbolUsageEntryInfo(options);
            }

            if (type == typeof(global::ElraNex.Core.Settings.ToolbarFirstLevelVisibility))
            {
                return CreateToolbarFirstLevelVisibilityInfo(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<string, string?>))
            {
                return CreateDictionaryTypeInfo(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::ElraNex.Core.Persistence.ElraNexNodeDto>))
            {
                return CreateNodeListTypeInfo(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::ElraNex.Core.Settings.CustomFormulaTemplateEntry>))
            {
                return CreateCustomFormulaTemplateListInfo(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::ElraNex.Core.Settings.RecentDocumentEntry>))
            {
                return CreateRecentDocumentListInfo(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::ElraNex.Core.Settings.SymbolUsageEntry>))
            {
                return CreateSymbolUsageListInfo(options);
            }

            if (type == typeof(global::System.DateOnly))
            {
                return CreateDateOnlyInfo(options);
            }

            if (type == typeof(global::System.Nullable<global::System.DateOnly>))
            {
                return CreateNullableDateOnlyInfo(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return CreateDateTimeOffsetInfo(options);
            }

            if (type == typeof(global::System.Nullable<global::System.DateTimeOffset>))
            {
                return CreateNullableDateTimeOffsetInfo(options);
            }

            if (type == typeof(global::System.Int32))
            {
                return CreateInt32Info(options);
            }

            if (type == typeof(global::System.Int64))
            {
                return CreateInt64Info(options);
            }

            if (type == typeof(global::System.String))
            {
                return CreateStringInfo(options);
            }

            return null;
        }
    }
}
