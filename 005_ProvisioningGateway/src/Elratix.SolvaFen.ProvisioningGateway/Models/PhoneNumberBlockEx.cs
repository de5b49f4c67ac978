/*
 * Extends a phone number block with its subscription details, so the block and its subscription
 * travel in one JSON payload.
 */
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public class PhoneNumberBlockEx : PhoneNumberBlock
	{
		[Newtonsoft.Json.JsonProperty("subscription")]
		public APSSubscriptionEx Subscription { get; set; }
	}
}
