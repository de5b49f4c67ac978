namespace Elratix.APSCommon.WebApi.Models
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// Represents event notification.
    /// </summary>
    public class EventNotification : EventBase
    {
        /// <summary>
        /// Event notification APS type.
        /// </summary>
        public static readonly string ApsType = "http://aps-standard.org/types/core/resource/1.0#Notification";

        /// <summary>
        /// Gets or sets notification generation time.
        /// </summary>
        [JsonProperty("time")]
        public DateTime Time { get; set; }

        /// <summary>
        /// Gets or sets APS-platform informational unique identifier for the notification, 
        /// that can be used to identify multiple deliveries of the same notification.
        /// </summary>
        [JsonProperty("serial")]
        public string Serial { get; set; }

        /// <summary>
        /// Gets or sets subscription relation.
        /// </summary>
        [JsonProperty("subscription")]
        public string SubscriptionId { get; set; }
    }
}
