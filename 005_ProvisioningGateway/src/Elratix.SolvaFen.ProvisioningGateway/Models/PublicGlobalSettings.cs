/*
 * Resolves client-facing settings from a LyncIntegration plus an optional OrganizationProfile, and
 * is the base that GlobalSettings extends. Overridable getters return the profile value when a
 * profile exists and has that field set, otherwise the integration's; the remaining getters read
 * the integration only. Both references are fixed at construction, and every getter reads them on
 * each call with no caching.
 */
using Newtonsoft.Json;
using LyncIntegration = Elratix.SolvaFen.ProvisioningGateway.Models.LyncIntegration;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class PublicGlobalSettings
    {
        private readonly LyncIntegration _lyncIntegration;
        private readonly OrganizationProfile _profile;

        /// <summary>
        /// Protected, so only subclasses can build an instance without passing a profile; the
        /// public constructor still accepts a null profile.
        /// </summary>
        protected PublicGlobalSettings(LyncIntegration lyncIntegration)
        {
            _lyncIntegration = lyncIntegration;
        }

        public PublicGlobalSettings(LyncIntegration lyncIntegration, OrganizationProfile profile)
            :this(lyncIntegration)
        {
            _profile = profile;
        }

        /// <summary>
        /// Getters dereference this with no null check, so a null integration throws on the first
        /// getter that falls back to it.
        /// </summary>
        protected LyncIntegration LyncIntegration { get { return _lyncIntegration; } }
        protected OrganizationProfile Profile { get { return _profile; } }

        [JsonProperty("edgeDomain")]
        public string EdgeDomain { get { return Profile != null && !string.IsNullOrEmpty(Profile.EdgeDomain) ? Profile.EdgeDomain : LyncIntegration.EdgeDomain; } }

        /// <summary>
        /// Uses a null check rather than an emptiness check: a profile EdgePort of 0 overrides the
        /// integration, whereas a profile EdgeDomain of "" falls back to it.
        /// </summary>
        [JsonProperty("edgePort")]
        public int EdgePort { get { return Profile != null && Profile.EdgePort != null ? Profile.EdgePort.Value : LyncIntegration.EdgePort; } }

        [JsonProperty("userGuide")]
        public string UserGuide { get{ return Profile != null && !string.IsNullOrEmpty(Profile.UserGuide) ? Profile.UserGuide : LyncIntegration.UserGuide; } }

        [JsonProperty("downloadLync2013_basic_32bits")]
        public string DownloadLync2013X32Basic { get { return Profile != null && !string.IsNullOrEmpty(Profile.DownloadLync2013X32Basic) ? Profile.DownloadLync2013X32Basic : LyncIntegration.DownloadLync2013X32Basic; } }

        [JsonProperty("downloadLync2013_basic_64bits")]
        public string DownloadLync2013X64Basic { get { return Profile != null && !string.IsNullOrEmpty(Profile.DownloadLync2013X64Basic) ? Profile.DownloadLync2013X64Basic : LyncIntegration.DownloadLync2013X64Basic; } }

        [JsonProperty("downloadLync2013_32bits")]
        public string DownloadLync2013X32 { get { return Profile != null && !string.IsNullOrEmpty(Profile.DownloadLync2013X32) ? Profile.DownloadLync2013X32 : LyncIntegration.DownloadLync2013X32; } }

        [JsonProperty("downloadLync2013_64bits")]
        public string DownloadLync2013X64 { get { return Profile != null && !string.IsNullOrEmpty(Profile.DownloadLync2013X64) ? Profile.DownloadLync2013X64 : LyncIntegration.DownloadLync2013X64; } }

        [JsonProperty("downloadLync2013_mac")]
        public string DownloadLync2013Mac { get { return Profile != null && !string.IsNullOrEmpty(Profile.DownloadLync2013Mac) ? Profile.DownloadLync2013Mac : LyncIntegration.DownloadLync2013Mac; } }
        
        [JsonProperty("otherDownloads")]
        public string OtherDownloads { get { return Profile != null && !string.IsNullOrEmpty(Profile.OtherDownloads) ? Profile.OtherDownloads : LyncIntegration.OtherDownloads; } }       
        
        /// <summary>
        /// RequirePhoneNumber, ValidExtensionRanges and ConfiguredWindowsDomain ignore the profile
        /// entirely.
        /// </summary>
        [JsonProperty("requirePhoneNumber")]
        public bool RequirePhoneNumber { get { return LyncIntegration.RequirePhoneNumber; } }

        /// <summary>
        /// Returns the integration's own array, so changing an element changes what later reads
        /// through either object see.
        /// </summary>
        [JsonProperty("validExtensionRanges")]
        public ExtensionRange[] ValidExtensionRanges { get { return LyncIntegration.ValidExtensionRanges; } }

        [JsonProperty("configuredWindowsDomain")]
        public string ConfiguredWindowsDomain { get{ return LyncIntegration.WindowsDomain; } }
    }
}
