/*
 * Carries a cookie's name, value, path and domain, and converts implicitly to and from
 * System.Net.Cookie, mapping null to null both ways. Other Cookie fields are not carried.
 */
using System.Net;

namespace Obmevia.Http
{
	public class WebCookie
	{
		public string Name { get; set; }
		public string Value { get; set; }
		public string Path { get; set; }
		public string Domain { get; set; }

		public static implicit operator Cookie(WebCookie cookie)
		{
			if (cookie == null)
			{
				return null;
			}

			return new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain);
		}

		public static implicit operator WebCookie(Cookie cookie)
		{
			if (cookie == null)
			{
				return null;
			}

			return new WebCookie
			{
				Name = cookie.Name,
				Value = cookie.Value,
				Path = cookie.Path,
				Domain = cookie.Domain,
			};
		}

		public override string ToString() => Name + "=" + Value + ";path=" + Path + ";domain=" + Domain;
	}
}
