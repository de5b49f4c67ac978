/*
 * Federation domain lists: which list is active, with Unknown as the first and default enum value,
 * plus the allowed and blocked names.
 */
using System.Collections.Generic;

namespace Elratix.Lync.Common.Interfaces
{
	public enum FederatedDomainList
	{
		Unknown, AllowDomains, BlockDomains
	}

	public interface IFederatedDomains
	{
		FederatedDomainList ActiveDomainList { get; }

		IList<string> AllowedDomains { get; }

		IList<string> BlockedDomains { get; }
	}
}
