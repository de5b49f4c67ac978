using System.Collections.Generic;

namespace Elratix.Lync.Common.Interfaces
{
	public interface IVoicePolicy
	{
		/// <summary>
		/// Voice policy definition. Name is the key the policy is known by.
		/// </summary>
		string Name { get; }

		string Description { get; }

		/// <summary>
		/// Gets the collection of the pstn usage records associated with the voice policy.
		/// </summary>
		IList<string> PstnUsages { get; }
	}
}
