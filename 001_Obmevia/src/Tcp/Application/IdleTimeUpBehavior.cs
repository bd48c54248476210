/*
 * Behaviors to choose from when idle time is up; None is the zero value and so the default.
 */
using Obmevia.Tcp.Messaging;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Obmevia.Tcp.Application
{
	public enum IdleTimeUpBehavior
	{
		None,
		Heartbeat,
		EndSession,
	}
}
