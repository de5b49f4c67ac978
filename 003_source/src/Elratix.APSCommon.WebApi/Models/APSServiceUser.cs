namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// Class that represents APS user
    /// </summary>
    public class APSServiceUser : APSContact
    {
        public static readonly string ApsType = "http://aps-standard.org/types/core/service-user/1.0";

        public const string AttributeSubscriptionId = "subscriptionId";

        /// <summary>
        /// Initializes a new instance of the <see cref="APSServiceUser"/> class.
        /// </summary>
        public APSServiceUser()
        {
            // Every new instance carries the service-user type and serializes as that type unless
            // a caller changes it.
            APS = new APSResourceInfo();
            APS.Type = ApsType;

            // Set to 0 explicitly; unlike SubscriptionId, this value can never be null.
            UserId = 0;
        }

        /// <summary>
        /// Gets or sets the login.
        /// </summary>
        /// <value>The login.</value>
        [JsonProperty("login")]
        public string Login { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        [JsonProperty("password")]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the subscription id.
        /// </summary>
        /// <value>The subscription id.</value>
        [JsonProperty("subscriptionId")]
        public int? SubscriptionId { get; set; }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        /// <value>The user id.</value>
        [JsonProperty("userId")]
        public int UserId { get; set; }

        /// <summary>
        /// Left out of the JSON when null, whereas a null SubscriptionId follows the serializer
        /// settings.
        /// </summary>
        [JsonProperty("disabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Disabled { get; set; }
    }
}
