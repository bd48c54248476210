/*
 * Immutable key and value of one JSON object member; ToString prints the key unquoted, then the
 * value as compact JSON text.
 */
namespace Obmevia.Json
{
    public sealed class JsonPair
    {
        public JsonPair(string key, JsonValue value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; private set; }
        public JsonValue Value { get; private set; }

        public override string ToString()
        {
            return $"{Key}: {Value}";
        }
    }
}
