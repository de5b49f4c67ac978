/*
 * Wraps the generated IOpenAPI proxy in a typed client. The constructor sets the URL, optional
 * credentials and traffic logging, and each public method forwards one remote call through
 * CallApiMethod. CallApiMethod runs the call, and CheckPOAError then inspects the returned
 * envelope and throws when status is -1. Every failure, including that one, reaches the caller as
 * an ApplicationException. The proxy is the only state and is created once per instance.
 * AddUserBinding makes an extra getMethodSignature round trip to decide which remote overload to
 * use.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;
using CookComputing.XmlRpc;

namespace Elratix.APSCommon.OpenAPI
{
	public sealed class OpenAPI
	{
		/// <summary>
		/// One proxy is reused for every call, and TestXmlRpc also reads its Url and Credentials.
		/// </summary>
		private readonly IOpenAPI _api;

		public OpenAPI(string url, string login, string password)
            : this(url, login, password, null)
		{ }

        public OpenAPI(string url, string login, string password, ILogger logger)
		{
			_api = XmlRpcProxyGen.Create<IOpenAPI>();
			_api.Url = url;

			// Credentials are set only when both login and password are non-empty; otherwise
			// requests are sent without authentication.
			if (!string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(password))
                _api.Credentials = new NetworkCredential(login, password);

            // A null logger is replaced by DefaultLogger inside OpenAPILogger. Attach hooks the
            // proxy's request and response events so that the XML of each call is logged.
            OpenAPILogger apiLogger = new OpenAPILogger(logger);
            apiLogger.Attach(_api);
		}

        public TUserPhotoResult GetUserPhoto(string login)
		{
            return CallApiMethod(() => _api.getUserPhotoByLogin(login));
		}

        public TStatusResult SetUserPhoto(string login, string photoContents)
		{
            return CallApiMethod(() => _api.setUserPhotoByLogin(login, photoContents));
		}

        public TSubscriptionResult GetSubscription(int subscriptionId)
		{
			return CallApiMethod(() => _api.getSubscription(subscriptionId, false));
		}

		public TAdUserInfoResult GetAdUserInfo(string login)
		{
			return CallApiMethod(() => _api.getAdUserInfo(login));
		}

		public TAdUserInfoResult GetAdUserInfo(int userId)
		{
			return CallApiMethod(() => _api.getAdUserInfo(userId));
		}

		/// <summary>
		/// When subscriptionId is null, short-circuiting skips the signature probe and the
		/// three-argument call is made. When it has a value, getMethodSignature is queried first.
		/// If the server's signature lacks subscription_id, the subscription is dropped and the
		/// three-argument form is used.
		/// </summary>
		public TAddUserBindingResult AddUserBinding(string login, string windowsDomain, string serviceName, int? subscriptionId = null)
		{
            return (subscriptionId == null || !IsSubscriptionIdSupportedInBinding())
				? CallApiMethod(() => _api.addUserBinding(login, windowsDomain, serviceName))
				: CallApiMethod(() => _api.addUserBinding(login, windowsDomain, serviceName, subscriptionId.Value));
		}

        public TAddUserBindingResult AddUserBinding(int userId, string windowsDomain, string serviceName, int? subscriptionId = null)
		{
            return (subscriptionId == null || !IsSubscriptionIdSupportedInBinding())
				? CallApiMethod(() => _api.addUserBinding(userId, windowsDomain, serviceName))
				: CallApiMethod(() => _api.addUserBinding(userId, windowsDomain, serviceName, subscriptionId.Value));
		}

		public TStatusResult RemoveUserBinding(string login, string windowsDomain, string serviceName)
		{
			return CallApiMethod(() => _api.removeUserBinding(login, windowsDomain, serviceName));
		}
        
        public TUserInfoResult GetUserInfo(int userId)
        {
            return CallApiMethod(() => _api.getUserInfo(userId));
        }

        public TAccountInfoResult GetAccountInfo(int accountId)
        {
            return CallApiMethod(() => _api.getAccountInfo(accountId));
        }

        public TUserIdResult GetUserByLogin(string login)
        {
            return CallApiMethod(() => _api.getUserByLogin(login));
        }

        public TUsersListResult GetUsers(int subscriptionId)
        {
            return CallApiMethod(() => _api.getUsers(subscriptionId));
        }

        public TStatusResult ModifyUser(int userId, TUserInfoProperties[] properties)
        {
            return CallApiMethod(() => _api.modifyUser(userId, properties));
        }

		public TServiceTemplateResult GetServiceTemplate(int serviceTemplateId)
		{
			return CallApiMethod(() => _api.getServiceTemplate(serviceTemplateId, true, true));
		}

		public TCreateDNSRecordResult CreateDNSRecord(string domainName, string host, string type, string data)
		{
			return CallApiMethod(() => _api.createDNSRecord(domainName, host, type, data));
		}

		public TStatusResult DeleteDNSRecord(int recordId)
		{
			return CallApiMethod(() => _api.deleteDNSRecord(recordId));
		}

		public TStatusResult EnableSplaFeature(int userId, string splaFeature)
		{
			return CallApiMethod(() => _api.EnableSPLAFeature(userId, splaFeature));
		}

		public TStatusResult DisableSplaFeature(int userId, string splaFeature)
		{
			return CallApiMethod(() => _api.DisableSPLAFeature(userId, splaFeature));
		}

        public TUserServiceInstancesResult GetUserServiceInstance(int userId, string serviceId)
        {
            return CallApiMethod(() => _api.GetUserServiceInstance(userId, serviceId));
        }

        public TServiceInstancesResult GetServiceInstances(int applicationInstanceId, string serviceId)
        {
            return CallApiMethod(() => _api.GetServiceInstances(applicationInstanceId, serviceId));
        }

        public TSubscriptionApplicationInstancesResult GetSubscriptionApplicationInstances(int subscriptionId)
        {
            return CallApiMethod(() => _api.getSubscriptionApplicationInstances(subscriptionId));
        }

        public TUserMailboxResult GetUserMailboxId(int userId)
        {
            return CallApiMethod(() => _api.GetUserMailboxId(userId));            
        }

		/// <summary>
		/// Requests the statistics report for the single key poaVersion and scans the returned
		/// pairs for that name. If no pair matches, an ApplicationException is thrown.
		/// </summary>
		public string GetPOAVersion()
		{
            var statistics = CallApiMethod(() => _api.getStatisticsReport(new [] { new TNameValueProperty("poaVersion", "") }));
			foreach (TNameValueProperty property in statistics.result)
			{
				if (property.name == "poaVersion")
					return property.value;
			}
			throw new ApplicationException("poaVersion property not found");
		}

		// to test the XML-RPC connection
		public void TestXmlRpc()
		{
			// Posts a minimal XML body straight to the endpoint with WebClient, bypassing XML-RPC,
			// and ignores the response. The proxy credentials are reused only if they are a
			// NetworkCredential. Any exception is rethrown as an ApplicationException carrying the
			// original message.
			try
			{
				var credentials = _api.Credentials as NetworkCredential;

			    WebClient client = credentials == null
			                        ? new WebClient()
			                        : new WebClient { Credentials = _api.Credentials };

				client.UploadString(_api.Url, @"<xml></xml>");
			}
			catch (Exception ex)
			{
				throw new ApplicationException(ex.Message, ex.InnerException);
			}
		}

        private bool IsSubscriptionIdSupportedInBinding()
        {
            // This runs once per AddUserBinding call that has a subscription id, so that path
            // costs two round trips. The check is a plain substring test on the returned signature
            // text.
            var response = CallApiMethod(() => _api.getMethodSignature("pem.ad.binding.addUserBinding"));
            return response.signature.Contains("subscription_id");
        }

        // this is to avoid boilerplate code:
        // check for POA errors and other top-level error handling
        private T CallApiMethod<T>(APIMethod<T> method) where T : ExceptionWrapper
        {
            // A PoaOpenAPIException thrown by CheckPOAError is raised inside this try, so the
            // general handler catches and wraps it. Callers must read InnerException to reach
            // ExceptionTypeId and ErrorCode.
            try
            {
                T result = method();  // call method provided as parameter
                CheckPOAError(result);
                return result;
            }
            catch (XmlRpcFaultException ex)
            {
                // Fault code and fault string are joined with no separator, so code 5 with the
                // string 'bad' gives 'Fault Response: 5bad'.
                throw new ApplicationException("Fault Response: " + ex.FaultCode + ex.FaultString, ex);
            }
            catch (WebException ex)
            {
                throw new ApplicationException("WebException: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ex.Message, ex);
            }
        }

		// if POA error returned we need to obtain error_code and extype_id
		// extype_id is helpfull for difinition what error was occurred. 
		// See POAOpenAPIExceptionTypes for concrete extype_id meaning
		private static void CheckPOAError(ExceptionWrapper response)
		{
            // A missing status, or any value other than -1, counts as success, and the method
            // returns without throwing.
            if (response.status.HasValue && response.status.Value == -1)
            {
                var hash = (XmlRpcStruct)response.properties;
                var sb   = new StringBuilder();

                if (hash != null)
                {
                    // Each entry becomes 'key = value,' and the final comma is trimmed; properties
                    // {a: 1, b: 2} produce 'a = 1,b = 2', in the hashtable's enumeration order.
                    foreach (DictionaryEntry entry in hash)
                        sb.AppendFormat("{0} = {1},", entry.Key, entry.Value);

                    if (sb.Length != 0)
	        			sb.Remove(sb.Length - 1, 1);
                }

                // Absent parts get placeholders. A response with no message, extype_id, module or
                // properties yields 'POA Error: <None>, extype id: <Unknown>, module_id: <None>,
                // (<Empty>)'.
                string fullMessage = string.Format("POA Error: {0}, extype id: {1}, module_id: {2}, ({3})",
                    string.IsNullOrEmpty(response.error_message) ? "<None>" : response.error_message,
                    response.extype_id.HasValue ? response.extype_id.Value.ToString() : "<Unknown>",
                    string.IsNullOrEmpty(response.module_id) ? "<None>" : response.module_id,
                    string.IsNullOrEmpty(sb.ToString()) ? "<Empty>" : sb.ToString());

                // A missing extype_id or error_code is passed as 0.
                throw new PoaOpenAPIException(fullMessage, response.extype_id ?? 0, response.error_code ?? 0, response.properties as Hashtable);
            }
		}

		/// <summary>
		/// Parameterless call shape used to hand each proxy invocation to CallApiMethod. The
		/// constraint guarantees that every result has the status envelope CheckPOAError reads.
		/// </summary>
		private delegate T APIMethod<T>() where T: ExceptionWrapper;
	}
}
