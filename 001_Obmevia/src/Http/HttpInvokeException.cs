/*
 * Exception for a failed HTTP call that keeps the received response text and, when set, the status
 * code beside the message and inner exception.
 */
using System;

namespace Obmevia.Http
{
    public class HttpInvokeException : Exception
    {
        private readonly String _recieved;

        public HttpInvokeException(String error, String? recieved, Exception innerException)
            : base(error, innerException)
        {
            _recieved = recieved!;
        }

        public String? Recieved => _recieved;

        public System.Net.HttpStatusCode? StatusCode { get; set; }
    }
}
