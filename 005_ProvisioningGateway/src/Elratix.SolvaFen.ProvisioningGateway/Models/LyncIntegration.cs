/*
 * JSON model of the provisioning-wide integration resource as APS stores it: each property maps
 * one APS field by its JsonProperty name, and the relations link to organizations, profiles and
 * other resources. Its values are the defaults that GlobalSettings and PublicGlobalSettings return
 * when an OrganizationProfile is absent or leaves a field unset. Get() wraps it with no profile.
 */
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.Lync.Common;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class LyncIntegration: IAPSResource
    {
        internal const string ApsType = "http://www.elratix.com/LyncHPv2/lyncIntegration/1.10";

        #region IAPSResource

        /// <summary>
        /// Explicit implementation: callers holding IAPSResource see APS typed as APSResourceInfo,
        /// while callers holding LyncIntegration get APSApplication, and both read the same object.
        /// </summary>
        APSResourceInfo IAPSResource.APS
        {
            get { return APS; }
        }

        [JsonProperty("aps")]
        public APSApplication APS { get; set; }

        #endregion

        [JsonProperty("packageVersion")]
        public string PackageVersion { get; set; }

        [JsonProperty("packageRelease")]
        public string PackageRelease { get; set; }

        [JsonProperty("poolFqdn")]
        public string PoolFqdn { get; set; }

        [JsonProperty("preferredDomainController")]
        public string PreferredDomainController { get; set; }

        [JsonProperty("lyncSystemAdministratorUserName")]
        public string LyncSystemAdministratorUserName { get; set; }

        /// <summary>
        /// Held as plain text once deserialized; because the key ends in Password,
        /// MessageLoggingHandler masks it in logged bodies, as it does xmlRpcPassword.
        /// </summary>
        [JsonProperty("lyncSystemAdministratorPassword")]
        public string LyncSystemAdministratorPassword { get; set; }

        [JsonProperty("xmlRpcUrl")]
        public string XmlRpcUrl { get; set; }

        [JsonProperty("xmlRpcLogin")]
        public string XmlRpcLogin { get; set; }

        [JsonProperty("xmlRpcPassword")]
        public string XmlRpcPassword { get; set; }

        [JsonProperty("edgeDomain")]
        public string EdgeDomain { get; set; }

        /// <summary>
        /// Not nullable, so a missing edgePort deserializes as 0; a profile overrides it with any
        /// non-null value, even 0.
        /// </summary>
        [JsonProperty("edgePort")]
        public int EdgePort { get; set; }
        
        [JsonProperty("baseMeetDomain")]
        public string BaseMeetDomain { get; set; }

        [JsonProperty("autodiscoverFqdn")]
        public string AutodiscoverFqdn { get; set; }
        
        [JsonProperty("dialinUrl")]
        public string DialinUrl { get; set; }

        [JsonProperty("manualConfig")]
        public string ManualConfig { get; set; }

        [JsonProperty("hideManualConfigOnCcp")]
        public bool HideManualConfigOnCcp { get; set; }

        [JsonProperty("customerGuide")]
        public string CustomerGuide { get; set; }

        [JsonProperty("userGuide")]
        public string UserGuide { get; set; }

		[JsonProperty("downloadLync2013_basic_32bits")]
        public string DownloadLync2013X32Basic { get; set; }

        [JsonProperty("downloadLync2013_basic_64bits")]
        public string DownloadLync2013X64Basic { get; set; }

        [JsonProperty("downloadLync2013_32bits")]
        public string DownloadLync2013X32 { get; set; }

        [JsonProperty("downloadLync2013_64bits")]
        public string DownloadLync2013X64 { get; set; }

        [JsonProperty("downloadLync2013_mac")]
        public string DownloadLync2013Mac { get; set; }

        /// <summary>
        /// A missing key deserializes as false, and GlobalSettings exposes it with no profile
        /// override.
        /// </summary>
        [JsonProperty("enableExtensionsConfiguration")]
        public bool EnableExtensionsConfiguration { get; set; }

        [JsonProperty("defaultInitialExtension")]
        public int DefaultInitialExtension { get; set; }

        /// <summary>
        /// PublicGlobalSettings.ValidExtensionRanges returns this same array reference; it is null
        /// when the key is absent.
        /// </summary>
        [JsonProperty("validExtensionRanges")]
        public ExtensionRange[] ValidExtensionRanges { get; set; }

        [JsonProperty("otherDownloads")]
        public string OtherDownloads { get; set; }

        [JsonProperty("requirePhoneNumber")]
        public bool RequirePhoneNumber { get; set; }

        [JsonProperty("phoneNumberBlockCreationWarning")]
        public string PhoneNumberBlockCreationWarning { get; set; }

        [JsonProperty("phoneNumberBlocksScreenWarning")]
        public string PhoneNumberBlocksScreenWarning { get; set; }

        [JsonProperty("enableFederation")]
        public bool EnableFederation { get; set; }

        /// <summary>
        /// The configured domain, surfaced as ConfiguredWindowsDomain; GlobalSettings.WindowsDomain
        /// derives its own value from PreferredDomainController instead.
        /// </summary>
        [JsonProperty("windowsDomain")]
        public string WindowsDomain { get; set; }

        /// <summary>
        /// Relations hold links to other APS resources rather than their contents;
        /// GlobalSettings.GetInstance shows a linked resource being loaded from its APS href.
        /// </summary>
        [JsonProperty("organizations")]
        public APSRelation Organizations { get; set; }

        [JsonProperty("organizationProfiles")]
        public APSRelation OrganizationProfiles { get; set; }
        
        [JsonProperty("userProfiles")]
        public APSRelation UserProfiles { get; set; }

        [JsonProperty("phoneNumberProviders")]
        public APSRelation PhoneNumberProviders { get; set; }

        [JsonProperty("voiceGreetingService")]
        public APSRelation VoiceGreetingService { get; set; }

        /// <summary>
        /// Builds settings from this resource alone, so every profile-overridable value is this
        /// object's own.
        /// </summary>
        public Lync.Common.Interfaces.IBaseGlobalSettings Get()
        {
            return GlobalSettings.Get(this);
        }
    }
}
