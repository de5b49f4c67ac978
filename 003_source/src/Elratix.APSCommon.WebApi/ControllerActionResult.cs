using System.Collections.Generic;
using System.Net;

namespace Elratix.APSCommon.WebApi
{
    /// <summary>
    /// Result of a controller action: status code, response content and additional response headers.
    /// </summary>
    public class ControllerActionResult
    {
        public HttpStatusCode Code { get; set; }

        public object ResponseContent { get; set; }

        /// <summary>
        /// Only extra headers go here. Nothing in this class creates the dictionary, so it stays
        /// null unless a caller assigns one.
        /// </summary>
        public IDictionary<string, string> ResponseHeaders { get; set; }
    }
}
