/*
 * Byte-level contracts: a serializer that turns objects into bytes and back for a given Type, and
 * a received request whose raw bytes can be answered through SendReply.
 */
using System;

namespace Obmevia.Tcp.Messaging
{
	public interface IObjectSerializer
	{
		byte[] BytesFromObject(object o, Type type);

		object ObjectFromBytes(Byte[] data, Type type);
	}

	public interface IRecievedRequest
	{
		byte[] Request { get; }

		System.Threading.Tasks.Task SendReply(byte[] reply);
	}

}
