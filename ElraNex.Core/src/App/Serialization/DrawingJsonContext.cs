using System.Reflection;

namespace App.Serialization
{
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Workbook))]
    [System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.27113")]
    internal partial class DrawingJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private const BindingFlags ReflectionFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? boolInfo;
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> BooleanInfo
        {
            get => boolInfo ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> CreateBoolInfo(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? typeInfo;
            if (!TryCreateValueInfo<bool>(options, out typeInfo))
            {
                typeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>? nullableBoolInfo;
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBooleanInfo
        {
            get => nullableBoolInfo ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> CreateNullableBoolInfo(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>? typeInfo;
            if (!TryCreateValueInfo<bool?>(options, out typeInfo))
            {
                System.Text.Json.Serialization.JsonConverter converter = System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                typeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>? doubleInfo;
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> DoubleInfo
        {
            get => doubleInfo ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> CreateDoubleInfo(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>? typeInfo;
            if (!TryCreateValueInfo<double>(options, out typeInfo))
            {
                typeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>? nullableDoubleInfo;
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> NullableDoubleInfo
        {
            get => nullableDoubleInfo ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> CreateNullableDoubleInfo(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>? typeInfo;
            if (!TryCreateValueInfo<double?>(options, out typeInfo))
            {
                System.Text.Json.Serialization.JsonConverter converter = System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<double>(options);
                typeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double?>(options, converter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Measurement>? cornerInfo;
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<Measurement> CornerInfo
        {
            get => cornerInfo ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<Measurement>)Options.GetTypeInfo(typeof(Measurement));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Measurement> CreateCornerInfo(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<Measurement>? typeInfo;
            if (!TryCreateValueInfo<Measurement>(options, out typeInfo))
            {
                System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<Measurement> objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<Measurement>()
                {
                    ObjectCreator = static () => new Measurement(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CreateCornerProperties(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(Measurement).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, System.Array.Empty<System.Type>(), modifiers: null),
                    SerializeHandler = this.WriteCorner,
                };

                typeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<Measurement>(options, objectInfo);
                typeInfo.NumberHandling = default;
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateCornerProperties(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> vertexX = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetVertexX(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetVertexX(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "VertexX",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("A", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(double), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, vertexX);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> vertexY = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetVertexY(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetVertexY(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "VertexY",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(double), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, vertexY);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> arm1X = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetArm1X(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetArm1X(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Arm1X",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("B", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(double), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, arm1X);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> arm1Y = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetArm1Y(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetArm1Y(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Arm1Y",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("b", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(double), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, arm1Y);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> arm2X = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetArm2X(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetArm2X(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Arm2X",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("C", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(double), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, arm2X);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> arm2Y = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetArm2Y(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetArm2Y(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Arm2Y",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("c", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(double), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, arm2Y);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?> reflex = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetReflex(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetReflex(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Reflex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("D", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(bool?), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, reflex);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> label = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetLabel(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetLabel(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Label",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("d", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[7] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, label);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?> locked = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetLocked(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetLocked(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Locked",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("E", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(bool?), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[8] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, locked);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?> labelOffsetX = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetLabelOffsetX(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetLabelOffsetX(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LabelOffsetX",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("e", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(double?), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[9] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, labelOffsetX);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?> labelOffsetY = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetLabelOffsetY(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetLabelOffsetY(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LabelOffsetY",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("F", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(double?), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[10] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, labelOffsetY);
            System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<System.Guid?> groupId = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<System.Guid?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Measurement),
                Converter = null,
                Getter = static (__obj) => ((Measurement)__obj).GetGroupId(),
                Setter = static (__obj, __value) => ((Measurement)__obj).SetGroupId(__value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "GroupId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Measurement).GetProperty("f", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(System.Guid?), types: System.Array.Empty<System.Type>(), modifiers: null),
            };
            properties[11] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<System.Guid?>(options, groupId);
            return properties;
        }

        private void WriteCorner(System.Text.Json.Utf8JsonWriter writer, Measurement value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(VertexXName, value.GetVertexX());
            writer.WriteNumber(VertexYName, value.GetVertexY());
            writer.WriteNumber(Arm1XName, value.GetArm1X());
            writer.WriteNumber(Arm1YName, value.GetArm1Y());
            writer.WriteNumber(Arm2XName, value.GetArm2X());
            writer.WriteNumber(Arm2YName, value.GetArm2Y());
            bool? reflex = value.GetReflex();
            if (reflex.HasValue)
            {
                writer.WritePropertyName(ReflexName);
                System.Text.Json.JsonSerializer.Serialize(writer, reflex, NullableBooleanInfo);
            }

            string? label = value.GetLabel();
            if (label != null)
            {
                writer.WriteString(labelName, label);
            }

            bool? locked = value.GetLocked();
            if (locked.HasValue)
            {
                writer.WritePropertyName(lockedName);
                System.Text.Json.JsonSerializer.Serialize(writer, locked, NullableBooleanInfo);
            }

            double? labelOffsetX = value.GetLabelOffsetX();
            if (labelOffsetX.HasValue)
            {
                writer.WritePropertyName(labelOffsetXName);
                System.Text.Json.JsonSerializer.Serialize(writer, labelOffsetX, NullableDoubleInfo);
            }

            double? labelOffsetY = value.GetLabelOffsetY();
            if (labelOffsetY.HasValue)
            {
                writer.WritePropertyName(labelOffsetYName);
                System.Text.Json.JsonSerializer.Serialize(writer, labelOffsetY, NullableDoubleInfo);
            }

            global::System.Guid? groupId = value.GetGroupId();
            if (groupId.HasValue)
            {
                writer.WritePropertyName(groupIdName);
                System.Text.Json.JsonSerializer.Serialize(writer, groupId, NullableGuidInfo);
            }

            writer.WriteEndObject();
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Sample>? frameInfo;
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<Sample> FrameInfo
        {
            get => frameInfo ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<Sample>)Options.GetTypeInfo(typeof(Sample));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Sample> CreateFrameInfo(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<Sample>? typeInfo;
            if (!TryCreateValueInfo<Sample>(options, out typeInfo))
            {
                System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<Sample> objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<Sample>()
                {
                    ObjectCreator = static () => new Sample(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CreatePropertyInfos(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(Sample).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, System.Array.Empty<System.Type>(), modifiers: null),
                    SerializeHandler = this.WriteElement,
                };

                typeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<Sample>(options, objectInfo);
                typeInfo.NumberHandling = default;
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Options2>? connectorTypeInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Annotation>? annotationTypeInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Trace>? layerInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Workbook>? diagramTypeInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Options3>? optionsInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<ValueRange>? boundsTypeInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<bool?>>? nullableBoolListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<double?>>? nullableDoubleListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<double>>? doubleListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<Measurement>>? cornerListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<Sample>>? frameListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<Options2>>? segmentListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<Annotation>>? gridListTypeInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<Trace>>? layerListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<Options3>>? elementListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<System.Collections.Generic.List<double>>>? matrixInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<System.Guid?>>? guidListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.List<string>>? stringListInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Guid>? guidInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Guid?>? nullableGuidInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? intInfo;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? stringInfo;
    }
}
