/*
 * Models a user license resource that Newtonsoft serializes to JSON under lower-case names. Both
 * constructors stamp the APS type. The service-user constructor also copies login and display
 * name, links the service user by Id and marks the resource available. Two helper flags, kept out
 * of the JSON, report whether a phone number relation or an extension is set.
 */
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public class UserLicense : APSResource, IAPSApplicationUserResource
	{
		public static readonly string ApsType = "http://www.elratix.com/LyncHPv2/userLicense/1.5";

		public UserLicense()
		{
			this.APS = new APSResourceInfo();
			this.APS.Type = ApsType;
		}

		public UserLicense(APSServiceUser serviceUser)
		: this()
		{
			// Falls back to the login when the service user has no display name, so a null
			// DisplayName with login "a" yields "a".
			this.DisplayName = serviceUser.DisplayName ?? serviceUser.Login;
			this.Login = serviceUser.Login;
			// Only the Id is carried into the relation; ServiceUserId is left unset here.
			this.ServiceUser = new APSRelation
			{
				APS = new APSRelationStruct
				{
					Id = serviceUser.APS.Id
				}
			};
			this.APS.Status = "available";
		}

		[JsonProperty("login")]
		public string Login { get; set; }

		[JsonProperty("displayName")]
		public string DisplayName { get; set; }

		[JsonProperty("phone")]
		public string Phone { get; set; }

		[JsonProperty("extension")]
		public int? Extension { get; set; }

		[JsonProperty("enterpriseVoiceEnabled")]
		public bool EnterpriseVoiceEnabled { get; set; }

		[JsonProperty("lyncUserProfileId")]
		public string LyncUserProfileId { get; set; }

		[JsonProperty("serviceUserId")]
		public string ServiceUserId { get; set; }

		[JsonProperty("samAccountName")]
		public string SamAccountName { get; set; }

		/// <summary>
		/// When these relations are null they are omitted from the JSON rather than written as
		/// null.
		/// </summary>
		[JsonProperty("organization",
			NullValueHandling = NullValueHandling.Ignore)]
		public APSRelation Organization { get; set; }

		[JsonProperty("serviceUser",
			NullValueHandling = NullValueHandling.Ignore)]
		public APSRelation ServiceUser { get; set; }

		[JsonProperty("userProfile",
			NullValueHandling = NullValueHandling.Ignore)]
		public APSRelation UserProfile { get; set; }

		[JsonProperty("phoneNumber",
			NullValueHandling = NullValueHandling.Ignore)]
		public APSRelation PhoneNumber { get; set; }

		[JsonProperty("agentQueues",
			NullValueHandling = NullValueHandling.Ignore)]
		public APSRelation AgentQueues { get; set; }

		[JsonIgnore]
		public bool HasPhoneNumber
		{
			get
			{
				// Requires the relation, its APS info and a non-empty Id, so a relation with an
				// empty Id counts as no phone number.
				return this.PhoneNumber != null &&
					   this.PhoneNumber.APS != null &&
					   !string.IsNullOrEmpty(this.PhoneNumber.APS.Id);
			}
		}

		[JsonIgnore]
		public bool HasExtension
		{
			// Only HasValue is checked, so an extension of 0 still counts as present.
			get { return this.Extension.HasValue; }
		}
	}
}
