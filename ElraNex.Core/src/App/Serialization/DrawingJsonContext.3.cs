/*
 * Supplies System.Text.Json serialization metadata for a drawing model's collection types, Guid,
 * int and string, and holds the shared options, cached property names and resolver dispatch. A
 * typed property such as StringListInfo asks Options.GetTypeInfo for its type. That lookup reaches
 * the explicit IJsonTypeInfoResolver.GetTypeInfo below, which picks a Create method by exact type.
 * Each Create method first lets a converter registered in the options take over; otherwise it
 * builds built-in metadata, and for lists it attaches a Write method that writes the array element
 * by element. Every Create method then sets OriginatingResolver to this context, and the property
 * caches the result in its field.
 */
#nullable disable

namespace App.Serialization
{
    internal partial class DrawingJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a list of Trace as a JSON array, one WritePolygon call per element in list order;
        /// a null list becomes the JSON literal null rather than an empty array.
        /// </summary>
        private void WriteTraceList(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::App.Serialization.Trace> value)
        {
            // A null list is written as null and an empty list as [], so the two stay distinct in
            // the output.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Start and end must pair around the loop, or the writer is left with an unclosed
            // array and later writes fail or produce malformed JSON.
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Each element goes through the object writer WritePolygon; its handling of a null
                // element is decided there, not here.
                this.WritePolygon(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Writes a list of Options3 as a JSON array, one WriteStroke call per element; a null list
        /// becomes null. CreateShapeListInfo installs this method as the list's serialize handler.
        /// </summary>
        private void WriteOptions3List(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::App.Serialization.Options3> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Elements are written in index order, so the JSON array keeps the list order.
                this.WriteStroke(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Resolves metadata for List&lt;Options3&gt; on first access through Options.GetTypeInfo,
        /// which routes to the resolver below and then CreateShapeListInfo, and caches it in
        /// elementListInfo so later reads skip the lookup.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::App.Serialization.Options3>> ElementListInfo
        {
            get => elementListInfo ?? (elementListInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::App.Serialization.Options3>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::App.Serialization.Options3>)));
        }

        /// <summary>
        /// Builds metadata for List&lt;Options3&gt;. A converter in options.Converters that can
        /// handle this list type wins; otherwise list metadata is built whose creator makes an
        /// empty list and whose serialize handler is WriteOptions3List.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::App.Serialization.Options3>> CreateShapeListInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When a registered converter matches, typeInfo is value metadata around that
            // converter, and WriteOptions3List is not used for this type.
            if (!TryCreateValueInfo<global::System.Collections.Generic.List<global::App.Serialization.Options3>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::App.Serialization.Options3>> typeInfo))
            {
                // ObjectCreator gives deserialization an empty list to fill; SerializeHandler lets
                // serialization write the list directly with WriteOptions3List.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::App.Serialization.Options3>> info = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::App.Serialization.Options3>(),
                    SerializeHandler = this.WriteOptions3List
                };

                // CreateListInfo takes both the list type and its element type, so element
                // metadata can be found for Options3 when the list is read.
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::App.Serialization.Options3>, global::App.Serialization.Options3>(options, info);
                // Null gives the list type no number-handling setting of its own, so the
                // options-level setting applies.
                typeInfo.NumberHandling = null;
            }

            // Set on both the converter path and the built-in path, marking this context as the
            // resolver that produced the metadata.
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        /// <summary>
        /// Writes a list of lists of double as nested JSON arrays; the outer list [[1,2],[3]]
        /// produces an outer array whose two inner arrays come from WriteDoubleList. A null outer
        /// list becomes null.
        /// </summary>
        private void WriteMatrix(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Each inner list is delegated to WriteDoubleList, which decides how a null inner
                // list or a single number is written.
                this.WriteDoubleList(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Resolves and caches metadata for List&lt;List&lt;double&gt;&gt; the same way, reaching
        /// CreateMatrixInfo on the first read.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>> MatrixInfo
        {
            get => matrixInfo ?? (matrixInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>)));
        }

        /// <summary>
        /// Builds metadata for List&lt;List&lt;double&gt;&gt;: a matching registered converter
        /// wins, otherwise list metadata with an empty-list creator and WriteMatrix as the
        /// serialize handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>> CreateMatrixInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>> typeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>> info = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>(),
                    SerializeHandler = this.WriteMatrix
                };

                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>, global::System.Collections.Generic.List<double>>(options, info);
                typeInfo.NumberHandling = null;
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        /// <summary>
        /// Writes a list of nullable Guid as a JSON array; a null list becomes null.
        /// </summary>
        private void WriteGuidList(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::System.Guid?> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Each element is written through NullableGuidInfo rather than a direct writer
                // call, so a converter registered for Guid? in the options also governs every
                // element, and an element with no value is written as null.
                global::System.Text.Json.JsonSerializer.Serialize(writer, value[i], NullableGuidInfo);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Resolves and caches metadata for List&lt;Guid?&gt;, reaching CreateGuidListInfo on the
        /// first read.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Guid?>> GuidListInfo
        {
            get => guidListInfo ?? (guidListInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Guid?>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::System.Guid?>)));
        }

        /// <summary>
        /// Builds metadata for List&lt;Guid?&gt;: a matching registered converter wins, otherwise
        /// list metadata with an empty-list creator and WriteGuidList as the handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Guid?>> CreateGuidListInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.Collections.Generic.List<global::System.Guid?>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Guid?>> typeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::System.Guid?>> info = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::System.Guid?>(),
                    SerializeHandler = this.WriteGuidList
                };

                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::System.Guid?>, global::System.Guid?>(options, info);
                typeInfo.NumberHandling = null;
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        /// <summary>
        /// Writes a list of strings as a JSON array of string values; a null list becomes null.
        /// </summary>
        private void WriteStringList(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<string> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // WriteStringValue escapes the text as needed, and a null element is written as
                // the JSON literal null, so ["a", null] round-trips as a two-item array.
                writer.WriteStringValue(value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Resolves and caches metadata for List&lt;string&gt;, reaching CreateStringListInfo on
        /// the first read.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> StringListInfo
        {
            get => stringListInfo ?? (stringListInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<string>)));
        }

        /// <summary>
        /// Builds metadata for List&lt;string&gt;: a matching registered converter wins, otherwise
        /// list metadata with an empty-list creator and WriteStringList as the handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> CreateStringListInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.Collections.Generic.List<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> typeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<string>> info = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<string>(),
                    SerializeHandler = this.WriteStringList
                };

                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<string>, string>(options, info);
                typeInfo.NumberHandling = null;
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        /// <summary>
        /// Resolves and caches metadata for Guid, reaching CreateGuidInfo on the first read.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> GuidInfo
        {
            get => guidInfo ?? (guidInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid)));
        }

        /// <summary>
        /// Builds metadata for Guid, preferring a converter registered in the options over the
        /// built-in one.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> CreateGuidInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.Guid>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> typeInfo))
            {
                // The fallback is the library's built-in Guid converter.
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GuidConverter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        /// <summary>
        /// Resolves and caches metadata for Guid?; WriteGuidList writes every element through this
        /// property.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid?> NullableGuidInfo
        {
            get => nullableGuidInfo ?? (nullableGuidInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid?>)Options.GetTypeInfo(typeof(global::System.Guid?)));
        }

        /// <summary>
        /// Builds metadata for Guid?, preferring a converter registered for Guid? itself.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid?> CreateNullableGuidInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.Guid?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid?> typeInfo))
            {
                // Otherwise it uses a nullable wrapper that writes null for an empty value and
                // hands present values to the Guid converter the options resolve.
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Guid>(options);
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Guid?>(options, converter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        /// <summary>
        /// Resolves and caches metadata for int, reaching CreateIntInfo on the first read.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> IntInfo
        {
            get => intInfo ?? (intInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
        }

        /// <summary>
        /// Builds metadata for int, preferring a registered converter and falling back to the
        /// built-in Int32 converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> CreateIntInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> typeInfo))
            {
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        /// <summary>
        /// Resolves and caches metadata for string, reaching CreateStringInfo on the first read.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> StringInfo
        {
            get => stringInfo ?? (stringInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));
        }

        /// <summary>
        /// Builds metadata for string, preferring a registered converter and falling back to the
        /// built-in string converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> CreateStringInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> typeInfo))
            {
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        /// <summary>
        /// Shared settings for the default context: properties whose value is null are left out
        /// when writing; NaN and the infinities may be written and read as the strings "NaN",
        /// "Infinity" and "-Infinity"; and property names are camel-cased.
        /// </summary>
        private static readonly global::System.Text.Json.JsonSerializerOptions defaultOptions = new()
        {
            DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
            PropertyNamingPolicy = global::System.Text.Json.JsonNamingPolicy.CamelCase
        };
        /// <summary>
        /// Default is built over a copy of defaultOptions, so binding that copy to the context
        /// leaves the static defaultOptions instance unbound.
        /// </summary>
        private static readonly global::App.Serialization.DrawingJsonContext defaultContext = new(new global::System.Text.Json.JsonSerializerOptions(defaultOptions));
        /// <summary>
        /// Property names are encoded once here, so writers can emit them without escaping the text
        /// on every write. Each is already camel case, matching the naming policy, and uses the
        /// default encoder.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText VertexXName = global::System.Text.Json.JsonEncodedText.Encode("vertexX", null);
        private static readonly global::System.Text.Json.JsonEncodedText VertexYName = global::System.Text.Json.JsonEncodedText.Encode("vertexY", null);
        private static readonly global::System.Text.Json.JsonEncodedText Arm1XName = global::System.Text.Json.JsonEncodedText.Encode("arm1X", null);
        private static readonly global::System.Text.Json.JsonEncodedText Arm1YName = global::System.Text.Json.JsonEncodedText.Encode("arm1Y", null);
        private static readonly global::System.Text.Json.JsonEncodedText Arm2XName = global::System.Text.Json.JsonEncodedText.Encode("arm2X", null);
        private static readonly global::System.Text.Json.JsonEncodedText Arm2YName = global::System.Text.Json.JsonEncodedText.Encode("arm2Y", null);
        private static readonly global::System.Text.Json.JsonEncodedText ReflexName = global::System.Text.Json.JsonEncodedText.Encode("reflex", null);
        private static readonly global::System.Text.Json.JsonEncodedText labelName = global::System.Text.Json.JsonEncodedText.Encode("label", null);
        private static readonly global::System.Text.Json.JsonEncodedText lockedName = global::System.Text.Json.JsonEncodedText.Encode("locked", null);
        private static readonly global::System.Text.Json.JsonEncodedText labelOffsetXName = global::System.Text.Json.JsonEncodedText.Encode("labelOffsetX", null);
        private static readonly global::System.Text.Json.JsonEncodedText labelOffsetYName = global::System.Text.Json.JsonEncodedText.Encode("labelOffsetY", null);
        private static readonly global::System.Text.Json.JsonEncodedText groupIdName = global::System.Text.Json.JsonEncodedText.Encode("groupId", null);
        /// <summary>
        /// A field's name and the string it encodes can differ, as here where Name holds "id" and
        /// Top holds "kind"; find a field by its string when editing a writer.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText Name = global::System.Text.Json.JsonEncodedText.Encode("id", null);
        private static readonly global::System.Text.Json.JsonEncodedText Top = global::System.Text.Json.JsonEncodedText.Encode("kind", null);
        private static readonly global::System.Text.Json.JsonEncodedText xMinName = global::System.Text.Json.JsonEncodedText.Encode("xMin", null);
        private static readonly global::System.Text.Json.JsonEncodedText xMaxName = global::System.Text.Json.JsonEncodedText.Encode("xMax", null);
        private static readonly global::System.Text.Json.JsonEncodedText Bottom = global::System.Text.Json.JsonEncodedText.Encode("a", null);
        private static readonly global::System.Text.Json.JsonEncodedText Depth = global::System.Text.Json.JsonEncodedText.Encode("h", null);
        private static readonly global::System.Text.Json.JsonEncodedText Scale = global::System.Text.Json.JsonEncodedText.Encode("k", null);
        private static readonly global::System.Text.Json.JsonEncodedText Angle = global::System.Text.Json.JsonEncodedText.Encode("m", null);
        private static readonly global::System.Text.Json.JsonEncodedText Opacity = global::System.Text.Json.JsonEncodedText.Encode("q", null);
        private static readonly global::System.Text.Json.JsonEncodedText rxName = global::System.Text.Json.JsonEncodedText.Encode("rx", null);
        private static readonly global::System.Text.Json.JsonEncodedText Margin = global::System.Text.Json.JsonEncodedText.Encode("ry", null);
        private static readonly global::System.Text.Json.JsonEncodedText Padding = global::System.Text.Json.JsonEncodedText.Encode("omega", null);
        private static readonly global::System.Text.Json.JsonEncodedText Spacing = global::System.Text.Json.JsonEncodedText.Encode("phase", null);
        private static readonly global::System.Text.Json.JsonEncodedText Rotation = global::System.Text.Json.JsonEncodedText.Encode("amp", null);
        private static readonly global::System.Text.Json.JsonEncodedText Offset = global::System.Text.Json.JsonEncodedText.Encode("baseline", null);
        private static readonly global::System.Text.Json.JsonEncodedText dashedName = global::System.Text.Json.JsonEncodedText.Encode("dashed", null);
        private static readonly global::System.Text.Json.JsonEncodedText thickName = global::System.Text.Json.JsonEncodedText.Encode("thick", null);
        private static readonly global::System.Text.Json.JsonEncodedText colorName = global::System.Text.Json.JsonEncodedText.Encode("color", null);
        private static readonly global::System.Text.Json.JsonEncodedText thinName = global::System.Text.Json.JsonEncodedText.Encode("thin", null);
        private static readonly global::System.Text.Json.JsonEncodedText X1 = global::System.Text.Json.JsonEncodedText.Encode("x1", null);
        private static readonly global::System.Text.Json.JsonEncodedText Y1 = global::System.Text.Json.JsonEncodedText.Encode("y1", null);
        private static readonly global::System.Text.Json.JsonEncodedText X2 = global::System.Text.Json.JsonEncodedText.Encode("x2", null);
        private static readonly global::System.Text.Json.JsonEncodedText Y2 = global::System.Text.Json.JsonEncodedText.Encode("y2", null);
        private static readonly global::System.Text.Json.JsonEncodedText Infinite = global::System.Text.Json.JsonEncodedText.Encode("infinite", null);
        private static readonly global::System.Text.Json.JsonEncodedText xName = global::System.Text.Json.JsonEncodedText.Encode("x", null);
        private static readonly global::System.Text.Json.JsonEncodedText yName = global::System.Text.Json.JsonEncodedText.Encode("y", null);
        private static readonly global::System.Text.Json.JsonEncodedText attachedCurveIdName = global::System.Text.Json.JsonEncodedText.Encode("attachedCurveId", null);
        private static readonly global::System.Text.Json.JsonEncodedText roleName = global::System.Text.Json.JsonEncodedText.Encode("role", null);
        private static readonly global::System.Text.Json.JsonEncodedText intersectionKeyName = global::System.Text.Json.JsonEncodedText.Encode("intersectionKey", null);
        private static readonly global::System.Text.Json.JsonEncodedText verticesName = global::System.Text.Json.JsonEncodedText.Encode("vertices", null);
        private static readonly global::System.Text.Json.JsonEncodedText Brightness = global::System.Text.Json.JsonEncodedText.Encode("version", null);
        private static readonly global::System.Text.Json.JsonEncodedText BrightnessValue = global::System.Text.Json.JsonEncodedText.Encode("viewport", null);
        private static readonly global::System.Text.Json.JsonEncodedText Contrast = global::System.Text.Json.JsonEncodedText.Encode("points", null);
        private static readonly global::System.Text.Json.JsonEncodedText ContrastValue = global::System.Text.Json.JsonEncodedText.Encode("segments", null);
        private static readonly global::System.Text.Json.JsonEncodedText Gamma = global::System.Text.Json.JsonEncodedText.Encode("vectors", null);
        private static readonly global::System.Text.Json.JsonEncodedText GammaValue = global::System.Text.Json.JsonEncodedText.Encode("strokes", null);
        private static readonly global::System.Text.Json.JsonEncodedText StrokeStylesName = global::System.Text.Json.JsonEncodedText.Encode("strokeStyles", null);
        private static readonly global::System.Text.Json.JsonEncodedText StrokeLockedName = global::System.Text.Json.JsonEncodedText.Encode("strokeLocked", null);
        private static readonly global::System.Text.Json.JsonEncodedText Blend = global::System.Text.Json.JsonEncodedText.Encode("strokeGroupIds", null);
        private static readonly global::System.Text.Json.JsonEncodedText BlendValue = global::System.Text.Json.JsonEncodedText.Encode("strokeLabels", null);
        private static readonly global::System.Text.Json.JsonEncodedText Shadow = global::System.Text.Json.JsonEncodedText.Encode("strokeLabelOffsetX", null);
        private static readonly global::System.Text.Json.JsonEncodedText Glow = global::System.Text.Json.JsonEncodedText.Encode("strokeLabelOffsetY", null);
        private static readonly global::System.Text.Json.JsonEncodedText CurvesName = global::System.Text.Json.JsonEncodedText.Encode("curves", null);
        private static readonly global::System.Text.Json.JsonEncodedText Border = global::System.Text.Json.JsonEncodedText.Encode("polygons", null);
        private static readonly global::System.Text.Json.JsonEncodedText AnglesName = global::System.Text.Json.JsonEncodedText.Encode("angles", null);
        private static readonly global::System.Text.Json.JsonEncodedText yMinName = global::System.Text.Json.JsonEncodedText.Encode("yMin", null);
        private static readonly global::System.Text.Json.JsonEncodedText yMaxName = global::System.Text.Json.JsonEncodedText.Encode("yMax", null);

        /// <summary>
        /// The shared context over the default settings; each access returns the same instance.
        /// </summary>
        public static global::App.Serialization.DrawingJsonContext Default => defaultContext;

        /// <summary>
        /// Reports defaultOptions as the settings this context was built for, through
        /// contextOptions.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions => contextOptions;
        private readonly global::System.Text.Json.JsonSerializerOptions contextOptions = defaultOptions;

        /// <summary>
        /// Takes no options and passes null to the base class.
        /// </summary>
        public DrawingJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Binds this context to the caller's options; the Create methods then receive those
        /// options, including any converters they hold.
        /// </summary>
        public DrawingJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Gives a registered converter priority over built-in metadata for any type. It returns
        /// true with value metadata wrapping that converter, or false with typeInfo null so the
        /// caller builds its own.
        /// </summary>
        private static bool TryCreateValueInfo<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> typeInfo)
        {
            // The lookup checks options.Converters only, so a converter attached to a type by
            // attribute is not considered here.
            global::System.Text.Json.Serialization.JsonConverter converter = FindConverter(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            typeInfo = null;
            return false;
        }

        /// <summary>
        /// Returns the first converter in options.Converters that accepts the type, with a factory
        /// turned into the converter it makes, or null when none match.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter FindConverter(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Order counts: with two converters that both accept List<string>, the one at the
            // lower index is used.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter converter = options.Converters[i];
                // The null-conditional test skips null entries in the converter list instead of
                // throwing.
                if (converter?.CanConvert(type) == true)
                {
                    // validate is false because CanConvert has just returned true for this type.
                    return ValidateConverter(type, converter, options, validate: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a converter into one usable for the type. With validate set, it first requires
        /// CanConvert to accept the type, and it expands a factory into the converter it creates.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter ValidateConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validate = true)
        {
            // Throws InvalidOperationException naming both the converter and the type when the
            // converter refuses the type.
            if (validate && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            // A factory cannot convert values itself, so it is asked for a concrete converter for
            // this exact type.
            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                // A factory that returns null, or returns another factory, leaves no converter to
                // use, so this throws instead of recursing.
                if (converter is null or global::System.Text.Json.Serialization.JsonConverterFactory)
                    throw new global::System.InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }

            return converter;
        }

        /// <summary>
        /// Public lookup by type through the bound options. It returns null when the options cannot
        /// supply metadata, instead of throwing.
        /// </summary>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo typeInfo);
            return typeInfo;
        }

        /// <summary>
        /// The resolver hook reached through Options.GetTypeInfo: it maps each supported type to
        /// its Create method and passes along the options it was given.
        /// </summary>
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Comparisons use ==, so only the exact listed types match; a subclass of a listed
            // type, or another collection type, does not.
            if (type == typeof(bool))
            {
                return CreateBoolInfo(options);
            }
            if (type == typeof(bool?))
            {
                return CreateNullableBoolInfo(options);
            }
            if (type == typeof(double))
            {
                return CreateDoubleInfo(options);
            }
            if (type == typeof(double?))
            {
                return CreateNullableDoubleInfo(options);
            }
            // The Create method names do not follow the type names, such as CreateCornerInfo for
            // Measurement; match a branch by the type it tests.
            if (type == typeof(global::App.Serialization.Measurement))
            {
                return CreateCornerInfo(options);
            }
            if (type == typeof(global::App.Serialization.Sample))
            {
                return CreateFrameInfo(options);
            }
            if (type == typeof(global::App.Serialization.Options2))
            {
                return CreateConnectorTypeInfo(options);
            }
            if (type == typeof(global::App.Serialization.Annotation))
            {
                return CreateAnnotationTypeInfo(options);
            }
            if (type == typeof(global::App.Serialization.Trace))
            {
                return CreatePolygonTypeInfo(options);
            }
            if (type == typeof(global::App.Serialization.Workbook))
            {
                return CreateDiagramTypeInfo(options);
            }
            if (type == typeof(global::App.Serialization.Options3))
            {
                return CreateTypeInfo(options);
            }
            if (type == typeof(global::App.Serialization.ValueRange))
            {
                return CreateBoundsTypeInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<bool?>))
            {
                return CreateNullableBoolListTypeInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<double?>))
            {
                return CreateNullableDoubleListTypeInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<double>))
            {
                return CreateDoubleListTypeInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::App.Serialization.Measurement>))
            {
                return CreateSegmentListTypeInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::App.Serialization.Sample>))
            {
                return CreatePanelListTypeInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::App.Serialization.Options2>))
            {
                return CreateTickListTypeInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::App.Serialization.Annotation>))
            {
                return CreateGridListTypeInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::App.Serialization.Trace>))
            {
                return CreateMarkerListTypeInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::App.Serialization.Options3>))
            {
                return CreateShapeListInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::System.Collections.Generic.List<double>>))
            {
                return CreateMatrixInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::System.Guid?>))
            {
                return CreateGuidListInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return CreateStringListInfo(options);
            }
            if (type == typeof(global::System.Guid))
            {
                return CreateGuidInfo(options);
            }
            if (type == typeof(global::System.Guid?))
            {
                return CreateNullableGuidInfo(options);
            }
            if (type == typeof(int))
            {
                return CreateIntInfo(options);
            }
            if (type == typeof(string))
            {
                return CreateStringInfo(options);
            }
            // Null tells the caller this resolver has no metadata for the type.
            return null;
        }
    }
}
