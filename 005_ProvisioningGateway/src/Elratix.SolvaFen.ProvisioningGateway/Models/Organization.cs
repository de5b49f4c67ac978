/*
 * JSON model of an organization resource in APS. It exposes its Lync options to shared code
 * through IOrganization and links to its integration, profile, licenses and other resources by
 * APSRelation. OrganizationRelationNames repeats three of the relation JSON names as constants.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.Models;
using Elratix.Lync.Common.Interfaces;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class Organization : APSResource, IOrganization
    {
        internal const string ApsType = "http://www.elratix.com/LyncHPv2/organization/1.8";
        internal const int Version = 0xF8;

        /// <summary>
        /// The IOrganization identifier is the APS id from the base resource, not a separate JSON
        /// field.
        /// </summary>
        string IOrganization.Id
        {
            get { return APS.Id; }
        }

        [JsonProperty("enableFederation")]
        public bool EnableFederation{ get; set; }

        [JsonProperty("federatedDomains")]
        public FederatedDomains FederatedDomains{ get; set; }
        
        /// <summary>
        /// Nullable, as is OrganizationVersion, so a missing key stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("initialExtension")]
        public int? InitialExtension{ get; set; }

        [JsonProperty("enablePhotosFromADOnly")]
        public bool EnablePhotosFromADOnly{ get; set; }

        [JsonProperty("lyncStatus")]
        public ExtendedLyncStatus LyncStatus{ get; set; }

        [JsonProperty("organizationVersion")]
        public int? OrganizationVersion{ get; set; }

        /// <summary>
        /// GlobalSettings.GetInstance reads this href with no null check, so it must be set;
        /// OrganizationProfile below is optional and skipped when null.
        /// </summary>
        [JsonProperty("lyncIntegration")]
        public APSRelation LyncIntegration { get; set; }

        [JsonProperty("organizationProfile")]
        public APSRelation OrganizationProfile { get; set; }

        [JsonProperty("userLicenses")]
        public APSRelation UserLicenses { get; set; }

        [JsonProperty("subscription")]
        public APSRelation Subscription { get; set; }

        [JsonProperty("account")]
        public APSRelation Account { get; set; }

        [JsonProperty("blocks")]
        public APSRelation Blocks { get; set; }

        [JsonProperty("voiceGreetings")]
        public APSRelation VoiceGreetings { get; set; }

        [JsonProperty("agentQueues")]
        public APSRelation AgentQueues { get; set; }

        IFederatedDomains IOrganization.FederatedDomains
        {
            get { return this.FederatedDomains; }
        }
    }

    /// <summary>
    /// Each constant equals the JsonProperty name of the matching relation on Organization; keep
    /// the two in step.
    /// </summary>
    public static class OrganizationRelationNames
    {
        public const string LyncIntegration = "lyncIntegration";
        public const string OrganizationProfile = "organizationProfile";
        public const string UserLicenses = "userLicenses";
    }
}
