/*
 * A singleton JSON null literal; its DirectValue is null.
 */
namespace Obmevia.Json
{
    public sealed class JsonNull : JsonValue
    {
        public static readonly JsonNull Instance = new JsonNull();

        private JsonNull()
        {
        }

        public override object DirectValue => null;
    }
}
