/*
 * Describes a phone number provider as an APS resource. It holds the provider's access point and
 * credentials, four separate lists of phone number formats, and relations to an integration
 * resource and to the block types it offers.
 */
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public class PhoneNumberProvider : APSResource
	{
		internal const string ApsType = "http://www.elratix.com/LyncHPv2/phoneNumberProvider/1.3";

		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("accessPoint")]
		public string AccessPoint { get; set; }
		[JsonProperty("userName")]
		public string UserName { get; set; }
		/// <summary>
		/// Stored as a plain string and serialized along with every other field.
		/// </summary>
		[JsonProperty("userPassword")]
		public string UserPassword { get; set; }
		/// <summary>
		/// Each format list is its own JSON array. A list missing from the payload stays null
		/// rather than empty.
		/// </summary>
		[JsonProperty("phoneNumberFormats")]
		public PhoneNumberFormat[] PhoneNumberFormats { get; set; }
		[JsonProperty("normalizationPhoneNumberFormats")]
		public PhoneNumberFormat[] NormalizationPhoneNumberFormats { get; set; }
		[JsonProperty("displayPhoneNumberFormats")]
		public PhoneNumberFormat[] DisplayPhoneNumberFormats { get; set; }
		[JsonProperty("systemPhoneNumberFormats")]
		public PhoneNumberFormat[] SystemPhoneNumberFormats { get; set; }

		[JsonProperty("lyncIntegration")]
		public APSRelation LyncIntegration { get; set; }
		[JsonProperty("blockTypes")]
		public APSRelation BlockTypes { get; set; }
	}
}
