/*
 * Describes a package resource by identifier, name, version and release, each a string mapped to a
 * lowercase JSON property.
 */
namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Class that defines APS package
    /// </summary>
    public class APSPackage : APSResource
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("release")]
        public string Release { get; set; }
    }
}
