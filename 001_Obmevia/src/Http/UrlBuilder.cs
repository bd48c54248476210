/*
 * Builds request URLs from a base address, a path and query parameters, and splits a URL back into
 * its query parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obmevia.Http
{
	public static class UrlBuilder
	{
		public static Uri BuildUrl(string url, object parameters, RequestContext context = null)
		{
			// Object parameters are flattened by RequestParameterCollection.Extract. A null object
			// yields null and adds no query from it.
			return BuildUrl(url, RequestParameterCollection.Extract(parameters), context);
		}

		public static Uri BuildUrl(string url, IEnumerable<RequestParameter> parameters, RequestContext context = null)
		{
			StringBuilder sb = new StringBuilder();

			if (context != null && context.BaseUrl != null)
			{
				sb.Append(context.BaseUrl);
			}

			if (url != null)
			{
				if (IsRooted(url))
				{
					sb.Clear();
				}
				else if (sb.Length > 0 && sb[sb.Length - 1] != '/')
				{
					sb.Append('/');
				}

				sb.Append(url);
			}

			List<RequestParameter> invocationParameters = context?.AdditionalUrlParameters;

			if (parameters != null || invocationParameters != null)
			{
				bool hasQuestionMark = false;
				for (int i = 0; i < sb.Length; i++)
				{
					if (sb[i] == '?')
					{
						hasQuestionMark = true;
						break;
					}
				}

				// A query already present is continued with '&', unless it already ends in '?' or
				// '&'.
				if (!hasQuestionMark)
				{
					sb.Append('?');
				}
				else if (sb[sb.Length - 1] != '?' && sb[sb.Length - 1] != '&')
				{
					sb.Append('&');
				}

				if (parameters != null)
				{
					foreach (RequestParameter p in parameters)
					{
						// Null values are left out; empty strings are kept.
						if (p.Value == null)
						{
							continue;
						}

						sb.Append(Uri.EscapeDataString(p.Name));
						sb.Append('=');
						sb.Append(Uri.EscapeDataString(p.Value));
						sb.Append('&');
					}
				}

				if (invocationParameters != null)
				{
					foreach (RequestParameter p in invocationParameters)
					{
						if (p.Value == null)
						{
							continue;
						}

						sb.Append(Uri.EscapeDataString(p.Name));
						sb.Append('=');
						sb.Append(Uri.EscapeDataString(p.Value));
						sb.Append('&');
					}
				}
			}

			return new Uri(sb.ToString().TrimEnd('&', '?', '='), UriKind.RelativeOrAbsolute);
		}

		private static bool IsRooted(string url)
		{
			return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
				url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
		}

		public static bool TryParseUrl(string url, out Uri uri, out RequestParameterCollection queries)
		{
			uri = null;
			queries = new RequestParameterCollection();

			try
			{
				uri = new Uri(url, UriKind.RelativeOrAbsolute);
			}
			catch (Exception e) when (e is ArgumentException || e is UriFormatException)
			{
				// queries is set to an empty collection before any failure, so it is never null.
				return false;
			}

			int questionMarkIndex = url.IndexOf('?');
			string trimmed = questionMarkIndex < 0 ? "" : url.Substring(questionMarkIndex + 1);
			if (trimmed.Length == 0)
			{
				return true;
			}

			// Everything after the first '?' is the query. Extra leading '?' are dropped and empty
			// segments are skipped. "p?a=1&b" yields a="1" and b="" in order, and duplicates are
			// kept.
			trimmed = trimmed.TrimStart('?');

			string[] splitted = trimmed.Split('&');
			foreach (string q in splitted)
			{
				if (q.Length == 0)
				{
					continue;
				}

				string name = "";
				string value = "";
				int eqIndex = q.IndexOf('=');
				if (eqIndex < 0)
				{
					name = q;
				}
				else
				{
					name = q.Substring(0, eqIndex);
					value = q.Substring(eqIndex+1);
				}

				queries.Add(new RequestParameter(Uri.UnescapeDataString(name), Uri.UnescapeDataString(value)));
			}

			return true;
		}
	}
}
