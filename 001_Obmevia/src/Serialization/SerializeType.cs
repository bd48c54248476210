/*
 * Describes, from reflection, how a type is read and written. It holds a name-keyed map of
 * properties, an optional substitute method, and either a parameterless creation delegate or a
 * build delegate with ordered, named parameters. FromType chooses the members: a substitute
 * method, a tagged or parameterless constructor, and a tagged static method. The static method is
 * considered only when the chosen constructor takes no parameters. The private constructor turns
 * the chosen members into delegates through MemberDelegator, and the converter reads them through
 * the public properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obmevia.Collections;
using Obmevia.Reflection;

namespace Obmevia.Serialization
{
    public sealed class SerializeType : ISerializeType
    {
        private readonly Dictionary<string, ISerializeProperty> _properties;
        private readonly OrderedDictionary<string, ParameterInfo> _buildParameters;
        /// <summary>
        /// Set from a constructor with parameters or from a static build method. The converter
        /// prefers it over CreateInstance.
        /// </summary>
        private readonly Func<object[], object> _buildObject;
        /// <summary>
        /// Set only when the chosen constructor has no parameters.
        /// </summary>
        private readonly Func<object> _createInstance;
        private readonly Func<object, object> _getSerializeObject;


        private SerializeType(Dictionary<string, ISerializeProperty> properties,
            MethodInfo objectFakeMethod, ConstructorInfo constructor, MethodInfo buildMethod,
            OrderedDictionary<string, ParameterInfo> buildParameters)
        {
            _properties = properties;
            _buildParameters = buildParameters;

            if (objectFakeMethod != null)
            {
                var func = MemberDelegator.CreateFunc(objectFakeMethod);
                // The substitute method is static, so the target is null and the value is its
                // single argument.
                _getSerializeObject = o => func(null, new object[] { o });
            }

            if (constructor != null)
            {
                var func = MemberDelegator.CreateFunc(constructor);

                if (constructor.GetParameters().Length != 0)
                {
                    _buildObject = parameters => func(null, parameters);
                }
                else
                {
                    // A parameterless constructor is invoked with a null argument list.
                    _createInstance = () => func(null, null);
                }
            }

            if (buildMethod != null)
            {
                var func = MemberDelegator.CreateFunc(buildMethod);

                // Assigned after the constructor block. With a parameterless constructor plus a
                // tagged static method, both delegates exist, and the converter uses this one
                // because it checks BuildObject first.
                _buildObject = parameters => func(null, parameters);
            }
        }

        public Dictionary<string, ISerializeProperty> Properties => _properties;

        public Func<object, object> GetSerializeObject => _getSerializeObject;

        public Func<object[], object> BuildObject => _buildObject;

        public Func<object> CreateInstance => _createInstance;

        public OrderedDictionary<string, ParameterInfo> BuildParameters => _buildParameters;

        public static ISerializeType FromType(Type type)
        {
            var objectFakeMethod = PopulateObjectFakeMethod(type);
            var constructor = PopulateConstructor(type);
            // A constructor with parameters rules out the static method. For example, a tagged
            // Foo(int a) is used even if a static tagged Create also exists. A parameterless or
            // absent constructor lets the static method be looked up.
            var buildMethod = constructor != null && constructor.GetParameters().Length > 0 ? null : PopulateCreateMethod(type);
            // Parameters come from the chosen builder. A parameterless constructor yields an empty
            // map, and no builder at all yields null.
            var buildParameters = buildMethod != null ? PopulateParameters(buildMethod) : PopulateParameters(constructor);
            return new SerializeType(PopulateProperties(type), objectFakeMethod, constructor, buildMethod, buildParameters);
        }
        

        /// <summary>
        /// Considers only static methods declared on the type itself that carry
        /// SerializeFakeAttribute. FirstOrDefault keeps several tagged methods from throwing.
        /// </summary>
        private static MethodInfo PopulateObjectFakeMethod(Type type)
        {
            return type.GetTypeInfo().DeclaredMethods
                .Where(x => x.IsStatic)
                .Select(x => new { method = x, attribute = x.CustomAttributes.SingleOrDefault(ad => ad.AttributeType == typeof(SerializeFakeAttribute)) })
                .Where(x => x.attribute != null)
                .Select(x => x.method)
                .OrderByDescending(x => x.DeclaringType.InheritDepth())
                .FirstOrDefault();
        }

        /// <summary>
        /// A constructor tagged with SerializeConstructorAttribute wins, otherwise the
        /// parameterless one is used. SingleOrDefault throws if more than one constructor is
        /// tagged.
        /// </summary>
        private static ConstructorInfo PopulateConstructor(Type type)
        {
            var tagged = type.GetTypeInfo().DeclaredConstructors
                .Where(x => !x.IsStatic)
                .Select(x => new { method = x, attribute = x.CustomAttributes.SingleOrDefault(ad => ad.AttributeType == typeof(SerializeConstructorAttribute)) }).ToList();

            var taggedConstructor = tagged.Where(x => x.attribute != null).Select(x => x.method).SingleOrDefault();
            if (taggedConstructor != null)
            {
                return taggedConstructor;
            }

            return tagged.Select(x => x.method).SingleOrDefault(x => x.GetParameters().Length == 0);
        }

        /// <summary>
        /// Returns the static method tagged SerializeConstructorAttribute, and throws if several
        /// are tagged.
        /// </summary>
        private static MethodInfo PopulateCreateMethod(Type type)
        {
            return type.GetTypeInfo().DeclaredMethods
                .Where(x => x.IsStatic)
                .Select(x => new { method = x, attribute = x.CustomAttributes.SingleOrDefault(ad => ad.AttributeType == typeof(SerializeConstructorAttribute)) })
                .Where(x => x.attribute != null)
                .Select(x => x.method)
                .SingleOrDefault();
        }

        /// <summary>
        /// Keeps declaration order so the positional argument array lines up with the method
        /// signature. A parameter's key is its SerializeNameAttribute name when present, otherwise
        /// its declared name.
        /// </summary>
        private static OrderedDictionary<string, ParameterInfo> PopulateParameters(MethodBase method)
        {
            if (method == null)
            {
                return null;
            }

            return method.GetParameters()
                .Select(x => new
                {
                    parameter = x,
                    attribute = x.GetCustomAttributes(typeof(SerializeNameAttribute), false).Cast<SerializeNameAttribute>().SingleOrDefault(),
                })
                .Select(x => new
                {
                    parameter = x.parameter,
                    name = x.attribute == null ? x.parameter.Name : x.attribute.GetSerializeName(x.parameter.Name),
                })
                .ToOrderedDictionary(x => x.name, x => x.parameter);
        }

        private static Dictionary<string, ISerializeProperty> PopulateProperties(Type type)
        {
            // Compiler-generated declaring types, such as anonymous types, expose read-only
            // properties, so these are accepted without a setter.
            Func<Type, bool> isAnoymouseType = t => t.GetTypeInfo().CustomAttributes.Any(x => x.AttributeType == typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute));
            // Keeps readable, non-indexed, non-ignored properties that are not delegate-typed, and
            // requires a setter except on compiler-generated types.
            var props = type.GetTypeInfo().GetAllProperties(MemberInfoTypes.Instance)
                                            .Where(x => x.CanRead && (x.CanWrite || isAnoymouseType(x.DeclaringType)))
                                            .Where(x => x.GetIndexParameters().Length == 0)
                                            .Where(x => !x.IsDefined(typeof(SerializeIgnoreAttribute), false))
                                            .Where(x => !typeof(Delegate).GetTypeInfo().IsAssignableFrom(x.PropertyType.GetTypeInfo()));

            var properties = new Dictionary<string, ISerializeProperty>();
            // Each property's declaring type is searched once for its hook method, so inherited
            // properties use the hook of the type that declares them.
            var methodCache = new Dictionary<Type, MethodInfo>();
            foreach (var propertyInfo in props)
            {
                MethodInfo propertyFakeMethod;
                var declaringType = propertyInfo.DeclaringType;
                if (!methodCache.TryGetValue(declaringType, out propertyFakeMethod))
                {
                    propertyFakeMethod = PopulatePropertyFakeMethod(declaringType);
                    methodCache[declaringType] = propertyFakeMethod;
                }

                // The hook is used only when the declaring type or the property carries
                // SerializePropertyAttribute. A null result from the hook drops the property.
                if (propertyFakeMethod != null && (declaringType.GetTypeInfo().IsDefined(typeof(SerializePropertyAttribute), false) || propertyInfo.IsDefined(typeof(SerializePropertyAttribute), false)))
                {
                    var property = (ISerializeProperty)propertyFakeMethod.Invoke(null, new object[] { propertyInfo });
                    if (property != null)
                    {
                        properties[property.Name] = property;
                    }
                }
                else
                {
                    // A name attribute on the property takes precedence over one on the declaring
                    // type, which is looked up with inheritance.
                    var attribute = propertyInfo.GetCustomAttributes(typeof(SerializeNameAttribute), false).Cast<SerializeNameAttribute>().SingleOrDefault() ?? declaringType.GetTypeInfo().GetCustomAttributes(typeof(SerializeNameAttribute), true).Cast<SerializeNameAttribute>().SingleOrDefault();
                    var name = attribute == null ? propertyInfo.Name : attribute.GetSerializeName(propertyInfo.Name);
                    // Properties that map to the same name overwrite each other, and the later one
                    // in enumeration order stays.
                    properties[name] = new SerializeProperty(name, propertyInfo);
                }
            }
            return properties;
        }

        /// <summary>
        /// Finds the single static method on the type tagged SerializePropertyAttribute, and throws
        /// if several are tagged.
        /// </summary>
        private static MethodInfo PopulatePropertyFakeMethod(Type type)
        {
            return type.GetTypeInfo().DeclaredMethods
                .Where(x => x.IsStatic)
                .Select(x => new { method = x, attribute = x.GetCustomAttributes(typeof(SerializePropertyAttribute), false).Cast<SerializePropertyAttribute>().SingleOrDefault() })
                .Where(x => x.attribute != null)
                .Select(x => x.method)
                .SingleOrDefault();
        }
    }
}
