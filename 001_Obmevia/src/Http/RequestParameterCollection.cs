/*
 * Flattens an arbitrary object into name/value request parameters. Parse recurses through the
 * object. A primitive, as decided by GeneratePrimitiveValue, becomes one value with an empty name.
 * Each collection element is prefixed with "[index]". Every readable property of any other object
 * is prefixed with "." plus its name. Extract then trims the dots at both ends of each name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obmevia.Reflection;

namespace Obmevia.Http
{
	public class RequestParameterCollection : List<RequestParameter>
	{
		public RequestParameterCollection()
		{
		}

		public RequestParameterCollection(IEnumerable<RequestParameter> items) : base(items)
		{
		}

		public RequestParameterCollection(IEnumerable<KeyValuePair<string, string>> items)
			: base(items.Select(x => (RequestParameter)x))
		{
		}

		public void AddRange(IEnumerable<KeyValuePair<string, string>> items)
		{
			base.AddRange(items.Select(x => (RequestParameter) x));
		}

		public static IEnumerable<RequestParameter> Extract(object parameters)
		{
			if (parameters == null)
			{
				// Null input gives null, not an empty sequence, and UrlBuilder treats that as no
				// parameters.
				return null;
			}

			// Example: new { A = 1, B = new[] { "x", null } } flattens to A=1, B[0]=x and B[1]
			// with an empty value.
			return from x in Parse(parameters)
				let n = x.Name.Trim('.')
				select new RequestParameter(n, x.Value);
		}

		private static IEnumerable<RequestParameter> Parse(object o)
		{
			if (o == null)
			{
				throw new ArgumentNullException();
			}

			// Strings are caught here, before the IEnumerable test below, so they are not split
			// into characters.
			string primitiveValue = GeneratePrimitiveValue(o);
			if (primitiveValue != null)
			{
				yield return new RequestParameter("", primitiveValue);
				yield break;
			}

			// A dictionary is an enumerable of pairs, so its first entry becomes "[0].Key" and
			// "[0].Value" through the property walk of each pair.
			if (o is System.Collections.IEnumerable enumerable)
			{
				int index = -1;
				foreach (object item in enumerable)
				{
					index++;

					if (item == null)
					{
						// A null element still takes an index and yields an empty string. A null
						// property below yields a null value instead, which BuildUrl skips.
						yield return new RequestParameter($"[{index:D}]", "");
						continue;
					}

					string prefix = $"[{index:D}]";
					foreach (RequestParameter r in Parse(item).Select(x => new RequestParameter(prefix + x.Name, x.Value)))
					{
						yield return r;
					}
				}

				yield break;
			}

			IEnumerable<PropertyInfo> properties = o.GetType().GetTypeInfo().GetAllProperties(MemberInfoTypes.Instance).Where(x => x.CanRead);
			foreach (PropertyInfo p in properties)
			{
				object v = p.GetValue(o);
				if (v == null)
				{
					yield return new RequestParameter("." + p.Name, null);
					continue;
				}

				string prefix = "." + p.Name;
				foreach (RequestParameter r in Parse(v).Select(x => new RequestParameter(prefix + x.Name, x.Value)))
				{
					yield return r;
				}
			}
		}

		private static string GeneratePrimitiveValue(object value)
		{
			switch (value)
			{
				case bool b:
					return b ? "true" : "false";
				case char c:
					return c.ToString();
				case sbyte s:
					return s.ToString("G");
				case byte b:
					return b.ToString("G");
				case short s:
					return s.ToString("G");
				case ushort u:
					return u.ToString("G");
				case int i:
					return i.ToString("G");
				case uint u:
					return u.ToString("G");
				case long l:
					return l.ToString("G");
				case ulong u:
					return u.ToString("G");
				case float f:
					// Floating-point and decimal values use the invariant culture, so 1.5 is
					// always written "1.5".
					return f.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
				case double d:
					return d.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
				case decimal d:
					return d.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
				case DateTime t:
					return t.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
				case string s:
					return s;
				case Guid g:
					return g.ToString();
				case TimeSpan t:
					return t.ToString();
				case Uri u:
					return u.ToString();
				case Version u:
					return u.ToString();

				default:
					// An enum gives its name. Any other type returns null, which makes Parse treat
					// the value as an object and walk its properties.
					return value.GetType().GetTypeInfo().IsEnum ? value.ToString() : null;
			}
		}
	}
}
