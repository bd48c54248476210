/*
 * A singleton JSON true literal; its DirectValue is true.
 */
namespace Obmevia.Json
{
    public sealed class JsonTrue : JsonValue
    {
        public static readonly JsonTrue Instance = new JsonTrue();

        private JsonTrue()
        {
        }

        public override object DirectValue => true;
    }
}
