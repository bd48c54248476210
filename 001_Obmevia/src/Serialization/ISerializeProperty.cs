/*
 * One serializable property: its name and type, whether it can be read or written, and getting or
 * setting its value on a target object.
 */
using System;
using Obmevia.Coding;
using Obmevia.Text;

namespace Obmevia.Serialization
{
	public interface ISerializeProperty
	{
		string Name { get; }

		bool CanRead { get; }

		bool CanWrite { get; }

		Type PropertyType { get; }
        
		object GetValue(object target);

		void SetValue(object target, object value);
	}
}
