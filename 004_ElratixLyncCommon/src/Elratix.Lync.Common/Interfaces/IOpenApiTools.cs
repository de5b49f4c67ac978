namespace Elratix.Lync.Common.Interfaces
{
  /// <summary>
  /// Defines a set of methods for OpenAPI Tools calls.
  /// XML-RPC connection tester is supplied as a part of OpenAPI because PowerShell provider checks POA availability using it.
  /// </summary>
  public interface IOpenApiTools
  {
    /// <summary>
    /// Tests XML-RPC connection to PA.
    /// </summary>
    void TestXmlRpc();

    ///<summary> 
    ///Gets user (AUTHD:set/get_param) DN from POA.
    ///</summary>
    UserAdEntry GetPOAUserDnByUpn(string serviceUserUpn, string domain);

    ///<summary>
    /// Adds a user-subscription-service binding in POA.
    /// 
    /// remarks:
    /// if user binding already exists POA repeatedly calls add_user_binding method and nothing will not be happen,
    /// there is no need to check this for idempotency
    ///</summary>
    bool AddUserBinding(string login, string serviceName, string domain, int subscriptionId);

    ///<summary>
    /// Removes a user-subscription-service binding from POA.
    ///
    /// remarks:
    /// if user binding is already missing POA repeatedly calls remove_user_binding method and nothing will not be happen,
    /// there is no need to check this for idempotency
    ///</summary>
    bool RemoveUserBinding(string login, string serviceName, string domain);

    /// <summary>
    /// Looks up the domains of the given service user login in POA and returns them as an array.
    /// </summary>
    string[] GetServiceUserDomains(string userLogin);

    /// <summary>
    /// Returns the POA version as text. The format is up to the implementation.
    /// </summary>
    string GetPOAVersion();
  }
}
