/*
 * Base action shared by timeouts and overflows. It is a nullable action type plus its target.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
	public class RgBaseAction : IRgBaseAction
	{
		[JsonProperty("action", NullValueHandling = NullValueHandling.Include)]
		[JsonConverter(typeof(StringEnumConverter))]
		public RgActionType? Action { get; set; }

		[JsonProperty("targetUri", NullValueHandling = NullValueHandling.Include)]
		public string TargetUri { get; set; }

        /// <summary>
        /// Not serialized. Code sets it before Target is read for a queue action.
        /// </summary>
        [JsonIgnore]
        public string TargetQueueId { get; set; }

        [JsonIgnore]
        public string Target
        {
            // With no action it returns null. A TargetQueue action uses the queue id, and any
            // other action uses TargetUri.
            get
            {
                if (!Action.HasValue)
                    return null;

                return ((Action == RgActionType.TargetQueue) ? TargetQueueId : TargetUri);
            }
        }
        /// <summary>
        /// Through the interface, a missing action is reported as TargetSip rather than null.
        /// </summary>
        [JsonIgnore]
        RgActionType IRgBaseAction.Action { get { return Action ?? RgActionType.TargetSip; } }
    }
}
