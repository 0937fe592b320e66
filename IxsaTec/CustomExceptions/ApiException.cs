/*
 * Exception that wraps an HTTP response, exposing its status code and every value in the
 * exception's Data dictionary as an error string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace IxsaTec.CustomExceptions
{
    public class ApiException : Exception
    {
        public HttpResponseMessage Response { get; set; }

        public ApiException(HttpResponseMessage response)
        {
            Response = response;
        }

        public HttpStatusCode StatusCode
        {
            // A null Response makes this getter throw NullReferenceException.
            get { return Response.StatusCode; }
        }

        public IEnumerable<string> Errors
        {
            get
            {
                // Builds a new list; any non-string value in Data makes Cast throw
                // InvalidCastException.
                return Data.Values.Cast<string>().ToList();
            }
        }
    }
}
