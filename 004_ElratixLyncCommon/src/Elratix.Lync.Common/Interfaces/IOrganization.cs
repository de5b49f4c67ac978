/*
 * Read-only organization data: its Id, federation switch and domains, and AD-only photos flag.
 */
namespace Elratix.Lync.Common.Interfaces
{
	public interface IOrganization
	{
		string Id { get; }

		bool EnableFederation { get; }

		IFederatedDomains FederatedDomains { get; }

		bool EnablePhotosFromADOnly { get; }
	}
}
