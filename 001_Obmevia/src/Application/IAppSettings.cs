/*
 * Read-only settings contract: string values looked up by key, plus the available keys.
 */
using System.Collections.Generic;

namespace Obmevia.Application
{
	public interface IAppSettings
	{
		string this[string key] { get; }

		IEnumerable<string> Keys { get; }
	}
}
