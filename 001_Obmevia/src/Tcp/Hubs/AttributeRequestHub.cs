/*
 * Registers request and reply type pairs on the request hub by reading MessageAttribute from both
 * types, checking that the two attributes agree with each other, and then passing both type ids
 * and a handler to the base Register. Sendable registrations pass a null handler. Receivable
 * registrations pass either a synchronous handler or a Task-returning handler, and each handler
 * kind goes to its own TryRegister overload. SendRequest registers a pair on first use when the
 * registry holds no non-passive entry for the request's runtime type, and then hands off to the
 * base send.
 */
using Obmevia.Tcp.Messaging;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Obmevia.Tcp.Hubs
{
    public class AttributeRequestHub<TSession>: BasicRequestHub<TSession>
		where TSession: NetworkSession
	{
		public AttributeRequestHub(IObjectSerializer serializer, ILoggerFactory loggerFactory) : base(serializer, loggerFactory)
		{
		}

        /// <summary>
        /// The null is cast to the synchronous delegate type so that the compiler can pick one
        /// TryRegister overload.
        /// </summary>
        public void RegisterSendableRequest<TRequest, TReply>()
		{
			TryRegister<TRequest, TReply>((Func<TRequest, TSession, TReply>)null);
		}

		public void RegisterRecieveableRequest<TRequest, TReply>(Func<TRequest, TSession, TReply> handleRequest)
		{
			TryRegister(handleRequest);
		}

		public void RegisterRecieveableRequest<TRequest, TReply>(Func<TRequest, TSession, Task<TReply>> handleRequest)
		{
			TryRegister(handleRequest);
		}


		protected internal override async Task<TReply> SendRequest<TRequest, TReply>(TSession session, TRequest request, TimeSpan timeout)
		{
			var outType = request.GetType();

			// The lookup matches on the runtime type of request, while registration keys on
			// typeof(TRequest).
			var existing = _registry.FirstOrDefault(x => (!x.IsPassive && x.Request.Type == outType));

			if (existing == null)
			{
				TryRegister<TRequest, TReply>((Func<TRequest, TSession, TReply>)null);
			}

			return await base.SendRequest<TRequest, TReply>(session, request, timeout).ConfigureAwait(false);
		}

		
		/// <summary>
		/// Throws LocalProtocolException when either type lacks the attribute. A null ExpectedReply
		/// or ForRequest skips that check, and a non-null one must equal the other type exactly.
		/// Because inherit is false, a subclass of an attributed class is rejected unless it
		/// carries its own attribute.
		/// </summary>
		private void TryRegister<TRequest, TReply>(Func<TRequest, TSession, TReply> handleRequest)
		{
			var requestType = typeof(TRequest);

			var reqAttr = (MessageAttribute)typeof(TRequest).GetTypeInfo().GetCustomAttribute(typeof(MessageAttribute), false);

			if (reqAttr == null)
				throw new LocalProtocolException("Request type " + requestType.FullName + " does not have MessageAttribute defined.");


			if (reqAttr.ExpectedReply != null && reqAttr.ExpectedReply != typeof(TReply))
			{
				throw new LocalProtocolException($"TReply does not match MessageAttribute.ExpectedReply for request type {requestType}.");
			}


			var replyAttr = (MessageAttribute)typeof(TReply).GetTypeInfo().GetCustomAttribute(typeof(MessageAttribute), false);

			if (replyAttr == null)
				throw new LocalProtocolException("Reply type " + typeof(TReply).FullName + " does not have MessageAttribute defined.");


			if (replyAttr.ForRequest != null && replyAttr.ForRequest != typeof(TRequest))
			{
				throw new LocalProtocolException($"TRequest does not match MessageAttribute.ForRequest for reply type {typeof(TReply)}.");
			}


			Register(reqAttr.TypeId, replyAttr.TypeId, handleRequest);
		}


		/// <summary>
		/// Runs the same four checks as the synchronous overload, for handlers that return
		/// Task&lt;TReply&gt;.
		/// </summary>
		private void TryRegister<TRequest, TReply>(Func<TRequest, TSession, Task<TReply>> handleRequest)
		{
			var requestType = typeof(TRequest);

			var reqAttr = (MessageAttribute)typeof(TRequest).GetTypeInfo().GetCustomAttribute(typeof(MessageAttribute), false);

			if (reqAttr == null)
				throw new LocalProtocolException("Request type " + requestType.FullName + " does not have MessageAttribute defined.");


			if (reqAttr.ExpectedReply != null && reqAttr.ExpectedReply != typeof(TReply))
			{
				throw new LocalProtocolException($"TReply does not match MessageAttribute.ExpectedReply for request type {requestType}.");
			}


			var replyAttr = (MessageAttribute)typeof(TReply).GetTypeInfo().GetCustomAttribute(typeof(MessageAttribute), false);

			if (replyAttr == null)
				throw new LocalProtocolException("Reply type " + typeof(TReply).FullName + " does not have MessageAttribute defined.");


			if (replyAttr.ForRequest != null && replyAttr.ForRequest != typeof(TRequest))
			{
				throw new LocalProtocolException($"TRequest does not match MessageAttribute.ForRequest for reply type {typeof(TReply)}.");
			}


			Register(reqAttr.TypeId, replyAttr.TypeId, handleRequest);
		}

	}

}
