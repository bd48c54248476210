using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obmevia.Reflection
{
    public static class TypeExtensions
    {
        /// <summary>
        /// The type itself, then each base type up the chain: most-derived first.
        /// </summary>
        internal static IEnumerable<TypeInfo> SelfAndBaseTypes(this Type type)
        {
            for (var current = type; current != null; current = current.GetTypeInfo().BaseType)
            {
                yield return current.GetTypeInfo();
            }
        }

        /// <summary>
        /// Declared properties of the type and its base types, public and non-public; a name
        /// already given by a more-derived type is not repeated.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetAllProperties(this TypeInfo type, MemberInfoTypes types)
        {
            var names = new HashSet<string>();
            foreach (var property in type.AsType().SelfAndBaseTypes().SelectMany(x => x.DeclaredProperties))
            {
                if (IsOfTypes(property.GetMethod ?? property.SetMethod, types) && names.Add(property.Name))
                    yield return property;
            }
        }

        /// <summary>
        /// Declared methods of the type and its base types, public and non-public; a method
        /// overriding one already given by a more-derived type is not repeated.
        /// </summary>
        public static IEnumerable<MethodInfo> GetAllMethods(this TypeInfo type, MemberInfoTypes types)
        {
            var definitions = new HashSet<Tuple<Module, int>>();
            foreach (var method in type.AsType().SelfAndBaseTypes().SelectMany(x => x.DeclaredMethods))
            {
                var definition = method.GetBaseDefinition();
                if (IsOfTypes(method, types) && definitions.Add(Tuple.Create(definition.Module, definition.MetadataToken)))
                    yield return method;
            }
        }

        private static bool IsOfTypes(MethodBase method, MemberInfoTypes types) =>
            types.HasFlag(method.IsStatic ? MemberInfoTypes.Static : MemberInfoTypes.Instance);

        /// <summary>
        /// A value type's default instance, else null.
        /// </summary>
        public static object GetDefaultValue(this Type type) => type.GetTypeInfo().IsValueType ? Activator.CreateInstance(type) : null;

        /// <summary>
        /// Whether the type or one of its base classes is built from the generic class definition.
        /// </summary>
        public static bool HasGenericClassDefination(this Type type, Type genericDefinition, out Type[] typeArguments)
        {
            var match = type.SelfAndBaseTypes().FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == genericDefinition);
            typeArguments = match?.GenericTypeArguments;
            return match != null;
        }

        /// <summary>
        /// The number of base-type steps up to the root: 0 for object, 1 for a class deriving from it.
        /// </summary>
        public static int InheritDepth(this Type type) => type.SelfAndBaseTypes().Count() - 1;
    }
}
