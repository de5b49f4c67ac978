/*
 * Models a user profile whose SKU product code decides which features the profile allows.
 * PolicyType maps Sku onto SkuTypes on first read and caches the result. The voice and
 * conferencing flags are both derived from that cached value. TrySetDisabledPolicies uses those
 * flags to blank out policy names that the SKU does not allow.
 */
using System;
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public class UserProfile : APSResource
	{
		private const string SkuStandardCode = "6QH-00002";
		private const string SkuEnterpriseCode = "6RH-00002";
		private const string SkuPlusCode = "6SH-00002";
		private const string SkuEnterprisePlusCode = "6TH-00002";
		public static readonly string ApsType = "http://www.elratix.com/LyncHPv2/userProfile/1.0";

		[JsonProperty("sku")]
		public string Sku { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("description")]
		public string Description { get; set; }

		[JsonProperty("conferencingPolicyName")]
		public string ConferencingPolicyName { get; set; }

		[JsonProperty("voicePolicyName")]
		public string VoicePolicyName { get; set; }

		[JsonProperty("archiveMessages")]
		public bool ArchiveMessages { get; set; }

		[JsonProperty("lyncIntegration")]
		public APSRelation LyncIntegration { get; set; }

		[JsonProperty("userLicenses")]
		public APSRelation UserLicenses { get; set; }

		/// <summary>
		/// Null until PolicyType is first read successfully, and nothing resets it, so changing Sku
		/// afterwards leaves PolicyType unchanged.
		/// </summary>
		private SkuTypes? _policyType;
		[JsonIgnore]
		internal SkuTypes PolicyType
		{
			get
			{
				// The ?? assignment caches only a successful mapping; an unknown or null Sku
				// throws on every read, and so do both enabled flags.
				return (_policyType = _policyType ?? ConvertToType(Sku)).Value;
			}
		}

		[JsonIgnore]
		public bool EnterpriseVoiceEnabled
		{
			get
			{
				// Plus and EnterprisePlus allow voice, Enterprise and EnterprisePlus allow
				// conferencing, and Standard allows neither.
				return PolicyType == SkuTypes.SkuEnterprisePlus ||
					   PolicyType == SkuTypes.SkuPlus;
			}
		}

		[JsonIgnore]
		public bool ConferencingEnabled
		{
			get
			{
				return PolicyType == SkuTypes.SkuEnterprisePlus ||
					   PolicyType == SkuTypes.SkuEnterprise;
			}
		}

		private SkuTypes ConvertToType(string sku)
		{
			switch (sku)
			{
				case SkuStandardCode:
					return SkuTypes.SkuStandard;
				case SkuPlusCode:
					return SkuTypes.SkuPlus;
				case SkuEnterpriseCode:
					return SkuTypes.SkuEnterprise;
				case SkuEnterprisePlusCode:
					return SkuTypes.SkuEnterprisePlus;
			}

			// The unmatched SKU string is passed as the exception's parameter name.
			throw new ArgumentOutOfRangeException(sku);
		}

		public bool TrySetDisabledPolicies()
		{
			var modified = false;
			// For example, Sku "6SH-00002" maps to SkuPlus, so a set conferencing policy name is
			// cleared while the voice policy name is kept, and the method returns true.
			if (!ConferencingEnabled && !string.IsNullOrEmpty(ConferencingPolicyName))
			{
				ConferencingPolicyName = "";
				modified = true;
			}

			if (!EnterpriseVoiceEnabled && !string.IsNullOrEmpty(VoicePolicyName))
			{
				VoicePolicyName = "";
				modified = true;
			}

			// True only if at least one name was actually cleared; names that were already empty
			// do not count as a change.
			return modified;
		}
	}
}
