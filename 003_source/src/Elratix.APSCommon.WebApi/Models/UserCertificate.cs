namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Represents user certificate.
    /// </summary>
    public class X509
    {
        /// <summary>
        /// Human readable API endpoint name for client certificate retrival.
        /// </summary>
        public const string ControllerName = "controller";

        /// <summary>
        /// Gets or sets link to client certificate.
        /// </summary>
        [JsonProperty("self")]
        public string Self { get; set; }

        /// <summary>
        /// Gets or sets link to client certificate retrieval API.
        /// </summary>
        [JsonProperty("controller")]
        public string Controller { get; set; }
    }
}
