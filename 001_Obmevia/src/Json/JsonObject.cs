using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obmevia.Json
{
    /// <summary>
    /// Keeps its members in insertion order; member names are unique.
    /// </summary>
    public sealed class JsonObject : JsonValue
    {
        private readonly List<JsonPair> _members = new List<JsonPair>();
        private readonly Dictionary<string, JsonValue> _index = new Dictionary<string, JsonValue>();

        public JsonObject()
        {
        }

        public JsonObject(IEnumerable<JsonPair> members)
        {
            foreach (var member in members)
            {
                Add(member.Key, member.Value);
            }
        }

        public ReadOnlyCollection<JsonPair> Members => _members.AsReadOnly();

        public int Count => _members.Count;

        /// <summary>
        /// A name already present throws ArgumentException.
        /// </summary>
        public void Add(string name, JsonValue value)
        {
            _index.Add(name, value);
            _members.Add(new JsonPair(name, value));
        }

        /// <summary>
        /// The value of the member with exactly this name, or null when there is none.
        /// </summary>
        public JsonValue Member(string name) => _index.TryGetValue(name, out var value) ? value : null;

        public override object DirectValue => Members;
    }
}
