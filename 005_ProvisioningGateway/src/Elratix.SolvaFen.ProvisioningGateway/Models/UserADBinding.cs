/*
 * Resource that links a service user ID to an organization; each new instance is stamped with the
 * fixed type identifier, and a null organization is left out of the JSON.
 */
using System;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class UserADBinding : APSResource
    {
        public static readonly string ApsType = "http://www.elratix.com/LyncHPv2/userADBinding/2.0";

        public UserADBinding()
        {
            APS = new APSResourceInfo();
            APS.Type = ApsType;
        }

        [Newtonsoft.Json.JsonProperty("serviceUserId")]
        public string ServiceUserId { get; set; }

        [Newtonsoft.Json.JsonProperty("organization", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public APSRelation Organization { get; set; }
    }
}
