namespace Elratix.Lync.Common.Interfaces
{
	/// <summary>
	/// Phone number of a subscriber. Check IsNotEmpty before relying on LineUri or the normalized
	/// form.
	/// </summary>
	public interface IPhoneNumber
	{
		/// <summary>
		/// Subscriber's PhoneNumber
		/// </summary>
		string LineUri { get;}

		/// <summary>
		/// Indicates that phone number is not empty
		/// </summary>
		bool IsNotEmpty { get; }

		/// <summary>
		/// Gets normalized phone number (i.e. tel:+15558765432)
		/// </summary>
		string NormalizedPhoneNumber { get; }
	}
}
