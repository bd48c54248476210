/*
 * Marks a static method supplying the substitute object written instead.
 */
using System;

namespace Obmevia.Serialization
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class SerializeFakeAttribute : Attribute
    {
    }
}
