/*
 * Describes a block of phone numbers as an APS resource, tied to a block type and an organization.
 * Both constructors stamp the APS type. The second constructor also fills in the relations needed
 * to create a block.
 */
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public class PhoneNumberBlock : APSResource
	{
		internal const string ApsType = "http://www.elratix.com/LyncHPv2/phoneNumberBlock/1.1";

		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("subscriptionId")]
		public string SubscriptionId { get; set; }
		/// <summary>
		/// Nullable, unlike Size, so a block with no numeric subscription id reads back as null.
		/// </summary>
		[JsonProperty("paSubscriptionId")]
		public int? PASubscriptionId { get; set; }
		[JsonProperty("accountId")]
		public string AccountId { get; set; }
		[JsonProperty("size")]
		public int Size { get; set; }
		[JsonProperty("blockTypeId")]
		public string BlockTypeId { get; set; }

		[JsonProperty("blockType")]
		public APSRelation BlockType { get; set; }
		[JsonProperty("organization")]
		public APSRelation Organization { get; set; }
		[JsonProperty("phoneNumbers")]
		public APSRelation PhoneNumbers { get; set; }

		/// <summary>
		/// Creates the APS info and stamps the type, so every block created through this
		/// constructor serializes with its resource type.
		/// </summary>
		public PhoneNumberBlock()
		{
			APS = new APSResourceInfo();
			APS.Type = ApsType;
		}

		/// <summary>
		/// Chains to this() so the APS type is set before the relations are filled in.
		/// </summary>
		public PhoneNumberBlock(string name, string typeId, string organizationId)
			:this()
		{
			this.Name = name;
			this.Organization = new APSRelation(organizationId);
			this.BlockType = new APSRelation(typeId);
			// The block type id is stored twice, as a relation and as a plain string, and both get
			// the same value.
			this.BlockTypeId = typeId;
		}
	}
}
