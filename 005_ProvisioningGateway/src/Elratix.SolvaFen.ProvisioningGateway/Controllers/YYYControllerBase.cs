/*
 * Turns a delegate into a ControllerActionResult for the YYY controllers. One overload returns the
 * delegate's value as the response content, and the other returns null content. In both, a
 * YYYRequestValidationException becomes BadRequest with the exception message, and success gives
 * OK. Any other exception is not caught here and propagates to the caller.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Net;
using Elratix.APSCommon.WebApi;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic.Exceptions;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class YYYControllerBase : ApiControllerBase
      {
            protected ControllerActionResult CreateResult(HttpStatusCode code, object content)
            {
                  return new ControllerActionResult
                  {
                        Code = code,
                        ResponseContent = content
                  };
            }

            protected ControllerActionResult Execute(Func<object> action)
            {
                  try
                  {
                        var result = action();
                        return CreateResult(HttpStatusCode.OK, result);
                  }
                  catch (YYYRequestValidationException ex)
                  {
                        return CreateResult(HttpStatusCode.BadRequest, ex.Message);
                  }
            }

            protected ControllerActionResult Execute(Action action)
            {
                  try
                  {
                        action();
                        return CreateResult(HttpStatusCode.OK, null);
                  }
                  catch (YYYRequestValidationException ex)
                  {
                        return CreateResult(HttpStatusCode.BadRequest, ex.Message);
                  }
            }
      }
}
