namespace Elratix.Lync.Common.Interfaces
{
	/// <summary>
	/// Adds Lync-specific values to the base settings. Members are read-only here, so
	/// implementations decide how the values are refreshed.
	/// </summary>
	public interface IGlobalSettings : IBaseGlobalSettings
	{
		/// <summary>
		/// Gets the normalized domain used in uri of meeting path
		/// </summary>
		string BaseMeetDomain { get; }

		/// <summary>
		/// Dial-in conferencing access phone number. Updated with every new license
		/// </summary>
		string DialinUrl { get; }

		/// <summary>
		/// If true, a phone number must be assigned to be able to logon to Skype
		/// </summary>
		bool RequirePhoneNumber { get; }

		/// <summary>
		/// Windows domain, used for locating certificate
		/// </summary>
		string WindowsDomain { get; }
	}
}
