/*
 * Wraps the POA OpenAPI client for connection testing, AD distinguished name lookup, adding and
 * removing user bindings, listing a user's AD domains, and reading the POA version. Methods catch
 * ApplicationException and inspect the error code of its inner PoaOpenAPIException. Codes meaning
 * a missing user or subscription become an ordinary return value, and every other error is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using Elratix.APSCommon.OpenAPI;
using Elratix.Lync.Common.Interfaces;

namespace Elratix.Lync.Common
{
  class POAOpenAPITools : IOpenApiTools
  {
    private readonly OpenAPI _openApi;

    public POAOpenAPITools(string xmlRpcUrl, string xmlRpcLogin, string xmlRpcPassword)
    {
      _openApi = new OpenAPI(xmlRpcUrl, xmlRpcLogin, xmlRpcPassword, Logger.Instance);
    }

    ///<summary>
    /// Tests XML-RPC connection to PA.
    ///</summary>
    public void TestXmlRpc()
    {
      _openApi.TestXmlRpc();
    }

    ///<summary>
    /// Gets user (AUTHD:set/get_param) DN from POA.
    ///</summary>
    public UserAdEntry GetPOAUserDnByUpn(string serviceUserUpn, string domain)
    {
      UserAdEntry result = new UserAdEntry { UserPrincipalName = serviceUserUpn, Domain = domain};
      // The DNS domain becomes a lowercase DC path fragment for matching, e.g. corp.example.com
      // gives corp,dc=example,dc=com; the first label has no DC= prefix and matches as a plain
      // substring. Domain must not be null.
      var windowsDomain = result.Domain.Replace(".", ",DC=").ToLower();

      // Up to three attempts, with a five-second sleep after each one that finds no matching
      // entry, including the last. A user whose entry never appears therefore costs about 15
      // seconds before the method returns without a DN.
      for (int i = 0; i < 3; i++)
      {
        TAdUserInfoResult adUserInfo;
        try
        {
          adUserInfo = _openApi.GetAdUserInfo(serviceUserUpn);
        }
        catch (ApplicationException ex)
        {
          var innerException = ex.InnerException as PoaOpenAPIException;
          if (innerException != null)
          {
            // A missing user or subscription is not an error: the result comes back without
            // UserExists being set and with no DN.
            if (innerException.ErrorCode == (int)POAOpenAPIErrorCodes.UserDoesNotExist || innerException.ErrorCode == (int)POAOpenAPIErrorCodes.SubscriptionDoesNotExist)
            {
              return result;
            }
          }
          throw;
        }
        // Reached only after a successful lookup, so the user is marked as existing even if no
        // entry matches the domain.
        result.UserExists = true;

        if (adUserInfo.result != null)
        {
          // The first non-empty entry whose lowercased text contains the domain fragment wins, and
          // the loop stops there.
          foreach (var adEntry in adUserInfo.result.Value.ad_entries)
          {
            Logger.Instance.Info("adEntry: {0}", adEntry);
            Logger.Instance.Info("Windows domain: {0}; adEntry.ToLower().Contains(windowsDomain): {1}", windowsDomain, !string.IsNullOrEmpty(adEntry) && adEntry.ToLower().Contains(windowsDomain));
            if (!string.IsNullOrEmpty(adEntry) && adEntry.ToLower().Contains(windowsDomain))
            {
              result.UserDistinguishedName = adEntry;
              break;
            }
          }
        }

        if (!string.IsNullOrEmpty(result.UserDistinguishedName))
        {
          break;
        }

        Logger.Instance.Info("Couldn't find ad entry. Will retry in 5 seconds.");
        System.Threading.Thread.Sleep(5000);
      }
      return result;
    }

    ///<summary>
    /// Adds a user-subscription-service binding in POA.
    /// 
    /// remarks:
    /// if user binding already exists POA repeatedly calls add_user_binding method and nothing will not be happen,
    /// there is no need to check this for idempotency
    ///</summary>
    public bool AddUserBinding(string login, string serviceName, string domain, int subscriptionId)
    {
      try
      {
        _openApi.AddUserBinding(login, domain, serviceName, subscriptionId);
      }
      catch (ApplicationException ex)
      {
        Logger.Instance.Error("OpenApi: AddUserBinding error:", ex);
        var innerException = ex.InnerException as PoaOpenAPIException;
        // Every failure is logged. Only a missing subscription turns into false; any other error
        // is rethrown, and success returns true.
        if (innerException != null && innerException.ErrorCode == (int)POAOpenAPIErrorCodes.SubscriptionDoesNotExist)
        {
          return false;
        }
        throw;        
      }
      return true;      
    }

    ///<summary>
    /// Removes a user-subscription-service binding from POA.
    ///
    /// remarks:
    /// if user binding is already missing POA repeatedly calls remove_user_binding method and nothing will not be happen,
    /// there is no need to check this for idempotency
    ///</summary>
    public bool RemoveUserBinding(string serviceUserUpn, string serviceName, string domain)
    {
      TStatusResult status = null;

      try
      {
        status = _openApi.RemoveUserBinding(serviceUserUpn, domain, serviceName);
      }
      catch (ApplicationException ex)
      {
        var innerException = ex.InnerException as PoaOpenAPIException;
        // A missing user counts as already unbound and returns true; otherwise success means a
        // returned status of zero.
        if (innerException != null && innerException.ErrorCode == (int)POAOpenAPIErrorCodes.UserDoesNotExist)
        {
          return true;
        }
        throw;
      }

      return status.status == 0;
    }

    /// <summary>
    /// Gets the names of domains allocated for the specified user.
    /// </summary>
    public string[] GetServiceUserDomains(string userLogin)
    {
      List<string> domains = new List<string>();

      try
      {
        var userResult = _openApi.GetUserByLogin(userLogin);
        // The user id from the login lookup feeds the user info call. Each service prefixed with
        // AD: has the prefix stripped, e.g. AD:corp.local yields corp.local; all other services
        // are ignored.
        if (userResult.result.HasValue)
        {
          int userId = userResult.result.Value.user_id;

          var userInfo = _openApi.GetUserInfo(userId);
          if (userInfo.result.HasValue)
          {
            var services = userInfo.result.Value.services;
            foreach (var service in services)
            {
              if (service.StartsWith("AD:"))
              {
                var domain = service.Substring("AD:".Length);
                domains.Add(domain);
              }
            }
          }
        }
      }
      catch (ApplicationException ex)
      {
        var innerException = ex.InnerException as PoaOpenAPIException;
        // An unknown user yields an empty array rather than an error.
        if (innerException != null && innerException.ErrorCode == (int)POAOpenAPIErrorCodes.UserDoesNotExist)
        {
          return new string[] { };
        }
        throw;
      }

      return domains.ToArray();
    }

    public string GetPOAVersion()
    {
      return _openApi.GetPOAVersion();
    }
  }
}
