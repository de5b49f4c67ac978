namespace Elratix.Lync.Common.Interfaces
{
	public interface IUser
	{
		/// <summary>
		/// Subscriber ID in Cascade
		/// </summary>
		string Id { get; }

		/// <summary>
		/// Name of Lync service that binded with user's login
		/// </summary>
		string BindingServiceName { get; }

		/// <summary>
		/// Subscriber's login
		/// </summary>
		string Login { get; set; }

		/// <summary>
		/// Subscriber's Distinguished Name in AD
		/// </summary>
		string DistinguishedName { get; set; }

		bool ArchiveMessages { get; }

		string ConferencingPolicyName { get; }

		string UserDomain { get; }
		/// <summary>
		/// Previous domain, read together with IsDomainChanged when a user moves between domains.
		/// </summary>
		string OldUserDomain { get; }

		bool IsDomainChanged { get; }

		string VoicePolicyName { get; }

		bool VoiceEnabled { get; }

		string Extension { get; }

	}
}
