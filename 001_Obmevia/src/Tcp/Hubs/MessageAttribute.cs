/*
 * Tags a message class with its numeric wire type id and, optionally, the reply or request type it
 * pairs with.
 */
using System;


namespace Obmevia.Tcp.Hubs
{
    [AttributeUsage(
		AttributeTargets.Class,
		AllowMultiple = false,
		Inherited = false)]
	public class MessageAttribute : Attribute
	{
		private readonly int _typeId;

		public MessageAttribute(int typeId)
		{
			_typeId = typeId;
		}

		public Type ExpectedReply { get; set; }
		public Type ForRequest { get; set; }

		public int TypeId => _typeId;
	}
}
