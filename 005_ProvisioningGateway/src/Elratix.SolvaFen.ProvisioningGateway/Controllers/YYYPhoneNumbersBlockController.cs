/*
 * Four POST actions (block, user, license and assign-number) forward requests to
 * YYYPhoneNumbersBlockRequestsFacade. Each call builds a new facade over a new
 * FileCertificatesStore and makes one facade call. The id returned by the first three is wrapped
 * in a response object. Execute from the base maps validation failures to 400 with the message,
 * and otherwise returns 200 with the response object, or with null content for assign-number.
 */
using System.Web;
using System.Web.Http;
using System.Net.Http;
using Elratix.APSCommon.WebApi;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic.Exceptions;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class YYYPhoneNumbersBlockController : YYYControllerBase
      {
            private YYYPhoneNumbersBlockRequestsFacade CreateFacade()
            {
                  return new YYYPhoneNumbersBlockRequestsFacade(new FileCertificatesStore());
            }

            // POST api/YYYPhoneNumbersBlock/block
            [HttpPost]
            [ActionName("block")]
            public HttpResponseMessage RequestNewBlock(NewBlockRequest request)
            {
                  return ExecuteControllerAction("YYYPhoneNumbersBlockController.RequestNewBlock", () =>
                         Execute(() =>
                         {
                               var facade = CreateFacade();

                               // The facade returns the new block id, which becomes the blockId
                               // field of the response.
                               var response = new NewBlockResponse()
                               {
                                     blockId = facade.CreatePhoneNumbersBlock(request.blockName, request.blockType, request.subscriptionId)
                               };

                               return response;
                         }), request);
            }

            // POST api/YYYPhoneNumbersBlock/user
            [HttpPost]
            [ActionName("user")]
            public HttpResponseMessage RequestNewServiceUser(NewServiceUserRequest request)
            {
                  return ExecuteControllerAction("YYYPhoneNumbersBlockController.RequestNewServiceUser", () =>
                         Execute(() =>
                         {
                               var facade = CreateFacade();

                               // The login, password, display name and subscription go to the
                               // facade in that order, and the returned id fills userId.
                               var response = new NewServiceUserResponse()
                               {
                                     userId = facade.CreateServiceUser(request.login, request.password, request.displayName, request.subscriptionId)
                               };

                               return response;
                         }), request);
            }

            // POST api/YYYPhoneNumbersBlock/license
            [HttpPost]
            [ActionName("license")]
            public HttpResponseMessage RequestNewLicense(NewLicenseRequest request)
            {
                  return ExecuteControllerAction("YYYPhoneNumbersBlockController.RequestNewLicense", () =>
                         Execute(() =>
                         {
                               var facade = CreateFacade();

                               // Argument order differs from the request's field order: blockId is
                               // passed before phoneNumber.
                               var response = new NewLicenseResponse()
                               {
                                     licenseId = facade.AssignLicense(request.userId, request.profileName, request.subscriptionId,
                                         request.assignPhoneNumber, request.blockId, request.phoneNumber)
                               };

                               return response;
                         }), request);
            }

            // POST api/YYYPhoneNumbersBlock/assign-number
            [HttpPost]
            [ActionName("assign-number")]
            public HttpResponseMessage AssignPhoneNumber(AssignPhoneNumberRequest request)
            {
                  return ExecuteControllerAction("YYYPhoneNumbersBlockController.AssignPhoneNumber", () =>
                        Execute(() =>
                        {
                              var facade = CreateFacade();

                              // Nothing is returned, so a successful call yields OK with null
                              // content.
                              facade.AssignPhoneNumber(request.licenseId, request.blockId, request.phoneNumber, request.subscriptionId);
                        }), request);
            }
      }
}
