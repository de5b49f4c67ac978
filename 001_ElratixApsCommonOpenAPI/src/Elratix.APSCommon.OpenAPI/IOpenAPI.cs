/*
 * Declares the XML-RPC proxy contract that XmlRpcProxyGen turns into a concrete client inside
 * OpenAPI, and each method names the remote pem.* call it maps to. Every method uses StructParams,
 * so its arguments travel as one struct whose member names are the C# parameter names. Parameter
 * names such as subscription_id are therefore part of the wire format and cannot be renamed
 * freely. Several overloads target the same remote method with different parameter sets, and the
 * server tells them apart by which members are present. Inheriting IXmlRpcProxy supplies the Url,
 * Credentials and request/response events that OpenAPI and OpenAPILogger use.
 */
using CookComputing.XmlRpc;

namespace Elratix.APSCommon.OpenAPI
{
	public interface IOpenAPI : IXmlRpcProxy
	{
        #region POA API methods

		[XmlRpcMethod("pem.getSubscription", StructParams = true)]
		TSubscriptionResult getSubscription(int subscription_id, bool get_resources);

        [XmlRpcMethod("pem.getAccountInfo", StructParams = true)]
        TAccountInfoResult getAccountInfo(int account_id);

		/// <summary>
		/// Both overloads call the same remote method; the struct carries either a login member or
		/// a user_id member.
		/// </summary>
		[XmlRpcMethod("pem.ad.binding.getUserInfo", StructParams = true)]
        TAdUserInfoResult getAdUserInfo(string login);
		[XmlRpcMethod("pem.ad.binding.getUserInfo", StructParams = true)]
        TAdUserInfoResult getAdUserInfo(int user_id);

        [XmlRpcMethod("pem.getUserInfo", StructParams = true)]
        TUserInfoResult getUserInfo(int user_id);

        [XmlRpcMethod("pem.getUserByLogin", StructParams = true)]
        TUserIdResult getUserByLogin(string login);

        [XmlRpcMethod("pem.getUsers", StructParams = true)]
        TUsersListResult getUsers(int subscription_id);

        [XmlRpcMethod("pem.modifyUser", StructParams = true)]
        TStatusResult modifyUser(int user_id, TUserInfoProperties[] properties);

		[XmlRpcMethod("pem.getServiceTemplate", StructParams = true)]
		TServiceTemplateResult getServiceTemplate(int st_id, bool get_resources, bool get_full_info);

		[XmlRpcMethod("pem.createDNSRecord", StructParams = true)]
		TCreateDNSRecordResult createDNSRecord(string domain_name, string host, string type, string data);

		[XmlRpcMethod("pem.deleteDNSRecord", StructParams = true)]
		TStatusResult deleteDNSRecord(int record_id);

		/// <summary>
		/// Four overloads exist. Either login or user_id identifies the user, and OpenAPI picks the
		/// variants with subscription_id only after checking that the remote signature contains
		/// that parameter.
		/// </summary>
		[XmlRpcMethod("pem.ad.binding.addUserBinding", StructParams = true)]
		TAddUserBindingResult addUserBinding(string login, string windows_domain, string service_name);
		[XmlRpcMethod("pem.ad.binding.addUserBinding", StructParams = true)]
		TAddUserBindingResult addUserBinding(string login, string windows_domain, string service_name, int subscription_id);

		[XmlRpcMethod("pem.ad.binding.addUserBinding", StructParams = true)]
		TAddUserBindingResult addUserBinding(int user_id, string windows_domain, string service_name);
		[XmlRpcMethod("pem.ad.binding.addUserBinding", StructParams = true)]
		TAddUserBindingResult addUserBinding(int user_id, string windows_domain, string service_name, int subscription_id);

		[XmlRpcMethod("pem.ad.binding.removeUserBinding", StructParams = true)]
		TStatusResult removeUserBinding(string login, string windows_domain, string service_name);

		[XmlRpcMethod("pem.exchange.enableSPLAFeature", StructParams = true)]
		TStatusResult EnableSPLAFeature(int mailbox_id, string feature_name);

		[XmlRpcMethod("pem.exchange.disableSPLAFeature", StructParams = true)]
		TStatusResult DisableSPLAFeature(int mailbox_id, string feature_name);

        /// <summary>
        /// The result carries mailbox_id for the given user.
        /// </summary>
        [XmlRpcMethod("pem.exchange.getUserMailbox", StructParams = true)]
        TUserMailboxResult GetUserMailboxId(int user_id);

        [XmlRpcMethod("pem.APS.getUserServiceInstances", StructParams = true)]
        TUserServiceInstancesResult GetUserServiceInstance(int user_id, string service_id);

        [XmlRpcMethod("pem.APS.getServiceInstances", StructParams = true)]
        TServiceInstancesResult GetServiceInstances(int application_instance_id, string service_id);

		[XmlRpcMethod("pem.APS.getSubscriptionApplicationInstances", StructParams = true)]
		TSubscriptionApplicationInstancesResult getSubscriptionApplicationInstances(int subscription_id);
       
        /// <summary>
        /// Returns the remote method's signature text, which OpenAPI searches for subscription_id
        /// before choosing an addUserBinding overload.
        /// </summary>
        [XmlRpcMethod("pem.getMethodSignature", StructParams = true)]
        TMethodSignatureResult getMethodSignature(string method_name);

        [XmlRpcMethod("pem.getUserPhotoByLogin", StructParams = true)]
        TUserPhotoResult getUserPhotoByLogin(string login);

        [XmlRpcMethod("pem.setUserPhotoByLogin", StructParams = true)]
        TStatusResult setUserPhotoByLogin(string login, string photo_contents);

        /// <summary>
        /// Takes a list of name/value report requests; OpenAPI calls it with the single name
        /// poaVersion to read the platform version.
        /// </summary>
        [XmlRpcMethod("pem.statistics.getStatisticsReport", StructParams = true)]
        TNameValuePropertiesResult getStatisticsReport(TNameValueProperty[] reports);

		#endregion POA API methods
	}
}
