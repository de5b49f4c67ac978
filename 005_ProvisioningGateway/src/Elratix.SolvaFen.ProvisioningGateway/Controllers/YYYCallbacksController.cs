/*
 * Exposes two POST callbacks, "range" and "list", that add numbers to a block through
 * YYYCallbacksFacade. Each request builds a fresh facade over a new FileCertificatesStore. The
 * base Execute runs the facade call and turns a YYYRequestValidationException into a 400 carrying
 * its message; otherwise it gives 200 with no content. That result is passed to
 * ExecuteControllerAction together with the request.
 */
using System.Web;
using System.Web.Http;
using System.Net.Http;
using Elratix.APSCommon.WebApi;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic.Exceptions;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class YYYCallbacksController : YYYControllerBase
      {
            private YYYCallbacksFacade CreateFacade()
            {
                  return new YYYCallbacksFacade(new FileCertificatesStore());
            }

            // POST api/YYYCallbacks/range
            [HttpPost]
            [ActionName("range")]
            public HttpResponseMessage OnNumbersRangeAdded([FromBody]AddNumbersRangeRequest request)
            {
                  return ExecuteControllerAction("YYYCallbacksController.OnNumbersRangeAdded", () =>
                        Execute(() =>
                        {
                              var facade = CreateFacade();

                              // The first facade argument is passed as null, and the range ends
                              // are passed on as the strings received.
                              facade.AddRangeOfNumbers(null, request.blockId, request.fromNumber, request.toNumber);
                        }), request);
            }

            // POST api/YYYCallbacks/list
            [HttpPost]
            [ActionName("list")]
            public HttpResponseMessage OnNumbersListAdded([FromBody]AddNumbersListRequest request)
            {
                  return ExecuteControllerAction("YYYCallbacksController.OnNumbersListAdded", () =>
                        Execute(() =>
                        {
                              var facade = CreateFacade();

                              // The numbers array is handed to the facade as received, with no
                              // check here for null or empty.
                              facade.AddListOfNumbers(null, request.blockId, request.numbers);
                        }), request);
            }
      }
}
