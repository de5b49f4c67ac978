/*
 * Describes an organization profile as an APS resource that Json.NET reads and writes. It carries
 * edge and meeting domain settings, autodiscover and dial-in addresses, guide texts, client
 * download links and phone-number warning texts. Relations link the profile to its integration
 * resource and to the organizations that use it. Unlike the phone number models, this class has no
 * constructor, so APS.Type is not set on new instances.
 */
using Elratix.APSCommon.WebApi.Models;
using Newtonsoft.Json;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	/// <summary>
	/// Lync Hosting Pack v2 Organization Profile APS resource model.
	/// </summary>
	public class OrganizationProfile: APSResource
	{
		/// <summary>
		/// APS type identifier for this resource. The version suffix must match the one the
		/// platform expects.
		/// </summary>
		internal const string ApsType = "http://www.elratix.com/LyncHPv2/organizationProfile/2.6";

		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("description")]
		public string Description { get; set; }
		[JsonProperty("edgeDomain")]
		public string EdgeDomain { get; set; }
		/// <summary>
		/// Nullable, so a profile without an edge port reads back as null rather than 0.
		/// </summary>
		[JsonProperty("edgePort")]
		public int? EdgePort { get; set; }
        [JsonProperty("baseMeetDomain")]
        public string BaseMeetDomain { get; set; }
		[JsonProperty("autodiscoverFqdn")]
		public string AutodiscoverFqdn { get; set; }
		[JsonProperty("dialinUrl")]
		public string DialinUrl { get; set; }
		[JsonProperty("manualConfig")]
		public string ManualConfig { get; set; }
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
		[JsonProperty("otherDownloads")]
		public string OtherDownloads { get; set; }
		[JsonProperty("phoneNumberBlockCreationWarning")]
		public string PhoneNumberBlockCreationWarning { get; set; }
		[JsonProperty("phoneNumberBlocksScreenWarning")]
		public string PhoneNumberBlocksScreenWarning { get; set; }
		/// <summary>
		/// Nullable so "not set" stays distinct from an explicit false.
		/// </summary>
		[JsonProperty("enableFederation")]
		public bool? EnableFederation { get; set;}

		/// <summary>
		/// Relations point to other APS resources by id and are not embedded objects.
		/// </summary>
		[JsonProperty("lyncIntegration")]
		public APSRelation LyncIntegration { get; set; }
		[JsonProperty("organizations")]
		public APSRelation Organizations { get; set; }
	}
}
