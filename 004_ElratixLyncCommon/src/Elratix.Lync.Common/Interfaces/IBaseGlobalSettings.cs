/*
 * Read-only connection settings: pool FQDN, preferred domain controller, Lync administrator
 * credentials, and the XML-RPC URL with its login and password.
 */
namespace Elratix.Lync.Common.Interfaces
{
    public interface IBaseGlobalSettings
    {
        string PoolFqdn { get; }

        string PreferredDomainController { get; }

        string LyncSystemAdministratorUserName { get; }
            
        string LyncSystemAdministratorPassword { get; }

        string XmlRpcUrl { get; }

        string XmlRpcLogin { get; }

        string XmlRpcPassword { get; }
    }
}
