/*
 * Response holding the created service user's id; ToString serializes it with Json.NET, so an
 * unset id gives {"userId":null}.
 */
using Newtonsoft.Json;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Tools;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class NewServiceUserResponse
      {
            public string userId;

            public override string ToString()
            {
                  return JsonConvert.SerializeObject(this);
            }
      }
}
