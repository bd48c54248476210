/*
 * Marks the constructor or static method that builds instances when reading.
 */
using System;

namespace Obmevia.Serialization
{
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class SerializeConstructorAttribute : Attribute
    {
    }
}
