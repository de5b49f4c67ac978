namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Id is an int and ApsId a string. A missing or null "limit" deserializes to null, which is
    /// distinct from a limit of 0. Usage has no such distinction and reads 0 when absent.
    /// </summary>
    public class APSSubscriptionResource
    {
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the type of the aps.
        /// </summary>
        /// <value>The type of the aps.</value>
        [JsonProperty("apsType")]
        public string ApsType { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        [JsonProperty("apsId")]
        public string ApsId { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the usage.
        /// </summary>
        /// <value>The usage.</value>
        [JsonProperty("usage")]
        public int Usage { get; set; }

        /// <summary>
        /// Gets or sets the limit.
        /// </summary>
        /// <value>The limit.</value>
        [JsonProperty("limit")]
        public int? Limit { get; set; }

        /// <summary>
        /// Gets or sets the unit.
        /// </summary>
        /// <value>The unit.</value>
        [JsonProperty("unit")]
        public string Unit { get; set; }
    }
}
