/*
 * Adapts a user license and a user profile into one IUser. Most members read through to those two
 * objects, and the setters for Login and DisplayName write back to the license. The login domain
 * is cached. Setting Login clears that cache, so code that needs IsDomainChanged must store
 * OldUserDomain before assigning the new login.
 */
using Elratix.Lync.Common.Interfaces;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public class User : IUser
	{
		/// <summary>
		/// The same binding name is returned for every user.
		/// </summary>
		internal static readonly string LyncServiceBindingName = "Lync Hosting Pack";
		private readonly UserLicense _userLicense;
		private readonly UserProfile _userProfile;
		/// <summary>
		/// Cache for UserDomain. A null or empty value means recompute on the next read.
		/// </summary>
		private string _userDomain;

		public User(UserLicense userLicense, UserProfile userProfile)
		{
			_userLicense = userLicense;
			_userProfile = userProfile;
		}

		/// <summary>
		/// Reads _userLicense.APS with no null check, so the license must carry APS info.
		/// </summary>
		public string Id { get { return _userLicense.APS.Id; } }
		public string BindingServiceName { get { return LyncServiceBindingName; } }
		public string Login { 
			get { return _userLicense.Login; }
			set
			{
				_userLicense.Login = value;
				// clear domain cache
				_userDomain = null;
			}
		}
		/// <summary>
		/// Not backed by the license or the profile, so it holds only what a caller sets.
		/// </summary>
		public string DistinguishedName { get; set; }
		public bool ArchiveMessages { get { return _userProfile.ArchiveMessages; } }

		public string ConferencingPolicyName
		{
			get
			{
				// When conferencing is disabled, the shared disabled policy name wins over
				// whatever policy the profile names.
				if (!_userProfile.ConferencingEnabled)
					return ConferencingPolicy.DisabledPolicyName;
				return _userProfile.ConferencingPolicyName;
			}
		}

		// helper property that provides easy access to the UserDomain property
		public string UserDomain {
			get
			{
				// A login without '@' yields an empty domain. That value is not cached, so it is
				// recomputed on every read.
				if (string.IsNullOrEmpty(_userDomain))
					_userDomain = GetUserDomain(_userLicense.Login);
				return _userDomain;
			}
		}

		// helper property for saving old user domain to compare it to the new one after login update
		public string OldUserDomain { get; set; }

		// helper property for checking whether domain of login has been changed
		public bool IsDomainChanged
		{
			get
			{
				// False whenever OldUserDomain is empty, so a user with no saved domain never
				// counts as changed.
				return (!string.IsNullOrEmpty(OldUserDomain) && UserDomain != OldUserDomain);
			}
		}

		public string VoicePolicyName { get { return _userProfile.VoicePolicyName; } }
		public bool VoiceEnabled { get { return _userLicense.EnterpriseVoiceEnabled; } }
		public string DisplayName
		{
			get { return _userLicense.DisplayName; }
			set { _userLicense.DisplayName = value; }
		}
		public string Extension { 
			// A missing extension becomes an empty string rather than null.
			get { return _userLicense.Extension == null ? "" : _userLicense.Extension.ToString(); }
		}

		/// <summary>
		/// Splits at the first '@' only, so "a@b@c" returns "b@c". Null, empty or '@'-free input
		/// returns an empty string.
		/// </summary>
		public static string GetUserDomain(string userName)
		{
			const char atSign = '@';
			if (!string.IsNullOrEmpty(userName))
			{
				string[] parts = userName.Split(new char[]
				{
					atSign
				}, 2);
				if (parts.Length > 1)
				{
					return parts[1];
				}
			}
			return string.Empty;
		}
	}
}
