/*
 * Describes a voice greeting service as an APS resource. It holds the service's identity, default
 * voice policy and language, and relations to its integration resource, greeting profiles,
 * greetings and agent queues.
 */
using Elratix.APSCommon.WebApi.Models;
using Newtonsoft.Json;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public sealed class VoiceGreetingService : APSResource
	{
		/// <summary>
		/// The JSON field "name" maps to DisplayName rather than to a Name property.
		/// </summary>
		[JsonProperty("name")]
		public string DisplayName { get; set; }
		[JsonProperty("identity")]
		public string Identity { get; set; }
		[JsonProperty("defaultVoicePolicyName")]
		public string DefaultVoicePolicyName { get; set; }
		[JsonProperty("language")]
		public string Language { get; set; }

		/// <summary>
		/// All four relations refer to other APS resources by id.
		/// </summary>
		[JsonProperty("lyncIntegration")]
		public APSRelation LyncIntegration { get; set; }
		[JsonProperty("voiceGreetingProfiles")]
		public APSRelation VoiceGreetingProfiles { get; set; }
		[JsonProperty("voiceGreetings")]
		public APSRelation VoiceGreetings { get; set; }
		[JsonProperty("agentQueues")]
		public APSRelation AgentQueues { get; set; }
	}
}
