/*
 * Response carrying the new license id; ToString renders it as JSON with Json.NET.
 */
using Newtonsoft.Json;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class NewLicenseResponse
      {
            public string licenseId;

            public override string ToString()
            {
                  return JsonConvert.SerializeObject(this);
            }
      }
}
