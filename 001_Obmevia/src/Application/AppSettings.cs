/*
 * Read-only key/value settings over a dictionary the caller supplies, plus a static instance slot
 * that stays null until SetInstance is called.
 */
using Obmevia.Collections;
using System.Collections.Generic;

namespace Obmevia.Application
{
	public class AppSettings : IAppSettings
	{
		public AppSettings(IDictionary<string, string> values)
		{
			// The dictionary is kept by reference, so later changes to it show through the indexer
			// and Keys.
			_values = values;
		}

		private readonly IDictionary<string, string> _values;

		/// <summary>
		/// GetValueOrDefault is used instead of the plain dictionary indexer, which would throw
		/// KeyNotFoundException for a missing key.
		/// </summary>
		public string this[string key] => _values.GetValueOrDefault(key);

		public IEnumerable<string> Keys => _values.Keys;

		private static IAppSettings _instance;

		public static IAppSettings Instance => _instance;

		public static void SetInstance(IAppSettings value)
		{
			_instance = value;
		}
	}
}
