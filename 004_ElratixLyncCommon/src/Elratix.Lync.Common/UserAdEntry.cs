namespace Elratix.Lync.Common
{
	/// <summary>
	/// Class for comparing Lync domain and AD GAL domain. During comparison this class is used as the target instance,
	/// represented from Lync and Cascade's object. And AD is a second object.
	/// </summary>
	public sealed class UserAdEntry
	{
		/// <summary>
		/// Kept alongside Domain. The two are set separately, so nothing here keeps them in sync.
		/// </summary>
		public string UserPrincipalName { get; set; }
		
		/// <summary>
		/// Domain name part of UserPrincipalName string. Example: UserPrincipalName="user@example.com"; Domain="example.com";
		/// </summary>
		public string Domain { get; set; }

		/// <summary>
		/// User proxy resource path
		/// </summary>
		public string UserDistinguishedName { get; set; }

		/// <summary>
		/// Represents if a user exists in GAL.
		/// </summary>
		public bool UserExists { get; set; }
	}
}
