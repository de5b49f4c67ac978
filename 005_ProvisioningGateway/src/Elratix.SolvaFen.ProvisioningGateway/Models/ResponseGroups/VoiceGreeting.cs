namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    using System.Collections;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Elratix.APSCommon.WebApi.Models;
    using Elratix.Lync.Common.Interfaces.ResponseGroups;

    /// <summary>
    /// Represents RGS Workflow
    /// </summary>
    public sealed class VoiceGreeting : APSResource, IRgWorkflow
    {
        /// <summary>
        /// APS type identifier of the voice greeting resource.
        /// </summary>
        internal const string ApsType = "http://www.elratix.com/LyncHPv2/voiceGreeting/1.2";

        /// <summary>
        /// Backing field kept even when the workflow type is not QueueCall.
        /// </summary>
        private string _queueId;

        /// <summary>
        /// Initializes a new instance of the <see cref="VoiceGreeting" /> class.
        /// </summary>
        public VoiceGreeting()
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
        [JsonProperty("description", NullValueHandling = NullValueHandling.Include)]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the type of workflow associated with the attendant.
        /// </summary>
        [JsonProperty("workflowType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RgWorkflowType WorkflowType { get; set; }

        /// <summary>
        /// Gets or sets the workflow settings if the workflow
        /// is the DecisionPoint.
        /// </summary>
        [JsonProperty("workflow")]
        public RgWorkflow Workflow { get; set; }

        /// <summary>
        /// Gets the workflow settings if the workflow.
        /// </summary>
        [JsonIgnore]
        public IRgWorkflowSettings WorkflowSettings
        {
            // Returns Workflow as is, so this is null when no workflow was received.
            get { return this.Workflow; }
        }

        /// <summary>
        /// Gets or sets the schedule settings if the workflow is the
        /// ScheduleBasedRedirect.
        /// </summary>
        [JsonProperty("schedule")]
        public RgSchedule Schedule { get; set; }

        /// <summary>
        /// Gets or sets the identity of the Voice Greeting Queue if
        /// the workflow is the QueueCall.
        /// </summary>
        [JsonIgnore]
        public string QueueId
        {
            get
            {
                // Outside QueueCall this returns null while the stored value is kept. Switching
                // back to QueueCall exposes the old value again.
                if (this.WorkflowType != RgWorkflowType.QueueCall)
                {
                    return null;
                }

                return _queueId;
            }

            set { _queueId = value; }
        }

        /// <summary>
        /// Gets the identity of the Schedule if the workflow is
        /// the ScheduleBasedRedirect.
        /// </summary>
        [JsonIgnore]
        public string ScheduleId
        {
            get
            {
                // Derived from the schedule. It is null when no schedule is set, and it is never
                // serialized.
                if (this.Schedule != null)
                {
                    return this.Schedule.Identity;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets or sets the unique identifier to the Attendant's query agent.
        ///(Formerly in subscriptionId)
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
        /// Gets or sets the relation to PhoneNumber.
        /// </summary>
        /// <value>The relation to PhoneNumber.</value>
        [JsonProperty("phoneNumber")]
        public APSRelation PhoneNumber { get; set; }

        /// <summary>
        /// Gets or sets the relation to Queue List.
        /// </summary>
        /// <value>The relation to Queue List.</value>
        [JsonProperty("agentQueues")]
        public APSRelation AgentQueues { get; set; }

        /// <summary>
        /// Gets or sets the relation Voice Greeting Profile.
        /// </summary>
        /// <value>The relation to Voice Greeting Profile.</value>
        [JsonProperty("voiceGreetingProfile")]
        public APSRelation VoiceGreetingProfile { get; set; }

        /// <summary>
        /// Gets or sets the relation to OutOfHours User .
        /// </summary>
        /// <value>The relation to OutOfHours User.</value>
        [JsonProperty("outOfHoursUser")]
        public APSRelation OutOfHoursUser { get; set; }

        /// <summary>
        /// Explicit interface implementation that exposes the concrete menu through IRgWorkflow.
        /// </summary>
        IRgQuestion IRgWorkflow.Menu
        {
            get { return this.Menu; }
        }

        /// <summary>
        /// Gets or sets the settings of the Menu interactions.
        /// </summary>
        [JsonProperty("menu")]
        public RgQuestion Menu { get; set; }

        /// <summary>
        /// Removes the values of child elements with empty Properties.
        /// </summary>
        internal void RemoveEmptyProperties()
        {
            // A menu without responses, a question or a question message type is dropped.
            // Otherwise only its undefined answers are removed.
            if (this.Menu != null)
            {
                if (this.Menu.Responses == null
                    || this.Menu.Responses.Length < 1
                    || this.Menu.Question == null
                    || this.Menu.Question.MessageType == null)
                {
                    this.Menu = null;
                }
                else
                {
                    this.Menu.RemoveUndefinedAnswers();
                }
            }

            if (this.Schedule != null)
            {
                // && binds tighter than ||. The schedule is dropped when IsCustom is null, or when
                // IsCustom is false and Identity is empty. A custom schedule without an identity
                // is kept.
                if (this.Schedule.IsCustom == null
                    || this.Schedule.IsCustom == false
                    && string.IsNullOrEmpty(this.Schedule.Identity))
                {
                    this.Schedule = null;
                }
                else if (this.Schedule.OutOfBusinessHoursMessage != null
                         && this.Schedule.OutOfBusinessHoursMessage.MessageType == null)
                {
                    this.Schedule.OutOfBusinessHoursMessage = null;
                }
            }

            // Workflow is dereferenced without a check, so it must be set before calling.
            if (this.Workflow.MusicOnHold != null)
            {
                if (string.IsNullOrEmpty(this.Workflow.MusicOnHold.Identity))
                {
                    this.Workflow.MusicOnHold = null;
                }
            }

            if (this.Workflow.WelcomeMessage != null)
            {
                // The audio file is cleared first. Then the whole welcome message is dropped if it
                // has no message type.
                if (this.Workflow.WelcomeMessage.AudioFile != null)
                {
                    if (string.IsNullOrEmpty(this.Workflow.WelcomeMessage.AudioFile.Identity))
                    {
                        this.Workflow.WelcomeMessage.AudioFile = null;
                    }
                }

                if (this.Workflow.WelcomeMessage.MessageType == null)
                {
                    this.Workflow.WelcomeMessage = null;
                }
            }
        }

        /// <summary>
        /// Passes the id map to the menu, workflow and schedule. Workflow must be non-null here,
        /// while menu and schedule are optional.
        /// </summary>
        internal void UpdateAudioFileIds(IDictionary idMap)
        {
            if (this.Menu != null)
            {
                this.Menu.UpdateAudioFileIds(idMap);
            }

            this.Workflow.UpdateAudioFileIds(idMap);

            if (this.Schedule != null)
            {
                this.Schedule.UpdateAudioFileIds(idMap);
            }
        }
    }
}
