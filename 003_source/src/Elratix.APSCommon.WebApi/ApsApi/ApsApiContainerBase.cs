/*
 * Wraps the HTTP calls that resource containers make to the APS API, with synchronous and
 * task-based versions of each. Requests are built through the shared ApsApiContext: Set and Remove
 * build POST, PUT or DELETE requests, and Get and List build GET requests with filter conditions
 * in the query string. Every request then goes through the same response path. GetResponseInternal
 * or GetResponseAsyncInternal turns failures with a JSON error body into ApsException.
 * GetResponseBody reads and logs the body. DeserializeResponse maps it to the caller's type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Elratix.APSCommon.WebApi.ApsApi
{
    #region Container base

    public abstract class ApsContainerBase
    {
        /// <summary>
        /// Every request goes through this context; derived containers reach it through the Context
        /// property.
        /// </summary>
        private readonly ApsApiContext _context;

        protected ApsContainerBase(ApsApiContext context)
        {
            _context = context;
        }

        public ApsApiContext Context
        {
            get { return _context; }
        }

        #region Common methods

        /// <summary>
        /// Serialises the resource and returns the server's reply deserialised as the same type;
        /// create chooses POST over PUT.
        /// </summary>
        protected T Set<T>(string href, T resource, bool create)
        {
            HttpWebRequest request = CreateSetRequest(href, resource, create);

            return GetResponse<T>(request);
        }

        protected void Remove(string resourceHref)
        {
            var request = Context.CreateRequest(resourceHref, HttpMethod.Delete.Method, null);

            WaitResponse(request);
        }

        protected Task RemoveAsync(string resourceHref)
        {
            var request = Context.CreateRequest(resourceHref, HttpMethod.Delete.Method, null);

            return WaitResponseAsync(request);
        }

        /// <summary>
        /// AppendTrailingSlash keeps the id from fusing with the last segment, so "/items" and "5"
        /// give "/items/5".
        /// </summary>
        protected void Remove(string collectionHref, string resourceId)
        {
            var resourceHref = VirtualPathUtility.AppendTrailingSlash(collectionHref) + resourceId;

            Remove(resourceHref);
        }

        protected Task RemoveAsync(string collectionHref, string resourceId)
        {
            var resourceHref = VirtualPathUtility.AppendTrailingSlash(collectionHref) + resourceId;

            return RemoveAsync(resourceHref);
        }

        protected Task<T> SetAsync<T>(string href, T resource, bool create)
        {
            HttpWebRequest request = CreateSetRequest(href, resource, create);

            return GetResponseAsync<T>(request);
        }

        protected HttpWebRequest CreateSetRequest<T>(string href, T resource, bool create)
        {
            // Null properties are left out of the body, so a PUT sends only the members that are
            // set.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            return Context.CreateRequest(href, create ? "POST" : "PUT", JsonConvert.SerializeObject(resource, settings));
        }

        protected T Get<T>(string href, ApsResourceFilter filter = null)
        {
            var request = CreateGetRequest(href, filter);

            return GetResponse<T>(request);
        }

        protected Task<T> GetAsync<T>(string href, ApsResourceFilter filter = null)
        {
            var request = CreateGetRequest(href, filter);

            return GetResponseAsync<T>(request);
        }

        private HttpWebRequest CreateGetRequest(string href, ApsResourceFilter filter)
        {
            // Conditions are joined with commas after "?", and leading slashes are trimmed. A null
            // filter still leaves a bare "?". For example, "/aps/x" with conditions a and b
            // becomes "aps/x/?a,b".
            return Context.CreateRequest(string.Format("{0}?{1}", VirtualPathUtility.AppendTrailingSlash(href), filter == null ? null : string.Join(",", filter.Conditions)).TrimStart('/'), WebRequestMethods.Http.Get, null);
        }

        protected IEnumerable<T> List<T>(string href, ApsResourceFilter filter = null)
        {
            // A caller-supplied limit means the caller controls paging, so one request is made and
            // a null reply becomes an empty list.
            if (filter != null && filter.Contains("limit"))
            {
                return Get<List<T>>(href, filter) ?? new List<T>();
            }

            // Without a limit, pages are fetched in turn until one comes back shorter than
            // PageSize. With pages of PageSize, PageSize and then fewer items, three requests are
            // made. If the total is an exact multiple of PageSize, a final empty page ends the
            // loop.
            var rangedFilter = new ApsResourceRangedFilter(filter);

            List<T> resources;
            var result = new List<T>();
            do
            {
                resources = Get<List<T>>(href, rangedFilter.GetNext()) ?? new List<T>();
                result.AddRange(resources);
            } while (resources.Count == ApsResourceRangedFilter.PageSize);

            return result;
        }

        protected Task<IEnumerable<T>> ListAsync<T>(string href, ApsResourceFilter filter = null)
        {
            if (filter != null && filter.Contains("limit"))
            {
                return GetAsync<List<T>>(href, filter).ContinueWith<IEnumerable<T>>(task => task.Result ?? new List<T>());
            }

            var rangedFilter = new ApsResourceRangedFilter(filter);

            // Only the first page is fetched asynchronously. Later pages are fetched with the
            // blocking Get inside the continuation, which appends them to the same list.
            return GetAsync<List<T>>(href, rangedFilter.GetNext()).ContinueWith<IEnumerable<T>>(task =>
            {
                var currentResources = task.Result ?? new List<T>();
                var result = currentResources;

                while (currentResources.Count == ApsResourceRangedFilter.PageSize)
                {
                    currentResources = Get<List<T>>(href, rangedFilter.GetNext()) ?? new List<T>();
                    result.AddRange(currentResources);
                }

                return result;
            });
        }

        /// <summary>
        /// A WebException whose body starts with "{" becomes an ApsException carrying the HTTP
        /// status and the error and message fields. Any other body, including an empty one,
        /// rethrows the original exception. Every failure is logged first.
        /// </summary>
        private static HttpWebResponse GetResponseInternal(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException webEx)
            {
                LogHelper.Error(string.Format("Outgoing request: response error {0}: {1}", webEx.GetType().FullName, webEx.Message));
                // Reading the body here consumes the error response stream, so it cannot be read
                // again later.
                var body = GetResponseBody(webEx.Response);
                if (string.IsNullOrEmpty(body) || !body.TrimStart().StartsWith("{"))
                {
                    throw;
                }

                var exception = JsonConvert.DeserializeObject<ApsControllerException>(body);
                throw new ApsException(((HttpWebResponse)webEx.Response).StatusCode, exception.Error, exception.Message);
            }
            catch (Exception ex)
            {
                LogHelper.Error(string.Format("Outgoing request: response error {0}: {1}", ex.GetType().FullName, ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Same mapping as GetResponseInternal, applied to each inner exception of a faulted task.
        /// A single result is thrown on its own, and several are wrapped in a new
        /// AggregateException.
        /// </summary>
        private static Task<HttpWebResponse> GetResponseAsyncInternal(HttpWebRequest request)
        {
            return
                request.GetResponseAsync()
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted && task.Exception != null)
                        {
                            var exceptions = new List<Exception>();
                            foreach (var innerEx in task.Exception.InnerExceptions)
                            {
                                LogHelper.Error(string.Format("Outgoing request: response error {0}: {1}", innerEx.GetType().FullName, innerEx.Message));
                                var webEx = innerEx as WebException;
                                if (webEx != null)
                                {
                                    var body = GetResponseBody(webEx.Response);
                                    if (string.IsNullOrEmpty(body) || !body.TrimStart().StartsWith("{"))
                                    {
                                        exceptions.Add(webEx);
                                    }
                                    else
                                    {
                                        var exception = JsonConvert.DeserializeObject<ApsControllerException>(body);
                                        exceptions.Add(new ApsException(((HttpWebResponse)webEx.Response).StatusCode, exception.Error, exception.Message));
                                    }
                                }
                                else
                                {
                                    exceptions.Add(innerEx);
                                }
                            }

                            throw exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions);
                        }

                        // On success, or on a fault with no exception, Result returns the
                        // response. Result rethrows if the task did not complete normally.
                        return (HttpWebResponse)task.Result;
                    });
        }

        /// <summary>
        /// Returns null only for a null response. The status line and the full body are logged at
        /// debug level.
        /// </summary>
        protected static string GetResponseBody(WebResponse response)
        {
            if (response == null)
            {
                return null;
            }

            var httpResponse = response as HttpWebResponse;
            if (httpResponse != null)
            {
                LogHelper.Debug(string.Format("Outgoing request: response: {0} {1}", httpResponse.StatusCode, httpResponse.StatusDescription));
            }

            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var bodyString = reader.ReadToEnd();
                LogHelper.Debug("Outgoing request: response body:\n" + bodyString);
                return bodyString;
            }
        }

        /// <summary>
        /// The response is disposed after its body is read, so callers receive only the
        /// deserialised value.
        /// </summary>
        protected static T GetResponse<T>(HttpWebRequest request)
        {
            using (var response = GetResponseInternal(request))
            {
                return DeserializeResponse<T>(GetResponseBody(response));
            }
        }

        /// <summary>
        /// Reads and discards the body so that it is logged and the response is closed.
        /// </summary>
        protected static void WaitResponse(HttpWebRequest request)
        {
            using (var response = GetResponseInternal(request))
            {
                GetResponseBody(response);
            }
        }

        protected static Task<T> GetResponseAsync<T>(HttpWebRequest request)
        {
            return
                GetResponseAsyncInternal(request).ContinueWith(task =>
                {
                    // If the request faulted, Result rethrows here, so the returned task faults
                    // with the mapped exception.
                    using (var response = task.Result)
                    {
                        return DeserializeResponse<T>(GetResponseBody(response));
                    }
                });
        }

        protected static Task WaitResponseAsync(HttpWebRequest request)
        {
            return
                GetResponseAsyncInternal(request).ContinueWith(task =>
                {
                    using (var response = task.Result)
                    {
                        GetResponseBody(response);
                        return;
                    }
                });
        }

        private static T DeserializeResponse<T>(string responseBody)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Include
            };

            // Brackets are stripped only for this emptiness test. A body of "[]" or whitespace
            // yields default(T), which List and ListAsync turn into an empty list. The untrimmed
            // body is what gets deserialised.
            var trimmed = responseBody.Trim().TrimStart('[').TrimEnd(']');
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                return JsonConvert.DeserializeObject<T>(responseBody, settings);
            }

            return default(T);
        }

        #endregion

        /// <summary>
        /// Shape of a JSON error body; only its "error" and "message" fields are read.
        /// </summary>
        protected struct ApsControllerException
        {
            [JsonProperty("error")]
            public string Error { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }
    }

    #endregion
}
