/*
 * A JSON string node holding its text as given.
 */
namespace Obmevia.Json
{
    public sealed class JsonString : JsonValue
    {
        public JsonString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override object DirectValue => Value;
    }
}
