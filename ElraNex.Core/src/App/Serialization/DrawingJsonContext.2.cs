/*
 * Tells System.Text.Json how to read, write and name each of the 24 public properties of Sample,
 * through a fixed table of delegates instead of reflecting over the type while serializing.
 * CreatePropertyInfos fills an array slot by slot. For each property it builds a
 * JsonPropertyInfoValues record with a typed getter, a setter and the CLR name, then turns that
 * record into a JsonPropertyInfo bound to the caller's options. No state is shared between calls:
 * each call builds a new array tied to the options passed in. Converters, naming and number rules
 * come from those options, because no property here overrides them.
 */
using System.Text.Json.Serialization;

namespace App.Serialization
{
    internal partial class DrawingJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// The options given here are the ones every returned JsonPropertyInfo is tied to, and each
        /// info takes its naming policy, converters and number handling from them. Infos built for
        /// one options instance therefore belong with that instance only. The array returned is the
        /// whole member list for Sample: a property of Sample that is not listed here is neither
        /// written nor read.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreatePropertyInfos(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length 24 must equal the number of slots filled below, indexes 0 through 23. An
            // extra slot would stay null, and a missing one would throw IndexOutOfRangeException
            // at the next assignment. To add a property, raise this number and append a block that
            // uses the next index.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[24];
            // Id is a Guid with no converter of its own, so the options' Guid handling applies: it
            // is written as a JSON string in hyphenated form. On read, a string that is not a
            // Guid, or a JSON null, fails with JsonException because the type is not nullable.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Id,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Id = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The generic argument of CreatePropertyInfo must be the property's own type. A
            // mismatch would already fail to compile in the Getter and Setter lambdas of the
            // record above.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            // Kind is an int with NumberHandling left at default, so the options decide how it is
            // handled. Under default options it is written as a JSON number, and a quoted value
            // such as "3" is rejected on read unless the options allow reading numbers from
            // strings.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Kind,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Kind = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Every getter casts its object argument to Sample, so passing any other type throws
            // InvalidCastException. These delegates work only on Sample instances.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
            // XMin is a double. With default number handling, writing NaN or an infinity throws,
            // because JSON has no literal for them, unless the options allow named floating-point
            // literals. For example, XMin = double.PositiveInfinity fails to serialize under
            // default options.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).XMin,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).XMin = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "XMin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("XMin", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The getter and setter lambdas are static, so they capture nothing and one delegate
            // serves every Sample passed to it.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info2);
            // XMax is read and written separately from XMin, and nothing here compares the two. A
            // document with XMin 5 and XMax 2 deserializes exactly as given.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).XMax,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).XMax = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "XMax",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("XMax", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // A JSON null for any non-nullable double here, such as XMax, throws JsonException on
            // read instead of storing 0.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info3);
            // JsonPropertyName is null, so the JSON key comes from PropertyName "A", passed
            // through the options' naming policy if one is set. Under a camel-case policy the
            // single letter "A" becomes the key "a".
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).A,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).A = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "A",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("A", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // With no naming policy the key stays exactly "A". Reading matches keys
            // case-sensitively unless the options enable case-insensitive matching, so an incoming
            // key "a" would then be skipped.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info4);
            // AttributeProviderFactory runs only when something asks for the property's custom
            // attributes. It looks up "H" by exact name, as an instance member of type double with
            // no index parameters. If Sample's property is renamed or retyped and this string is
            // not updated, the lookup returns null.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).H,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).H = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "H",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("H", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 5 holds H. Slot order is the order in which the members are listed, and nothing
            // here sets an explicit order.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info5);
            // IgnoreCondition default means K follows the options' DefaultIgnoreCondition. Under
            // plain defaults K is written even when it holds 0.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).K,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).K = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "K",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("K", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The same options instance goes into every CreatePropertyInfo call, so all 24 infos
            // see identical settings.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info6);
            // Converter null leaves the double converter to the options. A converter registered in
            // the options for double would therefore apply to M and to every other double property
            // in this list.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).M,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).M = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "M",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("M", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 7 holds M. Changing the index of an existing block reorders the members, and a
            // repeated index overwrites an earlier slot while leaving another one null.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info7);
            // IsVirtual false and IsPublic true describe Q as an ordinary public property, and
            // HasJsonInclude false adds nothing for a member that is already public.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Q,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Q = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Q",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Q", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 8 holds Q, built the same way as the other doubles, so everything said about
            // NaN, null and number handling for XMin holds here too.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info8);
            // Rx is a double under the same rules as the others: written as a JSON number, and
            // read from a number token only, unless the options allow quoted numbers.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Rx,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Rx = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Rx",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Rx", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 9 holds Rx. The setter assigns the parsed value directly to Sample's property,
            // so any checks Sample's own setter performs still run during deserialization.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info9);
            // Ry mirrors Rx: no converter, name or number handling of its own, so only the options
            // change how it appears in JSON.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info10 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Ry,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Ry = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Ry",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Ry", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 10 holds Ry. When a document omits a key, its setter is not called, and the
            // property keeps whatever value Sample had after construction.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info10);
            // Omega keeps its CLR name as the JSON key, unless the options' naming policy changes
            // it, for example to "omega" under camel case.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info11 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Omega,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Omega = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Omega",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Omega", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 11 holds Omega. Reading accepts any finite double; nothing here limits its
            // range or sign.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info11);
            // Phase is stored exactly as read. Nothing here wraps or reduces the value, so 720
            // stays 720.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info12 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Phase,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Phase = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Phase",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Phase", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 12 holds Phase.
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info12);
            // Amp, like every double here, round-trips through the options' double handling with
            // no scaling or rounding applied in this table.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info13 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Amp,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Amp = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Amp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Amp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 13 holds Amp.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info13);
            // Baseline is the last of the plain doubles. The later double members are nullable and
            // behave differently on JSON null.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info14 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Baseline,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Baseline = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Baseline",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Baseline", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 14 holds Baseline. Slots 15 through 18 switch to bool and int.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info14);
            // Dashed is a bool, written as the JSON literals true or false. On read, a string such
            // as "true" or a number such as 1 is rejected with JsonException, and so is a JSON
            // null.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info15 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Dashed,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Dashed = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Dashed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Dashed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 15 holds Dashed.
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info15);
            // Thick is a bool with the same read rules as Dashed. Nothing here stops Thick and
            // Thin from both being true at once.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info16 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Thick,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Thick = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Thick",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Thick", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 16 holds Thick.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info16);
            // Color is an int under default number handling. It is written as a JSON number such
            // as 255, and a fractional or out-of-range number on read throws JsonException instead
            // of being truncated.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info17 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Color,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Color = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Color",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Color", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 17 holds Color.
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info17);
            // Thin is a bool read and written independently of Thick, with the same token rules.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info18 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Thin,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Thin = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Thin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Thin", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 18 holds Thin. The remaining slots hold nullable and reference types, where a
            // JSON null is a valid value.
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info18);
            // Locked is a bool?, so a JSON null sets it to null rather than false. A null value is
            // written as JSON null unless the options ignore nulls. The "!" in the setter only
            // silences nullability warnings and changes nothing at run time.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?> info19 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Locked,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Locked = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Locked",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Locked", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 19 holds Locked. An absent key and an explicit null can both leave it null, so
            // reading alone cannot always tell the two apart.
            properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info19);
            // GroupId is a Guid?, so a JSON null stores null, while a non-null value must still be
            // a valid Guid string or reading throws.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?> info20 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).GroupId,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).GroupId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "GroupId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("GroupId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 20 holds GroupId. When it is null and the options ignore null values, the key
            // is left out of the output entirely.
            properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info20);
            // Label is a string, and despite the "!" in its setter a JSON null stores null into
            // Label. Code reading Label after deserialization must allow for null.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info21 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).Label,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).Label = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Label",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("Label", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 21 holds Label. It is the only reference-type member in this list.
            properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info21);
            // LabelOffsetX is a double?. A JSON null stores null, while NaN and infinities follow
            // the same rules as the non-nullable doubles.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?> info22 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).LabelOffsetX,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).LabelOffsetX = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LabelOffsetX",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("LabelOffsetX", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 22 holds LabelOffsetX.
            properties[22] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, info22);
            // LabelOffsetY pairs with LabelOffsetX, but each is read separately. A document may
            // set one and leave the other null or absent.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?> info23 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::App.Serialization.Sample),
                Converter = null,
                Getter = static obj => ((global::App.Serialization.Sample)obj).LabelOffsetY,
                Setter = static (obj, value) => ((global::App.Serialization.Sample)obj).LabelOffsetY = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LabelOffsetY",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::App.Serialization.Sample).GetProperty("LabelOffsetY", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 23 is the last one, matching the array length of 24 declared at the top.
            properties[23] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, info23);
            // No member here is marked as extension data, so incoming JSON keys that match none of
            // these 24 names are skipped on read instead of collected, unless the options are set
            // to reject unmapped members.
            return properties;
        }
    }
}
