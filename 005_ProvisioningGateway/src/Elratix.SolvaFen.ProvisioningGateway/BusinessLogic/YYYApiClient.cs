/*
 * HTTP client for the YYY service. Each public method serializes a request object to JSON with
 * Newtonsoft.Json and POSTs it through WebRequestHelper to a path under the base URL. Any failure
 * is rethrown as YYYApiClientException with the original exception as its cause. Request fields
 * are serialized under their names exactly as written, e.g. "subscriptionId".
 */
using System;
using System.Web;
using Newtonsoft.Json;

namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic
{

   #region Requests, responses

   class AssignNumberRequest
   {
      public int subscriptionId;
      public string phoneNumber;
      public string profileName;

      public AssignNumberRequest() { }
   }

   class UnassignNumberRequest
   {
      public int subscriptionId;
      public string phoneNumber;

      public UnassignNumberRequest() { }
   }

   class RequestBlockRequest
   {
      public int subscriptionId;
      public string blockId;
      public string blockType;

      public RequestBlockRequest() { }
   };

   class RequestBlockResponse
   {
      /// <summary>
      /// Filled from the JSON returned by blocks/request.
      /// </summary>
      public int blockSize;

      public RequestBlockResponse() { }
   };

   class ReleaseBlockRequest
   {
      public int subscriptionId;
      public string blockId;

      public ReleaseBlockRequest() { }
   };

   #endregion



   /// <summary>
   /// Every message starts with a fixed prefix, and the cause is kept when one is given.
   /// </summary>
   class YYYApiClientException : Exception
   {
      public YYYApiClientException(string msg) : base("An error occurred during call the YYY client. " + msg)
      {
      }

      public YYYApiClientException(Exception cause) : base("An error occurred during call the YYY client", cause)
      {
      }

      public YYYApiClientException(string msg, Exception cause) : base("An error occurred during call the YYY client. " + msg, cause)
      {
      }
   }


   class YYYApiClient
   {
      private readonly string apiUrl;


      public YYYApiClient(string url)
      {
         if (String.IsNullOrEmpty(url))
         {
            throw new YYYApiClientException("The Access Point can't be null or empty");
         }
         apiUrl = VirtualPathUtility.AppendTrailingSlash(url);
      }

      private void ExecuteRequest<ReqType>(string action, ReqType request)
      {
         try
         {
            // Any response body is discarded.
            WebRequestHelper.GetResponse(apiUrl + action, JsonConvert.SerializeObject(request), "POST");
         }
         catch (Exception e)
         {
            throw new YYYApiClientException(e.Message, e);
         }
      }

      private RespType ExecuteRequest<ReqType, RespType>(string action, ReqType request) where RespType : class
      {
         try
         {
            var json = WebRequestHelper.GetResponse(apiUrl + action, JsonConvert.SerializeObject(request), "POST");
            // A null or empty body returns null instead of being deserialized, so RequestBlock can
            // return null.
            return String.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<RespType>(json);
         }
         catch (Exception e)
         {
            throw new YYYApiClientException(e.Message, e);
         }
      }

      public void AssignNumber(AssignNumberRequest request)
      {
         ExecuteRequest("profiles/assign", request);
      }

      public void UnassignNumber(UnassignNumberRequest request)
      {
         ExecuteRequest("profiles/unassign", request);
      }

      public RequestBlockResponse RequestBlock(RequestBlockRequest request)
      {
         return ExecuteRequest<RequestBlockRequest, RequestBlockResponse>("blocks/request", request);
      }

      public void ReleaseBlock(ReleaseBlockRequest request)
      {
         ExecuteRequest("blocks/release", request);
      }
   }
}
