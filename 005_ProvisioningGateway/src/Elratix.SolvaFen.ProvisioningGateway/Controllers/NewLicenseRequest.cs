/*
 * Request body for a license: user, profile, subscription, and an optional phone number with its
 * block.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class NewLicenseRequest
      {
            public string userId;
            public string profileName;
            public int subscriptionId;
            public bool assignPhoneNumber;
            public string phoneNumber;
            public string blockId;
      }
}
