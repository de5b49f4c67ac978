/*
 * Overflow action: the base action plus a count and the candidate to pick on overflow.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
	public class RgOverflow : RgBaseAction, IRgOverflow
	{
		[JsonProperty("count")]
		public int Count { get; set; }

		/// <summary>
		/// Serialized by enum name rather than number, as the other action enums are.
		/// </summary>
		[JsonProperty("candidate")]
		[JsonConverter(typeof(StringEnumConverter))]
		public RgOverflowCandidate Candidate { get; set; }
	}
}
