/*
 * Excludes a property from the members that are read and written.
 */
using System;

namespace Obmevia.Serialization
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class SerializeIgnoreAttribute: Attribute
    {
    }
}
