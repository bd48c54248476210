/*
 * Converts objects to and from JsonValue. Each method receives a callback of the matching delegate
 * type, which it can call for nested values.
 */
using System;

namespace Obmevia.Json
{
	public delegate JsonValue ParseObject(object obj);

	public delegate object BuildObject(JsonValue data, Type type);

	public interface IObjectParser
	{
		JsonValue ParseObject(object o, ParseObject parse);

		object BuildObject(JsonValue v, BuildObject build);
	}
}
