/*
 * Lets JsonValue nodes pass through object transformation unchanged: parsing casts the input to
 * JsonValue and building returns the node as given. Default is one shared instance.
 */
using System.Runtime.Serialization.Json;
using Obmevia.Common;

namespace Obmevia.Json
{
    internal sealed class JsonValueParser : IObjectParser
    {
        internal readonly static JsonValueParser Default = new JsonValueParser();

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return (JsonValue)o;
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return v;
        }
    }
}
