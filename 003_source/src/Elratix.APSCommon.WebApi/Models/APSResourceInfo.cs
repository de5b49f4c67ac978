namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Class that contains APS resource info: type, id, status
    /// </summary>
    public class APSResourceInfo
    {
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // base.ToString() is object.ToString(), so the full type name appears after the
            // prefix. Null fields print as empty text, for example "APSResourceInfo:
            // Elratix.APSCommon.WebApi.Models.APSResourceInfo [type , id: 7, status: aps:ready] ",
            // including the trailing space.
            return string.Format("APSResourceInfo: {0} [type {1}, id: {2}, status: {3}] ", base.ToString(), Type, Id, Status);
        }
    }
}
