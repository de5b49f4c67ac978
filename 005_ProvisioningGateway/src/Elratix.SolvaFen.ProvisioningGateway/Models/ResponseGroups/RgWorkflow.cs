/*
 * Top-level settings of a response group workflow: its address, language, time zone, music on hold
 * and welcome message. It exposes them through the workflow settings interface and remaps audio
 * file ids after upload.
 */
using System.Collections;
using Newtonsoft.Json;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    public class RgWorkflow : IRgWorkflowSettings
    {
        [JsonProperty("primaryUri")]
        public string PrimaryUri { get; set; }

        [JsonProperty("identity")]
        public string Identity { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("agentAnonymity")]
        public bool AgentAnonymity { get; set; }

        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }

        [JsonProperty("timeZone")]
        public string TimeZone { get; set; }

        [JsonProperty("musicOnHold")]
        public RgAudioFile MusicOnHold { get; set; }

        [JsonProperty("welcomeMessage")]
        public RgMessage WelcomeMessage { get; set; }

        /// <summary>
        /// Gives null when there is no music on hold, so callers can skip the element.
        /// </summary>
        [JsonIgnore]
        public string MusicOnHoldXmlElement { get { return (MusicOnHold == null) ? null : MusicOnHold.XmlElement; } }
        
        IRgMessage IRgWorkflowSettings.WelcomeMessage
        {
            get { return WelcomeMessage; }
        }

        /// <summary>
        /// Music on hold is remapped whenever its identity is in the map. The welcome message goes
        /// through RgMessage, which also requires the File message type.
        /// </summary>
        internal void UpdateAudioFileIds(IDictionary idMap)
        {
            if (MusicOnHold != null && idMap.Contains(MusicOnHold.Identity))
                MusicOnHold.Identity = idMap[MusicOnHold.Identity].ToString();

            if (WelcomeMessage != null)
                WelcomeMessage.UpdateAudioFileIds(idMap);
        }
    }
}
