namespace Elratix.Lync.Common.Interfaces
{
    public interface IOpenApiTools
    {
		void TestXmlRpc();

        UserAdEntry GetPOAUserDnByUpn(string serviceUserUpn, string domain);

		bool AddUserBinding(string login, string serviceName, string domain, int subscriptionId);

		bool RemoveUserBinding(string serviceUserUpn, string serviceName, string domain);

		string[] GetServiceUserDomains(string userLogin);

        string GetPOAVersion();
    }
}
