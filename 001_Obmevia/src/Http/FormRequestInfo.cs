/*
 * Turns a form-style request description into an HttpRequestMessage. A GET carries its parameters
 * in the URL, and any other method gets a body built from the parameters plus any files.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Obmevia.Http
{
    public class FormRequestInfo : HttpRequestInfo
    {
        public IEnumerable<RequestFile> Files { get; set; }

        public ContentBuilder ContentBuilder { get; set; }

        public override HttpRequestMessage BuildRequest(RequestContext context)
        {
            // For GET, Files and ContentBuilder are ignored and BuildUrl puts Parameters in the
            // query. For other methods BuildUrl leaves Parameters out, so they reach the server
            // only through the body.
            if (Method == HttpMethod.Get)
            {
                return new HttpRequestMessage(Method, BuildUrl(context));
            }
            else
            {
                // A ContentBuilder set on this instance is used. When none is set, a new one is
                // created for this call.
                var builder = (this.ContentBuilder ?? new ContentBuilder()).AddParameters(Parameters);
                if (Files != null)
                    builder.AddFiles(Files);
                var content = builder.GetContent();
                return new HttpRequestMessage(Method, BuildUrl(context)) { Content = content };
            }
        }
    }
}
