/*
 * Produces the ISerializeType description for a given Type.
 */
using Obmevia.Collections;
using System;

namespace Obmevia.Serialization
{
	public interface ISerializeTypeFactory
	{
		ISerializeType Create(Type type);
	}
}
