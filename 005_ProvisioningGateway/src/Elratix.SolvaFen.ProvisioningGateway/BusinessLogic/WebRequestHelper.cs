/*
 * Sends a request body to a URL and returns the response text as a string, turning failures into
 * WebRequestException. The public GetResponse writes the body and passes the response to the
 * private overload, which reads it to the end. On a WebException that carries an HTTP response,
 * the same overload reads the error body so that it becomes the exception's cause text.
 */
using System;
using System.IO;
using System.Net;

namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic
{
    public class WebRequestException : Exception
    {
        /// <summary>
        /// Builds the message around the numeric code. For example, 404 with "Not Found" and an
        /// empty body gives "...status code 404(Not Found). Cause: Unknown".
        /// </summary>
        private static string FormatMessage(HttpStatusCode status, string description, string msg)
        {
            return $"The request failed with status code {(int)status}({description}). Cause: {(string.IsNullOrEmpty(msg) ? "Unknown" : msg)}";
        }

        /// <summary>
        /// Used when no HTTP response came back, so only the inner exception's message is
        /// available.
        /// </summary>
        public WebRequestException(Exception cause)
            : base($"The request failed with unknown status. Cause: {cause.Message}", cause)
        {
        }

        public WebRequestException(HttpStatusCode status, string description, string msg, Exception cause)
            : base(FormatMessage(status, description, msg), cause)
        {
        }
    }


    public class WebRequestHelper
    {
        public static string GetResponse(string url, string requestBody, string method = "POST")
        {
            WebRequest webRequest;

            try
            {
                webRequest = WebRequest.Create(url);
                webRequest.ContentType = "application/json";
                webRequest.Method = method;

                // Disposing the writer closes the request stream, so the whole body is written
                // before the response is requested.
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(requestBody);
                }

                return GetResponse(webRequest.GetResponse());
            }
            catch (WebException wex)
            {
                var response = wex.Response as HttpWebResponse;
                // A null response means the failure happened before any HTTP status was received.
                if (response == null)
                {
                    throw new WebRequestException(wex);
                }

                throw new WebRequestException(response.StatusCode, response.StatusDescription, GetResponse(response), wex);
            }
        }

        private static string GetResponse(WebResponse response)
        {
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                return streamReader.ReadToEnd();
            }
        }
    }
}
