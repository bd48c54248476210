/*
 * Reads and writes JSON for types that carry this converter, using a per-type description from
 * SerializeTypeFactory that is cached in a static dictionary. ReadJson returns the type's default
 * value for a null token. Otherwise, when the description has a build delegate, it collects that
 * delegate's arguments from the JSON and calls it. If there is no build delegate, it creates an
 * instance and sets matching properties by name. Names are matched without regard to case, and
 * unknown names are consumed by the Skip helpers so the reader stays aligned. WriteJson either
 * serializes the substitute object supplied by the description or writes each readable property
 * under its key.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Obmevia.Reflection;

namespace Obmevia.Serialization
{
    public class JsonNetConverter : JsonConverter
    {
        /// <summary>
        /// Keyed by the concrete type, so each type is described once per process, and later reads
        /// and writes reuse that description.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ISerializeType> _cache = new ConcurrentDictionary<Type, ISerializeType>();

        /// <summary>
        /// Answers true only when the type itself declares
        /// [JsonConverter(typeof(JsonNetConverter))]. Inherit is false, so the attribute on a base
        /// class does not count.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            var converterAttributes = objectType.GetCustomAttributes(false).OfType<JsonConverterAttribute>();

            return converterAttributes.Any(x => x.ConverterType == typeof(JsonNetConverter));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The description is fetched before the null check, so the type is analysed even when
            // the token is null.
            var serializeType = _cache.GetOrAdd(objectType, t => SerializeTypeFactory.Instance.Create(t));
            if (reader.TokenType == JsonToken.Null) { return objectType.GetDefaultValue(); }

            if (serializeType.BuildObject != null)
            {
                object[] parameters;
                var buildParameters = serializeType.BuildParameters;
                // A builder with no parameters is called with an empty argument array.
                if (buildParameters == null || buildParameters.Count == 0)
                {
                    parameters = new object[0];
                }
                else if (buildParameters.Count == 1 && (IsDictionary(buildParameters[0].ParameterType) || reader.TokenType != JsonToken.StartObject))
                {
                    // With one parameter, the whole JSON value becomes that argument when the
                    // parameter is dictionary-like or the token is not an object. For example, a
                    // builder taking an int reads `5` directly, and one taking
                    // IDictionary<string,int> reads `{"a":1}` as the dictionary instead of
                    // matching "a" to a parameter name.
                    parameters = new object[] { serializer.Deserialize(reader, buildParameters[0].ParameterType) };
                }
                else
                {
                    if (reader.TokenType != JsonToken.StartObject) { throw new FormatException("expects object start"); }
                    parameters = new object[buildParameters.Count];
                    // Records which parameters appeared in the JSON, so the rest can be defaulted
                    // after the loop.
                    var assigned = new bool[buildParameters.Count];

                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonToken.EndObject) { break; }
                        if (reader.TokenType == JsonToken.Comment) { continue; }
                        if (reader.TokenType != JsonToken.PropertyName) { throw new FormatException("expects property name or object end"); }

                        var paramName = reader.Value.ToString();
                        var index = -1;
                        object paramValue = null;
                        for (var i = 0; i < buildParameters.Count; i++)
                        {
                            // Keys.ElementAt(i) must list keys in the same order as the integer
                            // indexer, so that index i names buildParameters[i].
                            if (string.Equals(paramName, buildParameters.Keys.ElementAt(i), StringComparison.OrdinalIgnoreCase))
                            {
                                index = i;
                                // Moves from the property name onto its value before
                                // deserializing.
                                reader.Read();
                                paramValue = serializer.Deserialize(reader, buildParameters[i].ParameterType);
                                break;
                            }
                        }
                        if (index >= 0)
                        {
                            // If a name appears twice, the later value overwrites the earlier one.
                            parameters[index] = paramValue;
                            assigned[index] = true;
                        }
                        else
                        {
                            // Consumes the unknown value so the next Read lands on the following
                            // property name or on the end of the object.
                            SkipValue(reader, paramName);
                        }
                    }

                    for (var i = 0; i < assigned.Length; i++)
                    {
                        // Parameters absent from the JSON receive their type's default value.
                        if (!assigned[i]) { parameters[i] = buildParameters[i].ParameterType.GetDefaultValue(); }
                    }
                }
                return serializeType.BuildObject(parameters);
            }

            if (reader.TokenType != JsonToken.StartObject) { throw new FormatException("expects object start"); }
            // A parameterless constructor found by reflection is used when present. Otherwise
            // Activator.CreateInstance needs a public parameterless constructor.
            var obj = serializeType.CreateInstance?.Invoke() ?? Activator.CreateInstance(objectType);

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject) { break; }
                if (reader.TokenType == JsonToken.Comment) { continue; }
                if (reader.TokenType != JsonToken.PropertyName) { throw new FormatException("expects property name or object end"); }

                var propName = reader.Value.ToString();
                var read = false;
                // Linear, case-insensitive scan. If two keys differ only by case, the first one
                // met in dictionary enumeration order receives the value.
                foreach (var pair in serializeType.Properties)
                {
                    if (string.Equals(propName, pair.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        read = true;
                        reader.Read();
                        var propValue = serializer.Deserialize(reader, pair.Value.PropertyType);
                        pair.Value.SetValue(obj, propValue);
                        break;
                    }
                }
                if (!read) { SkipValue(reader, propName); }
            }
            return obj;
        }


        /// <summary>
        /// Called with the reader on a property name. It reads forward to the value, passes over
        /// comments, and returns at once for scalars. Objects, arrays and constructors are handed
        /// to their own skip method, which reads to the matching end token.
        /// </summary>
        private void SkipValue(JsonReader reader, string name)
        {
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.StartObject: SkipObject(reader); return;
                    case JsonToken.StartArray: SkipArray(reader); return;
                    case JsonToken.StartConstructor: SkipConstructor(reader); return;
                    case JsonToken.None:
                    case JsonToken.Comment:
                        break;
                    case JsonToken.Raw:
                    case JsonToken.Integer:
                    case JsonToken.Float:
                    case JsonToken.String:
                    case JsonToken.Boolean:
                    case JsonToken.Null:
                    case JsonToken.Undefined:
                    case JsonToken.Date:
                    case JsonToken.Bytes:
                        return;
                    default:
                        throw new FormatException($"Unexpected token {reader.TokenType}");
                }
            }
        }

        private void SkipConstructor(JsonReader reader)
        {
            // Reads one token and requires it to be EndConstructor, so only a constructor with no
            // arguments is accepted.
            if (!reader.Read()) { return; }
            if (reader.TokenType != JsonToken.EndConstructor) { throw new FormatException($"Unexpected token {reader.TokenType}"); }
        }

        private void SkipArray(JsonReader reader)
        {
            // reader.Skip() passes over a nested object or array element entirely, so the loop
            // only ever sees element starts or the closing EndArray.
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndArray) { break; }
                reader.Skip();
            }
        }

        private void SkipObject(JsonReader reader)
        {
            // Each property name has its value consumed by SkipValue, which handles nesting to any
            // depth. The method returns at the object's EndObject.
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.PropertyName:
                        SkipValue(reader, null);
                        break;
                    case JsonToken.EndObject:
                        return;
                    case JsonToken.Comment:
                        break;
                    default:
                        throw new FormatException($"Unexpected token {reader.TokenType}");
                }
            }
        }
        
        /// <summary>
        /// Matches by simple type name, so both generic IDictionary&lt;,&gt; and non-generic
        /// IDictionary count, whether as the type itself or as an implemented interface. For
        /// example, Dictionary&lt;string,int&gt; implements IDictionary`2 and returns true.
        /// </summary>
        private static bool IsDictionary(Type type)
        {
            if (type.Name == @"IDictionary`2" || type.Name == @"IDictionary") { return true; }
            if (type.GetTypeInfo().ImplementedInterfaces.FirstOrDefault(x => x.Name == @"IDictionary`2") != null) { return true; }
            if (type.GetTypeInfo().ImplementedInterfaces.FirstOrDefault(x => x.Name == @"IDictionary") != null) { return true; }

            return false;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The description is keyed by the runtime type of value, not the declared type. Value
            // must be non-null, since GetType is called on it.
            var serializeType = _cache.GetOrAdd(value.GetType(), t => SerializeTypeFactory.Instance.Create(t));

            if (serializeType.GetSerializeObject != null)
            {
                // The substitute object goes back through the serializer, so its own contract or
                // converter decides the output.
                var fake = serializeType.GetSerializeObject(value);
                serializer.Serialize(writer, fake);
                return;
            }

            writer.WriteStartObject();
            foreach (var property in serializeType.Properties)
            {
                var sprop = property.Value;
                // Write-only properties are left out of the output.
                if (!sprop.CanRead) { continue; }
                var propValue = sprop.GetValue(value);

                // The key is the serialize name, which may come from SerializeNameAttribute, so
                // ReadJson matches the same key when reading back.
                writer.WritePropertyName(property.Key);
                serializer.Serialize(writer, propValue);
            }
            writer.WriteEndObject();
        }
    }
}
