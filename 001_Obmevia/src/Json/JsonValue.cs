/*
 * Base of the JSON value tree; its static factories build nodes, with Null, True and False handing
 * out the shared Instance of their types while Number, String, Array and Object create new nodes.
 */
using System;
using System.Collections.Generic;
using Obmevia.Json;

namespace Obmevia.Json
{
    public abstract class JsonValue
    {
        public static JsonNull Null() { return JsonNull.Instance; }
        public static JsonTrue True() { return JsonTrue.Instance; }
        public static JsonFalse False() { return JsonFalse.Instance; }
        public static JsonNumber Number(double value) { return new JsonNumber(value); }
        public static JsonString String(string value) { return new JsonString(value); }
        /// <summary>
        /// A null sequence becomes a new empty list, so Array() and Object() give empty containers
        /// instead of holding null.
        /// </summary>
        public static JsonArray Array(IEnumerable<JsonValue> elements = null) { return new JsonArray(elements ?? new List<JsonValue>()); }
        public static JsonObject Object(IEnumerable<JsonPair> members=null) { return new JsonObject(members ?? new List<JsonPair>()); }

        /// <summary>
        /// Each subclass exposes its payload as a plain CLR object; this is what
        /// JsonValueExtensions.GetValue returns.
        /// </summary>
        public abstract object DirectValue { get; }

        /// <summary>
        /// The value as compact JSON text.
        /// </summary>
        public override string ToString() => StringJsonTransformer.ToString(this);
    }
}
