/*
 * A JSON array node that keeps its elements in insertion order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obmevia.Json
{
    public sealed class JsonArray : JsonValue
    {
        private readonly List<JsonValue> _elements;

        public JsonArray()
        {
            _elements = new List<JsonValue>();
        }

        public JsonArray(IEnumerable<JsonValue> elements)
        {
            // Copies the given elements into its own list.
            _elements = new List<JsonValue>(elements);
        }

        public ReadOnlyCollection<JsonValue> Elements => _elements.AsReadOnly();

        public int Count => _elements.Count;

        public void Add(JsonValue value)
        {
            _elements.Add(value);
        }

        /// <summary>
        /// DirectValue is a read-only view over the live element list.
        /// </summary>
        public override object DirectValue => Elements;
    }
}
