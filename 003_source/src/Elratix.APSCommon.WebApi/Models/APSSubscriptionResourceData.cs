namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Class that represents data passed by APS controller on subscription limit change operation
    /// </summary>
    public class APSSubscriptionResourceData<T>: APSResource where T : IAPSResource
    {
        /// <summary>
        /// Gets or sets the service.
        /// </summary>
        /// <value>The service.</value>
        [JsonProperty("service")]
        public T Service { get; set; }

        /// <summary>
        /// Gets or sets the resource.
        /// </summary>
        /// <value>The resource.</value>
        [JsonProperty("resource")]
        public APSSubscriptionResource Resource { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so Json.NET calls this one and matches "service"
        /// and "resource" by name. If the JSON lacks a service, reading service.APS throws. Only
        /// the id is copied, so APS type and status are null.
        /// </summary>
        public APSSubscriptionResourceData(T service, APSSubscriptionResource resource)
        {
            this.Service = service;
            this.Resource = resource;
            this.APS = new APSResourceInfo{Id = service.APS.Id};
        }
    }
}
