namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Describes APS application (user).
    /// </summary>
    public class APSApplication : APSResourceInfo
    {
        /// <summary>
        /// Gets or sets x509 certificate.
        /// </summary>
        [JsonProperty("x509", NullValueHandling = NullValueHandling.Ignore)]
        public X509 X509 { get; set; }

        /// <summary>
        /// Gets or sets application package relation.
        /// </summary>
        [JsonProperty("package", NullValueHandling = NullValueHandling.Ignore)]
        public APSRelationStruct Package { get; set; }
    }
}
