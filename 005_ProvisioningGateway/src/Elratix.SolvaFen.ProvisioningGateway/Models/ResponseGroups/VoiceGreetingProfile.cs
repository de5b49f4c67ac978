/*
 * JSON model of a voice greeting profile resource: its name, its workflow type written as the enum
 * name rather than a number, and its relations to the voice greetings and to the voice greeting
 * service.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    public class VoiceGreetingProfile : APSResource
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("workflowType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RgWorkflowType WorkflowType { get; set; }

        [JsonProperty("voiceGreetings")]
        public APSRelation VoiceGreetings { get; set; }

        [JsonProperty("voiceGreetingService")]
        public APSRelation VoiceGreetingService { get; set; }
    }
}
