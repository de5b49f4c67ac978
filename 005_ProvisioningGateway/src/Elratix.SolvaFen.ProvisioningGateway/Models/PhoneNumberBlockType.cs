/*
 * Describes a phone number block type as an APS resource. It holds the type's name, description,
 * type code and block size, and links back to its provider and to the blocks created from it.
 */
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public class PhoneNumberBlockType : APSResource
	{
		internal const string ApsType = "http://www.elratix.com/LyncHPv2/phoneNumberBlockType/1.0";

		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("description")]
		public string Description { get; set; }
		[JsonProperty("blockType")]
		public string BlockType { get; set; }
		/// <summary>
		/// Not nullable, so a missing value reads back as 0.
		/// </summary>
		[JsonProperty("blockSize")]
		public int BlockSize { get; set; }

		[JsonProperty("provider")]
		public APSRelation Provider { get; set; }
		[JsonProperty("blocks")]
		public APSRelation Blocks { get; set; }
	}
}
