/*
 * Shared stateless instance that hands each type to SerializeType.FromType. Caching of the results
 * is left to callers such as the converter.
 */
using System;

namespace Obmevia.Serialization
{
    public sealed class SerializeTypeFactory : ISerializeTypeFactory
    {
        public static readonly SerializeTypeFactory Instance = new SerializeTypeFactory();

        private SerializeTypeFactory()
        {
        }

        public ISerializeType Create(Type type)
        {
            return SerializeType.FromType(type);
        }
    }
}
