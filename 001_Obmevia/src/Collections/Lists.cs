/*
 * Factories for an empty List<T>; CreateByPrototype infers T from a sample value that it otherwise
 * ignores.
 */
using System.Collections.Generic;

namespace Obmevia.Collections
{
    public static class Lists
    {
        public static List<T> Create<T>() => new List<T>();

        public static List<T> CreateByPrototype<T>(T value)
        {
            Compiler.Ignore(value);
            return new List<T>();
        }
    }
}
