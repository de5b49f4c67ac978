/*
 * Request body naming the license, block, phone number and subscription for an assignment.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class AssignPhoneNumberRequest
      {
            public string licenseId;
            public string blockId;
            public string phoneNumber;
            public int subscriptionId;
      }
}
