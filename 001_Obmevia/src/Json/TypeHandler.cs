/*
 * Wraps an ISerializeType and exposes its optional hooks: a surrogate used in place of the object
 * when serializing, a builder that constructs an instance from JSON arguments, and a parameterless
 * creator. For the builder, JSON object members are matched to parameters by name, ignoring case,
 * and a caller-supplied callback converts each JsonValue to its parameter type. Whether the single
 * parameter is a dictionary is worked out once in the constructor.
 */
using System;
using Obmevia.Collections;
using System.Reflection;
using System.Collections.Generic;
using Obmevia.Serialization;
using Obmevia.Reflection;
using System.Linq;

namespace Obmevia.Json
{
    /// <summary>
    /// 类型的处理对象
    /// </summary>
    public class TypeHandler
    {
        private readonly ISerializeType _type;
        /// <summary>
        /// True when the builder takes exactly one dictionary-like parameter; such a parameter
        /// receives the whole JSON object instead of one member.
        /// </summary>
        private readonly bool _singleDictionaryParameter;

        /// <summary>
        /// 构造方法
        /// </summary>
        public TypeHandler(ISerializeType type)
        {
            _type = type;
            _singleDictionaryParameter = IsSingleDictionary();
        }

        public Dictionary<string, ISerializeProperty> Properties => _type.Properties;

        /// <summary>
        /// 尝试前置转换对象
        /// </summary>
        public bool TryGetSerializeFake(object obj, out object result)
        {
            result = null;
            // With no hook this returns false and leaves result null; with a hook it returns true
            // even if the hook itself returns null.
            if (_type.GetSerializeObject == null)
                return false;

            result = _type.GetSerializeObject(obj);
            return true;
        }

        /// <summary>
        /// 尝试构造对象
        /// </summary>
        public bool TryBuildInstance(JsonValue value, Func<JsonValue, Type, object> build, out object result)
        {
            result = null;
            if (_type.BuildObject == null)
                return false;

            // Arguments are built before the builder is called, so conversion errors surface from
            // the build callback rather than from the builder.
            var args = MakeBuildArguments(value, build);
            result = _type.BuildObject(args);
            return true;
        }

        private object[] MakeBuildArguments(JsonValue value, Func<JsonValue, Type, object> build)
        {
            var parameters = _type.BuildParameters;
            if (parameters == null || parameters.Count == 0)
                return new object[0];

            var obj = value as JsonObject;
            // Several parameters can only be filled from a JSON object, so any other node throws
            // InvalidOperationException.
            if (parameters.Count > 1)
            {
                if (obj == null)
                    throw new InvalidOperationException("Not enough arguments.");
                return MakeBuildArguments(obj, build);
            }

            // For one parameter "id", {"Id":5} passes 5 to the callback; if no member matches, the
            // whole object is passed instead.
            if (obj != null && !_singleDictionaryParameter)
            {
                var jp = ExtractArgument(obj, parameters.Keys.First());
                if (jp != null)
                    value = jp.Value;
            }
            object arg = build(value, parameters[0].ParameterType);
            return new[] { arg };
        }

        private object[] MakeBuildArguments(JsonObject obj, Func<JsonValue, Type, object> build)
        {
            var parameters = _type.BuildParameters;
            var args = new object[parameters.Count];
            int i = 0;
            // Arguments follow the order of parameters.Keys; a missing member gets the default
            // value of its parameter type.
            foreach (string name in parameters.Keys)
            {
                JsonPair jp = ExtractArgument(obj, name);
                if (jp == null)
                    args[i++] = parameters[name].ParameterType.GetDefaultValue();
                else
                    args[i++] = build(jp.Value, parameters[name].ParameterType);
            }

            return args;
        }

        private static JsonPair ExtractArgument(JsonObject obj, string parameterName)
        {
            // SingleOrDefault throws InvalidOperationException when two members match ignoring
            // case, such as "id" and "Id".
            return obj.Members.SingleOrDefault(x => x.Key.Equals(parameterName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 尝试创建对象
        /// </summary>
        public object TryCreateInstance()
        {
            return _type.CreateInstance?.Invoke();
        }

        private bool IsSingleDictionary()
        {
            var parameters = _type.BuildParameters;
            return parameters != null && parameters.Count == 1 && IsDictionary(parameters[0].ParameterType);
        }

        private static bool IsDictionary(Type type)
        {
            // Matching is by type name only, so any type named IDictionary or IDictionary`2, or
            // implementing an interface with either name, counts whatever its namespace.
            return type.Name == "IDictionary`2" || type.Name == "IDictionary"
                || type.GetTypeInfo().ImplementedInterfaces.FirstOrDefault(x => x.Name == "IDictionary`2") != null
                || type.GetTypeInfo().ImplementedInterfaces.FirstOrDefault(x => x.Name == "IDictionary") != null;
        }
    }
}
