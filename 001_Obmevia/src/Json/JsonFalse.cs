/*
 * A singleton JSON false literal; its DirectValue is the boolean false.
 */
namespace Obmevia.Json
{
    public sealed class JsonFalse : JsonValue
    {
        public static readonly JsonFalse Instance = new JsonFalse();

        private JsonFalse()
        {
        }

        public override object DirectValue => false;
    }
}
