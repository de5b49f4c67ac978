/*
 * One allowed answer to a response group question: spoken or keypad input plus the action to take.
 * A nested question applies when there is one, or a target agent queue when the action is queue.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    public class RgResponse : IRgResponse
    {
        [JsonProperty("voiceResponses", NullValueHandling = NullValueHandling.Include)]
        public string[] VoiceResponses { get; set; }

        [JsonProperty("keypadResponse")]
        public string KeypadResponse { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("action")]
        public RgResponseAction Action { get; set; }

        [JsonProperty("question")]
        public RgQuestion Question { get; set; }
        
        /// <summary>
        /// Id of the agent queue, which RgQuestion.UpdateQueueId uses as the lookup key.
        /// </summary>
        [JsonProperty("agentQueueId", NullValueHandling = NullValueHandling.Include)]
        public string AgentQueueId { get; set; }

        IEnumerable<string> IRgResponse.VoiceResponses { get { return VoiceResponses; } }

        IRgQuestion IRgResponse.Question { get { return Question; } }

        /// <summary>
        /// Not serialized. It is filled from the agent queue map by RgQuestion.UpdateQueueId and
        /// stays null until then.
        /// </summary>
        [JsonIgnore]
        public string QueueId { get; set; }
    }
}
