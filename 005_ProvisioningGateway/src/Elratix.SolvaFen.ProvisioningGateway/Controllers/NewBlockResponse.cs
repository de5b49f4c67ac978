/*
 * Response carrying the new block id; ToString renders it as JSON with Json.NET.
 */
using Newtonsoft.Json;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class NewBlockResponse
      {
            public string blockId;

            public override string ToString()
            {
                  return JsonConvert.SerializeObject(this);
            }
      }
}
