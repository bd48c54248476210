/*
 * Turns an HTTP response into a Feedback<T>. JsonResponseParser reads the body as text, and
 * BuildFeedback parses it to JSON and picks up any error fields. Only when no error id is set is
 * the JSON converted to T.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Obmevia.Application;
using Obmevia.Json;

namespace Obmevia.Http
{
	public abstract class ResponseParser
	{
		public abstract Task<Feedback<T>> Parse<T>(HttpResponseMessage message);
	}

	public class JsonResponseParser : ResponseParser
	{
		private readonly ObjectJsonTransformer _transformer;

		public JsonResponseParser(ObjectJsonTransformer transformer = null)
		{
			_transformer = transformer ?? ObjectJsonTransformer.Create(false, null, null);
		}

		public ObjectJsonTransformer Transformer => _transformer;

		public override async Task<Feedback<T>> Parse<T>(HttpResponseMessage message)
		{
			string responseText;
			try
			{
				responseText = await message.Content.ReadAsStringAsync().ConfigureAwait(false);
			}
			catch (HttpRequestException e)
			{
				// A read failure surfaces as HttpInvokeException with no response text, since none
				// was read.
				throw new HttpInvokeException(e.Message, null, e);
			}

			Feedback feedback = BuildFeedback(responseText, out JsonValue jsonValue);
			T result;
			if (feedback.ErrorId == FeedbackErrors.None)
			{
				try
				{
					result = _transformer.BuildObject<T>(jsonValue);
				}
				catch (FormatException e)
				{
					// A body that cannot be mapped to T keeps the raw response text in the
					// exception.
					throw new HttpInvokeException("回应的格式不正确", responseText, e);
				}
			}
			else
			{
				// When an error is reported, the result is default(T) and the error details travel
				// in the feedback.
				result = default(T);
			}

			return feedback.WithResult(result);
		}

		protected virtual Feedback BuildFeedback(string text, out JsonValue value)
		{
			var fb = new FeedbackBuilder(null);

			value = StringJsonTransformer.FromString(text);

			// Only a top-level JSON object is inspected. Its keys must match "errorId", "error"
			// and "errors" exactly, and "errors" must map to string pairs.
			if (value is JsonObject obj)
			{
				JsonPair idPair = obj.Members.FirstOrDefault(x => x.Key == "errorId");
				JsonPair errorPair = obj.Members.FirstOrDefault(x => x.Key == "error");
				JsonPair errorsPair = obj.Members.FirstOrDefault(x => x.Key == "errors");

				if (idPair != null || errorPair != null || errorsPair != null)
				{
					if (idPair != null)
					{
						fb.ErrorId = Convert.ToInt32(idPair.Value.DirectValue);
					}

					if (errorPair != null)
					{
						fb.Error = Convert.ToString(errorPair.Value.DirectValue);
					}

					if (errorsPair != null)
					{
						fb.Errors = _transformer.BuildObject<System.Collections.Generic.Dictionary<string, string>>(errorsPair.Value);
					}
				}
			}

			return fb.ToFeedback();
		}
	}
}
