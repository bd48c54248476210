/*
 * Serialization view of a type: its properties by name, a function that gives the object to
 * serialize, a parameterless factory, and a builder taking an argument array together with ordered
 * parameter info.
 */
using System;
using System.Reflection;
using Obmevia.Collections;

namespace Obmevia.Serialization
{
	public interface ISerializeType
	{
		System.Collections.Generic.Dictionary<string, ISerializeProperty> Properties { get; }

		Func<Object, Object> GetSerializeObject { get; }

		Func<Object[], Object> BuildObject { get; }

		OrderedDictionary<string, ParameterInfo> BuildParameters { get; }

		Func<Object> CreateInstance { get; }
	}
}
