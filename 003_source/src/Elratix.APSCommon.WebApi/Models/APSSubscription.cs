namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Represents APS subscription API.
    /// </summary>
    public class APSSubscription : APSResource
    {
        /// <summary>
        /// Subscription APS type.
        /// </summary>
        public static readonly string ApsType = "http://aps-standard.org/types/core/subscription/1.0";
        /// <summary>
        /// Gets or sets subscription owner identifier on the APS-Platform side.
        /// </summary>
        [JsonProperty("ownerId")]
        public int OwnerId { get; set; }

        /// <summary>
        /// Gets or sets identifier of subscription on the APS-Platform side.
        /// </summary>
        [JsonProperty("subscriptionId")]
        public int SubscriptionId { get; set; }

        /// <summary>
        /// Gets or sets information about if subscription is trial.
        /// </summary>
        [JsonProperty("trial")]
        public bool Trial { get; set; }

        /// <summary>
        /// Gets or sets information if subscription is disabled.
        /// </summary>
        [JsonProperty("disabled")]
        public bool Disabled { get; set; }

        /// <summary>
        /// Gets or sets APS account relationship information.
        /// </summary>
        [JsonProperty("account")]
        public APSRelation Account { get; set; }
    }

    /// <summary>
    /// Extended APS subscription object. Used for sending extended information about subscription in API responses.
    /// </summary>
    public class APSSubscriptionEx : APSSubscription
    {
        /// <summary>
        /// Gets or sets AccountInfo object, containing all account details.
        /// </summary>
        [JsonProperty("accountInfo")]
        public APSAccount AccountInfo { get; set; }
    }
}
