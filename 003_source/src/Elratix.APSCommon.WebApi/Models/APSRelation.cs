namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Represents APS relation.
    /// </summary>
    public class APSRelation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="APSRelation"/> class.
        /// </summary>
        public APSRelation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="APSRelation"/> class.
        /// </summary>
        /// <param name="id">Relation target resource id.</param>
        public APSRelation(string id)
        {
            // Only Id is set here. Href has no NullValueHandling.Ignore, so with default settings
            // it is written as "href": null, while the null Link and Backrel are left out.
            APS = new APSRelationStruct { Id = id };
        }

        /// <summary>
        /// Gets or sets relationship details.
        /// </summary>
        [JsonProperty("aps")]
        public APSRelationStruct APS { get; set; }

        /// <summary>
        /// Returns the string representation of <see cref="APSRelation"/>.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString()
        {
            // base.ToString() is object's, which returns the full type name. A null APS prints as
            // an empty string after "aps: ".
            return string.Format("APSRelation: {0} [aps: {1}]", base.ToString(), APS);
        }        
    }

    /// <summary>
    /// Represents APS relation structure (details).
    /// </summary>
    public class APSRelationStruct
    {
        /// <summary>
        /// Gets or sets hypermedia link to relation target resource.
        /// </summary>
        [JsonProperty("link", NullValueHandling = NullValueHandling.Ignore)]
        public string Link { get; set; }

        /// <summary>
        /// Gets or sets hypermedia link path to relation target resource.
        /// </summary>
        [JsonProperty("href")]
        public string Href { get; set; }

        /// <summary>
        /// Gets or sets relation target resource id.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets relation back relationship id.
        /// </summary>
        [JsonProperty("backrel", NullValueHandling = NullValueHandling.Ignore)]
        public string Backrel { get; set; }

        /// <summary>
        /// Returns the string representation of <see cref="APSRelationStruct"/>.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString()
        {
            // The backrel part is dropped when Backrel is null or empty, because a null format
            // argument prints as nothing. For example, Link "l", Href "h" and Id "7" give "...
            // [link l, href: h, id: 7]".
            return string.Format("APSRelationStruct: {0} [link {1}, href: {2}, id: {3}{4}]",
                base.ToString(),
                Link,
                Href,
                Id,
                string.IsNullOrEmpty(Backrel) ? null : string.Format(", backrel: {0}", Backrel)
            );
        }
    }
}
