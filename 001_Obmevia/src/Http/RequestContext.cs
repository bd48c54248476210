/*
 * Settings applied to every URL built with this context: a base URL, and extra parameters that
 * start as an empty collection.
 */
namespace Obmevia.Http
{
    public class RequestContext
    {
        public RequestContext()
        {
            AdditionalUrlParameters = new RequestParameterCollection();
        }

        public string BaseUrl { get; set; }

        public RequestParameterCollection AdditionalUrlParameters { get; set; }
    }
}
