/*
 * JSON shape pairing a nullable status, written as its enum name and as null when unset, with a
 * message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
      public class ExtendedLyncStatus
      {
            [JsonProperty("status", NullValueHandling = NullValueHandling.Include), JsonConverter(typeof(StringEnumConverter))]
            public LyncConfigurationStatus? Status;

            [JsonProperty("message")]
            public string Message;
      }
}
