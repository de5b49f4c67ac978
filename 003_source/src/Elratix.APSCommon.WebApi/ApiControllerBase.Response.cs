/*
 * Builds the HTTP response for a controller action. With no content it is a bare status response;
 * otherwise the content is serialized as JSON under that status. Any extra headers are then copied
 * onto the response one by one.
 */
using System.Net.Http;
using System.Net.Http.Formatting;

namespace Elratix.APSCommon.WebApi
{
    public abstract partial class ApiControllerBase
    {
        protected virtual HttpResponseMessage PrepareResponse(ControllerActionResult actionResult)
        {
            var response = actionResult.ResponseContent == null
                ? Request.CreateResponse(actionResult.Code)
                : Request.CreateResponse(actionResult.Code, actionResult.ResponseContent, new JsonMediaTypeFormatter(), "application/json");

            if (actionResult.ResponseHeaders != null)
            {
                foreach (var header in actionResult.ResponseHeaders)
                {
                    response.Headers.Add(header.Key, header.Value);
                }
            }

            return response;
        }
    }
}
