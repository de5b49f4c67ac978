/*
 * Timeout action: the base action plus a timeout value.
 */
using Newtonsoft.Json;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    public class RgTimeout : RgBaseAction, IRgTimeout
    {
        [JsonProperty("timeout")]
        public int Timeout { get; set; }
    }
}
