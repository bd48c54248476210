/*
 * A JSON number node holding its value as a double.
 */
namespace Obmevia.Json
{
    public sealed class JsonNumber : JsonValue
    {
        public JsonNumber(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public override object DirectValue => Value;
    }
}
