/*
 * Request description whose body is a fixed JSON text, produced once at construction and sent as
 * UTF-8 application/json by default. Unlike form requests, its Parameters always go into the URL,
 * whatever the method.
 */
using System;
using System.Net.Http;
using System.Text;
using Obmevia.Json;
using Newtonsoft.Json;

namespace Obmevia.Http
{
    public class JsonRequestInfo : HttpRequestInfo
    {
        private readonly string _jsonText;

        public JsonRequestInfo(string jsonText)
        {
            _jsonText = jsonText;
            this.Encoding = Encoding.UTF8;
            this.ContentType = "application/json";
        }

        /// <summary>
        /// The JsonValue is turned into text immediately, so the body is fixed when the request
        /// info is created.
        /// </summary>
        public JsonRequestInfo(JsonValue value, bool indent = false, bool newLines = false) 
            : this(StringJsonTransformer.ToString(value, indent, newLines))
        {
        }

        public JsonRequestInfo(object value, ObjectJsonTransformer transformer, bool indent = false, bool newLines = false) 
            : this(transformer.ParseObject(value), indent, newLines)
        {
        }

        public Encoding Encoding { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// Encoding and ContentType are read here rather than in the constructor, so values changed
        /// after construction still apply.
        /// </summary>
        public override HttpRequestMessage BuildRequest(RequestContext context)
        {
            return new HttpRequestMessage(Method, BuildUrl(context))
            {
                Content = new StringContent(_jsonText, Encoding, ContentType)
            };
        }

        protected override Uri BuildUrl(RequestContext context)
        {
            return UrlBuilder.BuildUrl(Url, Parameters, context);
        }
    }
}
