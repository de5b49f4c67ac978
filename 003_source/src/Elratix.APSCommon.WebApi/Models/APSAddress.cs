namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Class that represents address
    /// </summary>
    public class APSAddress
    {
        /// <summary>
        /// Gets or sets the country.
        /// </summary>
        /// <value>The country.</value>
        [JsonProperty("countryName")]
        public string CountryName { get; set; }

        /// <summary>
        /// Gets or sets the extended address.
        /// </summary>
        /// <value>The extended address.</value>
        [JsonProperty("extendedAddress")]
        public string ExtendedAddress { get; set; }

        /// <summary>
        /// Gets or sets the locality.
        /// </summary>
        /// <value>The locality.</value>
        [JsonProperty("locality")]
        public string Locality { get; set; }

        /// <summary>
        /// Gets or sets the post office box.
        /// </summary>
        /// <value>The post office box.</value>
        [JsonProperty("postOfficeBox")]
        public string PostOfficeBox { get; set; }

        /// <summary>
        /// Gets or sets the postal code.
        /// </summary>
        /// <value>The postal code.</value>
        [JsonProperty("postalCode")]
        public string PostalCode { get; set; }

        /// <summary>
        /// Gets or sets the region.
        /// </summary>
        /// <value>The region.</value>
        [JsonProperty("region")]
        public string Region { get; set; }

        /// <summary>
        /// Gets or sets the street address.
        /// </summary>
        /// <value>The street address.</value>
        [JsonProperty("streetAddress")]
        public string StreetAddress { get; set; }
    }
}
