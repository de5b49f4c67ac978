/*
 * Carries the HTTP status and the optional APS error string of a failed API call; the two-argument
 * constructor leaves Error null.
 */
using System;
using System.Net;

namespace Elratix.APSCommon.WebApi.ApsApi
{
    public class ApsException : Exception
    {
        private readonly HttpStatusCode _code;
        private readonly string _error;

        public ApsException(HttpStatusCode code, string message)
            : base(message)
        {
            _code = code;
        }

        public ApsException(HttpStatusCode code, string error, string message)
            : base(message)
        {
            _code = code;
            _error = error;
        }

        public HttpStatusCode Code
        {
            get { return _code; }
        }

        public string Error
        {
            get { return _error; }
        }
    }
}
