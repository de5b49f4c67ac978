namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Class that contains basic APS resource info.
    /// </summary>
    public class APSResource: IAPSResource
    {
        /// <summary>
        /// Gets or sets the aps.
        /// </summary>
        /// <value>
        /// The aps.
        /// </value>
        [JsonProperty("aps")]
        public APSResourceInfo APS { get; set; }
    }
}
