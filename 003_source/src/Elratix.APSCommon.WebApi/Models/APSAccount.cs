namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Id here is an int, while APS.Id from the base class is a string.
    /// </summary>
    public class APSAccount : APSResource
    {
        /// <summary>
        /// A static readonly field rather than a const, so other assemblies read the value at run
        /// time instead of a compiled-in copy.
        /// </summary>
        public static readonly string ApsType = "http://elratix.com/aps/types/pa/account/1.0";

        /// <summary>
        /// Gets or sets the addressPostal.
        /// </summary>
        /// <value>
        /// The addressPostal.
        /// </value>
        [JsonProperty("addressPostal")]
        public APSAddress AddressPostal { get; set; }

        /// <summary>
        /// Gets or sets the company name.
        /// </summary>
        /// <value>
        /// The company name.
        /// </value>
        [JsonProperty("companyName")]
        public string CompanyName { get; set; }

        /// <summary>
        /// Gets or sets id.
        /// </summary>
        /// <value>
        /// The id of Account.
        /// </value>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets adminUser.
        /// </summary>
        /// <value>
        /// The adminUser.
        /// </value>
        [JsonProperty("adminUser")]
        public APSRelation AdminUser { get; set; }
    }
}
