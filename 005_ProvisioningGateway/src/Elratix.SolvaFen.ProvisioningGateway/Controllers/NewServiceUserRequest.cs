/*
 * Request body with the login, password, display name and subscription for a new service user.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class NewServiceUserRequest
      {
            public string login;
            public string password;
            public string displayName;
            public int subscriptionId;
      }
}
