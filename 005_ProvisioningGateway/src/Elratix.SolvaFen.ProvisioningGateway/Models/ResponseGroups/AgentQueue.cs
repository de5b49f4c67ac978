namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    using Elratix.APSCommon.WebApi.Models;
    using Elratix.Lync.Common.Interfaces.ResponseGroups;

    /// <summary>
    /// Represents RGS Queue
    /// </summary>
    public sealed class AgentQueue : APSResource, IRgQueue
    {
        /// <summary>
        /// APS type identifier of the agent queue resource.
        /// </summary>
        public static readonly string ApsType = "http://www.elratix.com/LyncHPv2/agentQueue/1.0";

        /// <summary>
        /// Initializes a new instance of the <see cref="AgentQueue" /> class.
        /// </summary>
        public AgentQueue()
        {
        }

        /// <summary>
        /// Gets or sets the resource name.
        /// </summary>
        /// <value>The resource name.</value>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the resource description.
        /// </summary>
        /// <value>The resource description.</value>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets overflow settings
        /// </summary>
        [JsonProperty("overflow")]
        public RgOverflow Overflow { get; set; }

        /// <summary>
        /// Gets or sets timeout settings..
        /// </summary>
        [JsonProperty("timeout")]
        public RgTimeout Timeout { get; set; }

        /// <summary>
        /// Gets or sets  the length of time, in seconds, an agent's client is alerted to an incoming call on this queue.
        /// </summary>
        [JsonProperty("agentAlertTime")]
        public int AgentAlertTime { get; set; }

        /// <summary>
        /// Gets or sets  the value indicates which agents are alerted to an incoming call on this queue.
        /// </summary>
        [JsonProperty("agentParticipationPolicy")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RgParticipationPolicy AgentParticipationPolicy { get; set; }

        /// <summary>
        /// Gets or sets  the identity of the distribution group of RGS Agents associated with this queue.
        /// </summary>
        [JsonProperty("agentGroupId")]
        public string AgentGroupId { get; set; }

        /// <summary>
        /// Gets or sets  the unique identifier of this queue.
        /// </summary>
        [JsonProperty("queueId")]
        public string QueueId { get; set; }

        /// <summary>
        /// Gets the RGS routing method for incoming calls on this queue.
        /// </summary>
        [JsonIgnore]
        public RgRoutingMethod RoutingMethod
        {
            get
            {
                // Always Attendant. The property is excluded from JSON, so a routing method in the
                // payload is never read.
                return RgRoutingMethod.Attendant;
            }
        }

        /// <summary>
        /// Gets or sets  the identifier of the service the queue provider service account is subscribed to.
        /// </summary>
        [JsonProperty("subscriptionId")]
        public string SubscriptionId { get; set; }

        /// <summary>
        /// Gets or sets the relationship between the resource and the Organization to which it belongs.
        /// </summary>
        [JsonProperty("organization")]
        public APSRelation Organization { get; set; }

        /// <summary>
        /// Gets or sets the relationship between the resource and the VoiceGreetingService to which it belongs.
        /// </summary>
        [JsonProperty("voiceGreetingService")]
        public APSRelation VoiceGreetingService { get; set; }

        /// <summary>
        /// Gets or sets the relation to specifies agent list.
        /// </summary>
        /// <value>The relation to specifies agent list.</value>
        [JsonProperty("agents")]
        public APSRelation Agents { get; set; }

        /// <summary>
        /// Gets or sets the relation to VoiceGreetings list.
        /// </summary>
        /// <value>The relation to VoiceGreetings list.</value>
        [JsonProperty("voiceGreetings")]
        public APSRelation VoiceGreetings { get; set; }

        /// <summary>
        /// Gets or sets the relation to TransferFromQueues  list.
        /// </summary>
        [JsonProperty("transferFromQueues")]
        public APSRelation TransferFromQueues { get; set; }

        /// <summary>
        /// Gets or sets the relation to OverflowQueue.
        /// </summary>
        [JsonProperty("overflowQueue")]
        public APSRelation OverflowQueue { get; set; }

        /// <summary>
        /// Gets or sets the relation to TimeoutQueue.
        /// </summary>
        [JsonProperty("timeoutQueue")]
        public APSRelation TimeoutQueue { get; set; }

        /// <summary>
        /// Explicit interface implementations expose the concrete timeout and overflow settings
        /// through IRgQueue.
        /// </summary>
        IRgTimeout IRgQueue.Timeout
        {
            get { return this.Timeout; }
        }

        IRgOverflow IRgQueue.Overflow
        {
            get { return this.Overflow; }
        }


        /// <summary>
        /// Removes the values of child elements with empty Properties.
        /// </summary>
        public void RemoveEmptyProperties()
        {
            // A timeout without an Action counts as absent and is dropped, discarding any other
            // values it held.
            if (this.Timeout != null && !this.Timeout.Action.HasValue)
            {
               this.Timeout = null;
            }

            // Overflow follows the same rule: without an Action the whole object is set to null.
            if (this.Overflow != null && !this.Overflow.Action.HasValue)
            {
                this.Overflow = null;
            }
        }
    }
}
