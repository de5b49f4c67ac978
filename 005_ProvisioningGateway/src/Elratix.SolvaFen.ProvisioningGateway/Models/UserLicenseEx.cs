/*
 * Extends the user license with the whole service user record, serialized as serviceUserInfo. Both
 * constructors still run the base constructor, so the APS type is always stamped.
 */
using Newtonsoft.Json;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public class UserLicenseEx : UserLicense
	{
		public UserLicenseEx()
		{
		}

		public UserLicenseEx(APSServiceUser serviceUser)
			: base(serviceUser)
		{
			ServiceUserInfo = serviceUser;
		}

		[JsonProperty("serviceUserInfo")]
		public APSServiceUser ServiceUserInfo { get; set; }
	}
}
