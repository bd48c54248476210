/*
 * HttpInvoker whose responses are parsed by a JsonResponseParser. It adds public one-call methods
 * that build a form or JSON request and immediately send it and parse the response into
 * Feedback<T>. Either constructor leaves the invoker with a parser: the first takes one directly,
 * and the second builds one from an ObjectJsonTransformer.
 */
using System.Collections.Generic;
using System.Net.Http;
using Obmevia.Application;
using Obmevia.Json;
using Microsoft.Extensions.Logging;

namespace Obmevia.Http
{
    public class JsonHttpInvoker : HttpInvoker
    {
        /// <summary>
        /// Returns the same parser instance on every call.
        /// </summary>
        protected override ResponseParser GetResponseParser()
        {
            return Parser;
        }

        private readonly JsonResponseParser _parser;

        public JsonHttpInvoker(JsonResponseParser parser, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            _parser = parser;
        }

        public JsonHttpInvoker(ObjectJsonTransformer transformer, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            _parser = new JsonResponseParser(transformer);
        }

        public JsonResponseParser Parser => _parser;

        /// <summary>
        /// These shortcuts go through CreateFormRequestInfo, so a subclass override of it also
        /// applies here. Unlike the protected base Get and Post, which only describe a request,
        /// they also send it.
        /// </summary>
        public System.Threading.Tasks.Task<Feedback<T>> Get<T>(string url, IEnumerable<RequestParameter> parameters)
        {
            return Invoke<T>(CreateFormRequestInfo(HttpMethod.Get, url, parameters, null));
        }

        public System.Threading.Tasks.Task<Feedback<T>> Get<T>(string url, object parameters = null)
        {
            return Invoke<T>(CreateFormRequestInfo(HttpMethod.Get, url, RequestParameterCollection.Extract(parameters), null));
        }

        public System.Threading.Tasks.Task<Feedback<T>> Post<T>(string url, IEnumerable<RequestParameter> parameters)
        {
            return Invoke<T>(CreateFormRequestInfo(HttpMethod.Post, url, parameters, null));
        }

        public System.Threading.Tasks.Task<Feedback<T>> Post<T>(string url, object parameters = null)
        {
            return Invoke<T>(CreateFormRequestInfo(HttpMethod.Post, url, RequestParameterCollection.Extract(parameters), null));
        }

        public System.Threading.Tasks.Task<Feedback<T>> PostJson<T>(string url, JsonValue value, IEnumerable<RequestParameter> urlParameters = null)
        {
            return Invoke<T>(CreateJsonRequestInfo(url, value, urlParameters));
        }

        /// <summary>
        /// The base PostJson helper converts value with the given transformer, or with
        /// ObjectJsonTransformer.Create() when none is passed. The transformer given to the
        /// constructor is not used here.
        /// </summary>
        public System.Threading.Tasks.Task<Feedback<T>> PostJson<T>(string url, object value, ObjectJsonTransformer transformer = null, IEnumerable<RequestParameter> urlParameters = null)
        {
            return Invoke<T>(PostJson(url, value, transformer, urlParameters));
        }
    }
}
