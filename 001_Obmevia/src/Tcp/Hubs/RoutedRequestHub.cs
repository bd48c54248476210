/*
 * Routes requests addressed by a string path to handler methods found by reflection, carrying
 * arguments and results as UTF-8 JSON. Register scans a handler type and stores one RoutedAction
 * per action method under "prefix/MethodName" in a plain dictionary that HandleRequest reads.
 * SendRequest packs the route and JSON body into one frame and awaits the session's reply bytes.
 * HandleRequest reads one frame, creates a fresh handler, binds JSON members to method parameters,
 * unwraps Task results and sends the serialized reply back.
 */
using Obmevia.Collections;
using Obmevia.Json;
using Obmevia.Reflection;
using Obmevia.Tcp.Hubs;
using Obmevia.Tcp.Messaging;
using Obmevia.Tcp.Application;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Linq;

namespace Obmevia.Tcp.Hubs
{
	/// <summary>
	/// 带路由的请求通道
	/// </summary>
	/// <typeparam name="TSession">连接会话类型</typeparam>
	public class RoutedRequestHub<TSession> where TSession : NetworkSession
	{
		private readonly ObjectJsonTransformer _transformer;
		protected readonly ILogger _log;
		/// <summary>
		/// Handler types must be assignable to this type; it is also the default base type for
		/// assembly scans.
		/// </summary>
		private static readonly TypeInfo _defaultHandlerType = typeof(RoutedRequestHandler<TSession>).GetTypeInfo();
		/// <summary>
		/// Keyed by full route; registering a route that already exists makes Dictionary.Add throw.
		/// </summary>
		private readonly Dictionary<string, RoutedAction> _registry = new Dictionary<string, RoutedAction>();

		public RoutedRequestHub(ObjectJsonTransformer transformer, ILoggerFactory loggerFactory)
		{
			_transformer = transformer;
			_log = loggerFactory.CreateLogger(GetType());
		}

		/// <summary>
		/// 注册请求处理器
		/// </summary>
		/// <typeparam name="THandler">请求处理器类型</typeparam>
		/// <param name="path">路由前缀，如果为空则使用<paramref name="THandler"/>的名称</param>
		public void Register<THandler>(string path = null) where THandler : RoutedRequestHandler<TSession>
		{
			Register(typeof(THandler), path);
		}

		public void Register(Type handlerType, string path = null)
		{
			if (handlerType == null) { throw new ArgumentNullException(nameof(handlerType)); }

			var handlerTypeInfo = handlerType.GetTypeInfo();
			if (!_defaultHandlerType.IsAssignableFrom(handlerTypeInfo))
				throw new LocalProtocolException("handlerType should derive from RoutedRequestHandler.");
			// The default prefix strips a trailing "Handler", so OrderHandler gives routes such as
			// Order/Get; a type named just Handler gets an empty prefix and routes such as /Get.
			path = path ?? (handlerTypeInfo.Name.EndsWith("Handler") ? handlerTypeInfo.Name.Substring(0, handlerTypeInfo.Name.Length - "Handler".Length) : handlerTypeInfo.Name);

			_log.LogTrace(1, "Registering action handler, type={typeName}", handlerTypeInfo.Name);

			// Only public, non-abstract, non-generic, non-special-name methods that return a value
			// and are not declared on object become actions.
			var methods = handlerTypeInfo.GetAllMethods(MemberInfoTypes.Instance)
				.Where(x => x.IsPublic)
				.Where(x => !x.IsAbstract)
				.Where(x => !x.IsGenericMethod)
				.Where(x => !x.IsSpecialName)
				.Where(x => x.DeclaringType != typeof(object))
				.Where(x => x.ReturnType != typeof(void)); //模仿ASP.NET，用void作为返回类型的被视作非Action方法
			var actions = new List<RoutedAction>();
			foreach (var method in methods)
			{
				// Methods are matched by name only. A repeated name is skipped when the method's
				// declaring type is not the handler type, but throws when the handler type itself
				// declares it, so overloads on the handler are rejected.
				if (actions.Any(x => x.HandlerMethod.Name == method.Name))
				{
					if (method.DeclaringType != handlerType)
						continue; //基类中的同名方法可以删除，但是Hub类型本身不能有重名的方法

					throw new LocalProtocolException($"Method {handlerType.Name}.{method.Name}() has overloads, which is not allowed.");
				}

				// Needs a parameterless instance constructor, public or not; First throws
				// InvalidOperationException if there is none.
				var ctor = handlerTypeInfo.DeclaredConstructors.First(x => !x.IsStatic && x.GetParameters().Length == 0);
				var handlerCtor = MemberDelegator.CreateFunc(ctor);
				var action = new RoutedAction()
				{
					HandlerMethod = method,
					HandlerType = handlerTypeInfo,
					Path = path + "/" + method.Name,
					Handle = MemberDelegator.CreateFunc(method),
					CreateHandler = () => handlerCtor(null, Array.Empty<object>())
				};

				actions.Add(action);
			}

			// Actions are added only after the whole type has been scanned, so an overload error
			// registers nothing. A route that already exists makes Add throw, leaving this type's
			// earlier actions registered.
			foreach (var action in actions)
			{
				_registry.Add(action.Path, action);

				_log.LogTrace(2, "Registered action, route = {route}, type={type}, method={method}",
					action.Path, action.HandlerType.Name, action.HandlerMethod.Name);
			}
		}

		/// <summary>
		/// 从指定的程序集中注册请求处理器
		/// </summary>
		/// <typeparam name="THandlerBase">需要注册的请求处理器的基类</typeparam>
		/// <param name="handlerAssembly">在程序集中注册</param>
		/// <param name="getPath">获取处理器的路由前缀</param>
		public void Register<THandlerBase>(Assembly handlerAssembly, Func<TypeInfo, string> getPath = null)
			where THandlerBase : FeedbackRequestHandler<TSession>
		{
			Register(handlerAssembly, typeof(THandlerBase), getPath);
		}

		/// <summary>
		/// 从指定的程序集中注册请求处理器
		/// </summary>
		/// <param name="handlerAssembly">在程序集中注册</param>
		/// <param name="handlerBaseType">需要注册的请求处理器的基类，默认为<see cref="RoutedRequestHandler{TSession}"/></param>
		/// <param name="getPath">获取处理器的路由前缀</param>
		public void Register(Assembly handlerAssembly, Type handlerBaseType = null, Func<TypeInfo, string> getPath = null)
		{
			if (handlerAssembly == null) { throw new ArgumentNullException(nameof(handlerAssembly)); }

			// A null getPath gives each type a null prefix, which falls back to the name-derived
			// default.
			getPath = getPath ?? (_ => null);
			var baseType = handlerBaseType ?? _defaultHandlerType;

			// Only exported, concrete, non-generic classes assignable to the base type are
			// registered, each with its own prefix.
			handlerAssembly
				.ExportedTypes.Select(x => x.GetTypeInfo())
				.Where(x => x.IsClass)
				.Where(x => !x.IsAbstract)
				.Where(x => !x.IsSpecialName)
				.Where(x => !x.IsGenericType)
				.Where(x => baseType.IsAssignableFrom(x))
				.ForEach(x => Register(x.AsType(), getPath(x)));
		}

		#region 发送与接收校验

		/// <summary>
		/// 发起请求
		/// </summary>
		/// <param name="route">请求路由</param>
		/// <param name="request">请求对象</param>
		internal async Task<TReply> SendRequest<TReply>(string route, object request, TimeSpan timeout, TSession session)
		{
			if (route == null) { throw new ArgumentNullException(nameof(route)); }

			var requestBody = SerializeRequest(request, route);

			var routeBytes = Encoding.UTF8.GetBytes(route);
			// Frame layout is a 4-byte route length from NetworkBytes.FromInt32, then the UTF-8
			// route, then the JSON body. For example, route "Order/Get" (9 bytes) with body {} (2
			// bytes) gives 15 bytes, with the body at offset 13.
			var requestBytes = new byte[4 + routeBytes.Length + requestBody.Length];
			NetworkBytes.FromInt32(routeBytes.Length).CopyTo(requestBytes, 0);
			routeBytes.CopyTo(requestBytes, 4);
			requestBody.CopyTo(requestBytes, 4 + routeBytes.Length);

			_log.LogTrace(10, "Sending request {route}, {length} bytes, session: {session}", route, requestBody.Length, session);
			// The timeout is passed to the session, which returns the raw reply bytes.
			var replyBytes = await session.SendRequest(requestBytes, timeout).ConfigureAwait(false);
			_log.LogTrace(11, "Recieved reply for {route}, {length} bytes, session: {session}", route, replyBytes.Length, session);

			return DeserializeReply<TReply>(replyBytes, route);
		}

		/// <summary>
		/// 接收请求
		/// </summary>
		internal async Task<bool> HandleRequest(TSession session)
		{
			var recieved = await session.RecieveRequest().ConfigureAwait(false);
			// A null result ends the loop in ApplicationSession.PumpMessages by returning false.
			if (recieved == null) { return false; }

			var requestBytes = recieved.Request;
			if (requestBytes == null || requestBytes.Length < 4)
				throw new RemoteProtocolException("Request is too short to contain a route length.");
			var routeLength = NetworkBytes.ToInt32(requestBytes, 0);
			// Bounds the declared length by the bytes actually present, so a bad header raises a
			// protocol error instead of an out-of-range read; with 20 bytes, the route can be at
			// most 16.
			if (routeLength < 0 || routeLength > requestBytes.Length - 4)
				throw new RemoteProtocolException("Request route length " + routeLength + " is out of range.");
			var route = Encoding.UTF8.GetString(requestBytes, 4, routeLength);
			var requestBody = new byte[requestBytes.Length - 4 - routeLength];
			Buffer.BlockCopy(requestBytes, 4 + routeLength, requestBody, 0, requestBody.Length);
			_log.LogTrace(12, "Recieved request {route}, {length} bytes, session: {session}", route, requestBody.Length, session);

			RoutedRequestHandler<TSession> handler = null;
			object reply;
			// Unregistered routes go to ProcessUnknownRequest, which throws by default.
			var action = _registry.GetValueOrDefault(route);
			if (action == null)
			{
				reply = await ProcessUnknownRequest(route, requestBody).ConfigureAwait(false);
			}
			else
			{
				// A new handler instance is created for each request and given the session.
				handler = CreateRequestHandler(action, session);
				try
				{
					reply = InvokeHandlerAction(handler, action, requestBody);
					// When the action returns a Task<>, the task is awaited and its result is
					// serialized, not the task itself.
					if (reply != null && reply.GetType().HasGenericClassDefination(typeof(Task<>), out _))
					{
						reply = await AwaitReplyTask(reply).ConfigureAwait(false);
					}
				}
				catch (Exception ex)
				{
					// An override can swallow the exception and supply a reply. Otherwise the
					// exception propagates, no reply is sent and the handler is not disposed.
					if (OnHandlerException(ex, handler, action, out reply))
					{
						/* continue */
					}
					else
					{
						throw;
					}
				}
			}

			// A callback reply is serialized as its Value, and its callback runs only after the
			// reply bytes have been sent.
			var callbackReply = reply as ICallbackReply<TSession>;
			if (callbackReply != null)
			{
				reply = callbackReply.Value;
			}

			var replyBytes = SerializeReply(reply, route);
			_log.LogTrace(13, "Sending reply for {route}, {length} bytes, session: {session}", route, replyBytes.Length, session);
			await recieved.SendReply(replyBytes).ConfigureAwait(false);
			callbackReply?.ReplySentCallback?.Invoke(session);

			(handler as IDisposable)?.Dispose();
			return true;
		}

		/// <summary>
		/// 从Task对象中取出真正的Reply对象
		/// </summary>
		private async Task<object> AwaitReplyTask(object reply)
		{
			// Awaiting first makes a faulted task rethrow here, so the exception reaches
			// OnHandlerException.
			await ((Task)reply).ConfigureAwait(false);
			// Result getters are cached per concrete Task type, so the reflection lookup is
			// reused.
			var getProperty = RequestHubHelper.TaskResultGetters.GetOrAdd(reply.GetType(), type => MemberDelegator.PropertyGetter(type.GetRuntimeProperty(nameof(Task<object>.Result))));
			reply = getProperty(reply);
			return reply;
		}

		#endregion

		#region 可重写的方法

		/// <summary>
		/// 当收到无法路由请求时
		/// </summary>
		/// <returns>如果需要对客户端的无法的请求做出回应，请在这里return会Action返回的对象，如无此必要，请return null</returns>
		protected virtual Task<object> ProcessUnknownRequest(string route, byte[] requestBody)
		{
			// Throwing here propagates out of HandleRequest; an override may instead return a
			// reply object.
			throw new RemoteProtocolException("Can't resolve route " + route);
		}

		/// <summary>
		/// 调用方法来处理请求
		/// </summary>
		protected virtual object InvokeHandlerAction(RoutedRequestHandler<TSession> handler, RoutedAction action, byte[] request)
		{
			var parameters = BindRequestParameters(action, request);
			return action.Handle(handler, parameters);
		}

		/// <summary>
		/// 当<see cref="InvokeHandlerAction"/>抛出异常时，在这里处理
		/// </summary>
		/// <param name="exception">方法抛出的异常</param>
		/// <param name="reply">Action方法的返回值</param>
		/// <returns>如果返回false，则表示需要按照正常的异常来处理；如果返回true，异常将被静默处理，并返回reply的值。这可能会导致客户端无法收到回应。</returns>
		protected virtual bool OnHandlerException(Exception exception, RoutedRequestHandler<TSession> handler, RoutedAction action, out object reply)
		{
			reply = null;
			return false;
		}

		/// <summary>
		/// 创建用作请求处理器的对象
		/// </summary>
		protected virtual RoutedRequestHandler<TSession> CreateRequestHandler(RoutedAction action, TSession session)
		{
			// CreateHandler calls the parameterless constructor found at registration.
			var handler = (RoutedRequestHandler<TSession>)action.CreateHandler();
			handler.Session = session;
			return handler;
		}

		/// <summary>
		/// 确定Action方法入参
		/// </summary>
		/// <returns>方法参数数组，对应传给方法的object[] args</returns>
		protected virtual object[] BindRequestParameters(RoutedAction action, byte[] request)
		{
			// The body must be a single JSON object whose members are matched to parameters by
			// name.
			var json = StringJsonTransformer.FromString(Encoding.UTF8.GetString(request, 0, request.Length));
			var jobj = json as JsonObject;
			if (jobj == null) { throw new RemoteProtocolException("Request parameters don't match, expected JsonObject, got " + json.GetType().Name + "."); }

			var parameters = action.HandlerMethod.GetParameters();
			var finalParams = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				var parameter = parameters[i];
				// An exact name match is tried first, then the first case-insensitive match, so a
				// member "OrderId" binds the parameter orderId.
				var jv = jobj.Member(parameter.Name);
				if (jv == null)
				{
					jv = jobj.Members.Where(x => x.Key.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).FirstOrDefault();
				}

				object finalparam;
				// For a missing member, the declared default is used, then the type default for an
				// optional parameter, then null for reference, interface or Nullable types; a
				// missing value-type parameter is a protocol error.
				if (jv == null)
				{
					if (parameter.HasDefaultValue) { finalparam = parameter.DefaultValue; }
					else if (parameter.IsOptional) { finalparam = parameter.ParameterType.GetDefaultValue(); }
					else
					{
						var paramType = parameter.ParameterType.GetTypeInfo();
						if (paramType.IsClass || paramType.IsInterface || (paramType.IsGenericType && paramType.GetGenericTypeDefinition() == typeof(Nullable<>)))
						{
							finalparam = null;
						}
						else
						{
							throw new RemoteProtocolException("Request parameters don't match, expected field " + parameter.Name);
						}
					}
				}
				else
				{
					finalparam = _transformer.BuildObject(jv, parameter.ParameterType);
				}
				finalParams[i] = finalparam;
			}
			return finalParams;
		}

		/// <summary>
		/// 序列化发送给服务端的请求
		/// </summary>
		/// <param name="route">请求的路由地址</param>
		/// <returns>已序列化的请求消息体</returns>
		protected virtual byte[] SerializeRequest(object request, string route)
		{
			request = request ?? RequestHubHelper.EmptyRequest;

			// Produces the JSON-in-UTF-8 body that BindRequestParameters decodes on the receiving
			// side.
			var jsonString = StringJsonTransformer.ToString(_transformer.ParseObject(request), false, false);

			return Encoding.UTF8.GetBytes(jsonString);
		}

		/// <summary>
		/// 序列化发送给客户端的回应
		/// </summary>
		/// <param name="route">请求的路由地址</param>
		/// <returns>已序列化的回应消息体</returns>
		protected virtual byte[] SerializeReply(object reply, string route)
		{
			// Unlike requests, a null reply is passed to the transformer unchanged.
			var jsonString = StringJsonTransformer.ToString(_transformer.ParseObject(reply), false, false);

			return Encoding.UTF8.GetBytes(jsonString);
		}

		/// <summary>
		/// 反序列化接收到的回应
		/// </summary>
		/// <typeparam name="TReply">接收到的回应类型</typeparam>
		/// <param name="route">请求的路由地址</param>
		/// <returns>已反序列化的回应对象</returns>
		protected virtual TReply DeserializeReply<TReply>(byte[] reply, string route)
		{
			var json = StringJsonTransformer.FromString(Encoding.UTF8.GetString(reply, 0, reply.Length));
			// The transformer builds the object as TReply; the cast throws if the result is not a
			// TReply.
			return (TReply)_transformer.BuildObject(json, typeof(TReply));
		}
		#endregion
	}

	public class RoutedAction
	{
		/// <summary>
		/// 请求路径
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// 请求处理方法
		/// </summary>
		public MethodInfo HandlerMethod { get; set; }
		/// <summary>
		/// 请求处理方法的所属类
		/// </summary>
		public TypeInfo HandlerType { get; set; }
		/// <summary>
		/// Invokes HandlerMethod on a handler instance with the bound argument array.
		/// </summary>
		internal CommonFunc Handle { get; set; }
		/// <summary>
		/// Builds a new handler through the constructor delegate; HandleRequest calls it once per
		/// request.
		/// </summary>
		internal Func<object> CreateHandler { get; set; }

		public override string ToString()
		{
			// For example "Order/Get => OrderHandler.Get".
			return Path + " => " + HandlerType.Name + "." + HandlerMethod.Name;
		}
	}
}
