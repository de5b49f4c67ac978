/*
 * Builds the full per-organization settings view on top of PublicGlobalSettings: a
 * provisioning-wide LyncIntegration supplies every value, and an optional OrganizationProfile
 * overrides some of them. Both constructors are private, so instances come only from the static
 * Get and GetInstance factories. GetInstance can load both resources from APS through an
 * organization's relation hrefs. Each getter then reads the wrapped objects on every call, except
 * WindowsDomain, which is computed once and cached.
 */
using System;
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.Lync.Common.Interfaces;
using LyncIntegration = Elratix.SolvaFen.ProvisioningGateway.Models.LyncIntegration;
using Organization = Elratix.SolvaFen.ProvisioningGateway.Models.Organization;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class GlobalSettings : PublicGlobalSettings, IGlobalSettings
    {
        private GlobalSettings(LyncIntegration lyncIntegration) : base(lyncIntegration)
        {
        }

        private GlobalSettings(LyncIntegration lyncIntegration, OrganizationProfile profile)
            :base(lyncIntegration, profile)
        {
        }

        #region IGlobalSettings

        #region IBaseGlobalSettings

        /// <summary>
        /// PoolFqdn through XmlRpcPassword take no profile override and always come from
        /// LyncIntegration.
        /// </summary>
        [JsonProperty("poolFqdn")]
        public string PoolFqdn { get { return LyncIntegration.PoolFqdn; } }

        [JsonProperty("preferredDomainController")]
        public string PreferredDomainController { get { return LyncIntegration.PreferredDomainController; } }

        [JsonProperty("lyncSystemAdministratorUserName")]
        public string LyncSystemAdministratorUserName { get { return LyncIntegration.LyncSystemAdministratorUserName; } }

        /// <summary>
        /// The JSON name ends in Password, so MessageLoggingHandler masks this value whenever
        /// serialized settings pass through its body logging.
        /// </summary>
        [JsonProperty("lyncSystemAdministratorPassword")]
        public string LyncSystemAdministratorPassword { get { return LyncIntegration.LyncSystemAdministratorPassword; } }

        [JsonProperty("xmlRpcUrl")]
        public string XmlRpcUrl { get { return LyncIntegration.XmlRpcUrl; } }

        [JsonProperty("xmlRpcLogin")]
        public string XmlRpcLogin { get { return LyncIntegration.XmlRpcLogin; } }

        [JsonProperty("xmlRpcPassword")]
        public string XmlRpcPassword { get { return LyncIntegration.XmlRpcPassword; } }

        /// <summary>
        /// The profile value wins only when a profile exists and the string is non-empty; null or
        /// "" falls back to the integration value, as with the other string overrides below.
        /// </summary>
        [JsonProperty("baseMeetDomain")]
        public string BaseMeetDomain { get { return Profile != null && !string.IsNullOrEmpty(Profile.BaseMeetDomain) ? Profile.BaseMeetDomain : LyncIntegration.BaseMeetDomain; } }

        [JsonProperty("autodiscoverFqdn")]
        public string AutodiscoverFqdn { get { return Profile != null && !string.IsNullOrEmpty(Profile.AutodiscoverFqdn) ? Profile.AutodiscoverFqdn : LyncIntegration.AutodiscoverFqdn; } }

        [JsonProperty("enableExtensionsConfiguration")]
        public bool EnableExtensionsConfiguration { get { return LyncIntegration.EnableExtensionsConfiguration; } }

        #endregion


        [JsonProperty("dialinUrl")]
        public string DialinUrl { get { return Profile != null && !string.IsNullOrEmpty(Profile.DialinUrl) ? Profile.DialinUrl : LyncIntegration.DialinUrl; } }

        [JsonProperty("manualConfig")]
        public string ManualConfig { get { return Profile != null && !string.IsNullOrEmpty(Profile.ManualConfig) ? Profile.ManualConfig : LyncIntegration.ManualConfig; } }

        /// <summary>
        /// Serialized as hideManualConfigCcp, whereas LyncIntegration reads the same flag from
        /// hideManualConfigOnCcp.
        /// </summary>
        [JsonProperty("hideManualConfigCcp")]
        public bool HideManualConfigOnCcp { get { return LyncIntegration.HideManualConfigOnCcp; } }

        [JsonProperty("customerGuide")]
        public string CustomerGuide { get { return Profile != null && !string.IsNullOrEmpty(Profile.CustomerGuide) ? Profile.CustomerGuide : LyncIntegration.CustomerGuide; } }

        [JsonProperty("phoneNumberBlockCreationWarning")]
        public string PhoneNumberBlockCreationWarning {get { return Profile != null && !string.IsNullOrEmpty(Profile.PhoneNumberBlockCreationWarning) ? Profile.PhoneNumberBlockCreationWarning : LyncIntegration.PhoneNumberBlockCreationWarning; } }

        [JsonProperty("phoneNumberBlocksScreenWarning")]
        public string PhoneNumberBlocksScreenWarning { get { return Profile != null && !string.IsNullOrEmpty(Profile.PhoneNumberBlocksScreenWarning) ? Profile.PhoneNumberBlocksScreenWarning : LyncIntegration.PhoneNumberBlocksScreenWarning; } }

        /// <summary>
        /// Profile.EnableFederation is nullable: null falls back to the integration, while an
        /// explicit false in the profile turns federation off even when the integration enables it.
        /// </summary>
        [JsonProperty("enableFederation")]
        public bool EnableFederation { get { return Profile != null && Profile.EnableFederation != null ? Profile.EnableFederation.Value : LyncIntegration.EnableFederation; } }

        private string _windowsDomain;

        /// <summary>
        /// Drops the first DNS label of PreferredDomainController, e.g. dc1.corp.example.com gives
        /// corp.example.com. A name with no dot is returned whole, since IndexOf gives -1 and
        /// Substring(0) takes everything. The result is cached per instance and stays null while
        /// PreferredDomainController is empty. LyncIntegration.WindowsDomain is not consulted here;
        /// it is exposed separately as ConfiguredWindowsDomain.
        /// </summary>
        public string WindowsDomain
        {
            get
            {
                if (string.IsNullOrEmpty(_windowsDomain) && !string.IsNullOrEmpty(PreferredDomainController))
                {
                    _windowsDomain = PreferredDomainController.Substring(PreferredDomainController.IndexOf('.') + 1);
                }
                return _windowsDomain;
            }
        }

        /// <summary>
        /// With no profile, every overridable setting resolves to the integration value.
        /// </summary>
        public static IBaseGlobalSettings Get(LyncIntegration lyncIntegration)
        {
            return new GlobalSettings(lyncIntegration);
        }

        public static IGlobalSettings Get(LyncIntegration lyncIntegration, OrganizationProfile profile)
        {
            return GetInstance(lyncIntegration, profile);
        }

        #endregion

        /// <summary>
        /// Loads the organization's LyncIntegration through its relation href, which must be set.
        /// The profile is loaded only when the organization links one; otherwise the settings carry
        /// no overrides.
        /// </summary>
        public static GlobalSettings GetInstance(ApsControllerService apsController, Organization organization)
        {
            var lyncIntegration = apsController.GetResourceByHref<LyncIntegration>(organization.LyncIntegration.APS.Href).Get();
            OrganizationProfile organizationProfile = null;
            if (organization.OrganizationProfile != null)
            {
                organizationProfile = apsController.GetResourceByHref<OrganizationProfile>(organization.OrganizationProfile.APS.Href).Get();
            }
            return GetInstance(lyncIntegration, organizationProfile);
        }

        public static GlobalSettings GetInstance(LyncIntegration lyncIntegration, OrganizationProfile profile = null)
        {
            return new GlobalSettings(lyncIntegration, profile);
        }
    }
}
