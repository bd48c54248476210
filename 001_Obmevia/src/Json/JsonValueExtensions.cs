/*
 * Looks up values inside a JsonObject by one key or by a path of nested keys, returning
 * DirectValue instead of the JsonValue node.
 */
using System.Linq;

namespace Obmevia.Json
{
    public static class JsonValueExtensions
    {
        /// <summary>
        /// Keys are compared with case-sensitive ordinal ==. A missing key or a null obj gives
        /// null, and SingleOrDefault throws if the key occurs more than once. A call with a single
        /// key string binds to this overload rather than the params one.
        /// </summary>
        public static object GetValue(this JsonObject obj, string key)
        {
            if (obj == null)
                return null;

            return obj.Members
                .Where(x => x.Key == key)
                .Select(x => x.Value.DirectValue)
                .SingleOrDefault();
        }

        /// <summary>
        /// For the path a, b it enters member a and then that member's b; if a step lands on a
        /// missing member or a non-object, the result is null. An empty path returns obj's own
        /// DirectValue.
        /// </summary>
        public static object GetValue(this JsonObject obj, params string[] path)
        {
            JsonValue value = obj;
            foreach (var key in path)
            {
                if (value is JsonObject o)
                    value = o.Members.Where(x => x.Key == key).Select(x => x.Value).SingleOrDefault();
                else
                    return null;
            }

            return value?.DirectValue;
        }
    }
}
