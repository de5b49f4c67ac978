using System.Collections.Generic;

namespace Elratix.Lync.Common.Interfaces
{
	public enum FederatedDomainList
	{
		All, AllowedDomains, BlockedDomains
	}

	public interface IFederatedDomains
	{
		FederatedDomainList ActiveDomainList { get; }

		IList<string> AllowedDomains { get; }

		IList<string> BlockedDomains { get; }
	}
}
