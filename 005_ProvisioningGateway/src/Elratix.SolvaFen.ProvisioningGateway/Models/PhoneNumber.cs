/*
 * Describes a single phone number as an APS resource: its raw, display and system forms, who owns
 * it, and links to its block, user license and voice greeting. The constructor stamps the APS
 * type, so new instances serialize as the right resource type without extra setup.
 */
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public class PhoneNumber : APSResource
	{
		/// <summary>
		/// Internal owner-type names that are kept beside the OwnerType field.
		/// </summary>
		internal const string LicenseOwnerTypeName = "license";
		internal const string GreetingOwnerTypeName = "greeting";
		internal const string ApsType = "http://www.elratix.com/LyncHPv2/phoneNumber/1.0";

		/// <summary>
		/// Sets APS.Type here so callers never have to.
		/// </summary>
		public PhoneNumber()
		{
			APS = new APSResourceInfo { Type = ApsType };
		}

		[JsonProperty("number")]
		public string Number { get; set; }
		[JsonProperty("displayNumber")]
		public string DisplayNumber { get; set; }
		[JsonProperty("assignedTo")]
		public string AssignedTo { get; set; }
		/// <summary>
		/// NullValueHandling.Include forces a null to be written even if the serializer settings
		/// omit nulls, so clearing an owner sends an explicit null. OwnerType behaves the same way.
		/// </summary>
		[JsonProperty("ownerSip", NullValueHandling = NullValueHandling.Include)]
		public string OwnerSip { get; set; }
		[JsonProperty("ownerType", NullValueHandling = NullValueHandling.Include)]
		public string OwnerType { get; set; }
		[JsonProperty("blockId")]
		public string BlockId { get; set; }
		[JsonProperty("systemNumber")]
		public string SystemNumber { get; set; }

		[JsonProperty("block")]
		public APSRelation Block { get; set; }
		[JsonProperty("userLicense")]
		public APSRelation UserLicense { get; set; }
		[JsonProperty("voiceGreeting")]
		public APSRelation VoiceGreeting { get; set; }
	}
}
