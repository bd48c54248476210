/*
 * Base description of an HTTP request, holding a method, URL and parameters, which subclasses turn
 * into an HttpRequestMessage. By default, parameters are put into the URL only for GET.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Obmevia.Http
{
    public abstract class HttpRequestInfo
    {
        public abstract HttpRequestMessage BuildRequest(RequestContext context);

        public HttpMethod Method { get; set; }

        public string Url { get; set; }

        public IEnumerable<RequestParameter> Parameters { get; set; }

        /// <summary>
        /// For non-GET methods, null is passed instead of Parameters, leaving the parameters to the
        /// body; the context supplies the base URL and extra parameters.
        /// </summary>
        protected virtual Uri BuildUrl(RequestContext context)
        {
            return UrlBuilder.BuildUrl(Url, Method== HttpMethod.Get? Parameters : null, context);
        }
    }
}
