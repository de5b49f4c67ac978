/*
 * Holds the per-request identity used to call back to an APS controller: instance, resource and
 * transaction ids taken from request headers, plus a lazily resolved controller URI.
 * ApsControllerUri prefers a URI the CertificatesStore holds for the instance. Otherwise it falls
 * back to the APS-Controller-URI header, which may have its host replaced by the caller's address
 * after a probe request whose outcome is cached in the ASP.NET cache. CreateRequest builds
 * HttpWebRequests that carry the instance's client certificate and the resource and transaction
 * headers. Derived contexts reuse the store and URI resolver while dropping or replacing one id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Caching;


namespace Elratix.APSCommon.WebApi.ApsApi
{
    public class ApsApiContext
    {
        private const string APS_CONTROLLER_URI_HEADER_NAME = "APS-Controller-URI";
        private const string APS_TRANSACTION_ID_HEADER_NAME = "APS-Transaction-ID";
        private const string APS_INSTANCE_ID_HEADER_NAME = "APS-Instance-ID";
        private const string APS_RESOURCE_ID_HEADER_NAME = "APS-Resource-ID";
        private const string APS_REQUEST_ID_HEADER_NAME = "Aps-Request-Id";

        private readonly CertificatesStore _certificatesStore;

        /// <summary>
        /// Deferred, so the header lookup, probe request and HttpContext are touched only when the
        /// store has no URI for the instance; derived contexts share this same closure and its
        /// request.
        /// </summary>
        private readonly Func<Uri> _getApsControllerUriFromRequest;

        private readonly string _resourceId;
        private readonly string _transactionId;
        private readonly string _instanceId;
        
        /// <summary>
        /// Derived contexts, created on first access and then reused.
        /// </summary>
        private ApsApiContext _applicationContext;
        private ApsApiContext _nonTransactionalContext;

        public static string GetInstanceId(HttpRequestMessage request)
        {
            // Returns null when the header is missing, but still throws if it appears with more
            // than one value.
            return GetHeaderValue(request.Headers, APS_INSTANCE_ID_HEADER_NAME, false);
        }

        /// <summary>
        /// No URI resolver is supplied here, so ApsControllerUri depends on the store holding a URI
        /// for this instance.
        /// </summary>
        public ApsApiContext(CertificatesStore certificatesStore, string instanceId, string resourceId, string transactionId)
            : this(certificatesStore, null, instanceId, resourceId, transactionId)
        {
        }

        /// <summary>
        /// The instance id is read with the throwing default, so building from a request without
        /// APS-Instance-ID fails at once; resource and transaction ids are optional and become
        /// null.
        /// </summary>
        public ApsApiContext(CertificatesStore certificatesStore, HttpRequestMessage request, bool useHttpContextRequestHost)
            : this(certificatesStore, () => GetApsControllerUriFromRequest(certificatesStore, request, useHttpContextRequestHost, true),
                GetHeaderValue(request.Headers, APS_INSTANCE_ID_HEADER_NAME), GetHeaderValue(request.Headers, APS_RESOURCE_ID_HEADER_NAME, false),
                GetHeaderValue(request.Headers, APS_TRANSACTION_ID_HEADER_NAME, false))
        {
        }

        private ApsApiContext(CertificatesStore certificatesStore, Func<Uri> getApsControllerUriFromRequest,
            string instanceId, string resourceId, string transactionId)
        {
            _certificatesStore = certificatesStore;
            _getApsControllerUriFromRequest = getApsControllerUriFromRequest;
            _instanceId = instanceId;
            _resourceId = resourceId;
            _transactionId = transactionId;
        }

        /// <summary>
        /// True only for exactly one non-empty APS-Instance-ID value; several values throw rather
        /// than return false.
        /// </summary>
        public static bool IsValid(HttpRequestMessage request)
        {
            return !string.IsNullOrEmpty(GetHeaderValue(request.Headers, APS_INSTANCE_ID_HEADER_NAME, false));
        }

        public Uri ApsControllerUri
        {
            // Recomputed on every access: the store is asked first, and the request-based
            // resolver, with its possible probe, runs only when the store returns null.
            get { return _certificatesStore.GetControllerUri(InstanceId) ?? _getApsControllerUriFromRequest(); }
        }

        public string ResourceId
        {
            get { return _resourceId; }
        }

        public string TransactionId
        {
            get { return _transactionId; }
        }

        public string InstanceId
        {
            get { return _instanceId; }
        }

        public ApsApiContext ApplicationContext
        {
            get
            {
                // A context without a resource is already application-level and returns itself;
                // otherwise one copy without the resource id is built and reused, and
                // LazyInitializer publishes a single result even if the factory runs more than
                // once under contention.
                return LazyInitializer.EnsureInitialized(ref _applicationContext,
                    () => (_resourceId == null) ? this : new ApsApiContext(
                        _certificatesStore, _getApsControllerUriFromRequest, InstanceId, null, TransactionId));
            }
        }

        public ApsApiContext GetResourceContext(string resourceId)
        {
            // Same id, including null on both sides, returns this context; any other id gives a
            // fresh context that is not cached.
            return (_resourceId == resourceId) ? this : new ApsApiContext(
                _certificatesStore, _getApsControllerUriFromRequest, InstanceId, resourceId, TransactionId);
        }

        public ApsApiContext NonTransactionalContext
        {
            get
            {
                // Same pattern as ApplicationContext, dropping only the transaction id so requests
                // made through it carry no APS-Transaction-ID header.
                return LazyInitializer.EnsureInitialized(ref _nonTransactionalContext,
                    () => (_transactionId == null) ? this : new ApsApiContext(
                        _certificatesStore, _getApsControllerUriFromRequest, InstanceId, ResourceId, null));
            }
        }

        /// <summary>
        /// Removes any existing value before adding, so the response ends with one transaction
        /// header equal to this context's id; nothing changes when the id is null or empty.
        /// </summary>
        public void ApplyTransactionId(HttpResponseHeaders headers)
        {
            if (!string.IsNullOrEmpty(TransactionId))
            {
                if (headers.Contains(APS_TRANSACTION_ID_HEADER_NAME))
                {
                    headers.Remove(APS_TRANSACTION_ID_HEADER_NAME);
                }

                headers.Add(APS_TRANSACTION_ID_HEADER_NAME, TransactionId);
            }
        }

        public HttpWebRequest CreateRequest(string href, string httpMethod = "GET", string json = null)
        {
            // The controller URI and the instance's PEM certificate are looked up again on each
            // call.
            return CreateRequest(ApsControllerUri, _certificatesStore.Get(InstanceId), ResourceId, TransactionId, href, httpMethod, json);
        }

        /// <summary>
        /// Matches certificates in the built chain against the thumbprints of the stored APS
        /// certificate; the loop starts at index 1 when the chain has more than one element, so the
        /// presented certificate itself is compared only when it is the sole element.
        /// </summary>
        public static bool IsControllerCertificateValid(X509Certificate2 certificate, string pemCertificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }
            X509Chain chain = new X509Chain(true)
            {
                ChainPolicy =
                {
                    RevocationMode = X509RevocationMode.Offline
                }
            };

            // Build fills ChainElements with whatever chain it can assemble, with revocation
            // checked offline only; the decision below rests on those elements alone.
            chain.Build(certificate);

            // get aps thumbprint
            if (string.IsNullOrEmpty(pemCertificate))
                throw new ApplicationException("Cannot get Aps controller certificate from Certificate Store.");

            var apsCertificate = CertificateHolder.Create(pemCertificate, false).GetCertificate(null);

            if (string.IsNullOrEmpty(apsCertificate.Thumbprint))
            {
                throw new ApplicationException("Thumbprint of Aps controller certificate is null");
            }

            // Spaces are removed and the value split on commas and semicolons, compared
            // case-insensitively; e.g. "AB CD;ef01" gives {"ABCD","ef01"}, which matches a chain
            // thumbprint "EF01".
            var apsThumbprints = new HashSet<string>(apsCertificate.Thumbprint.Replace(" ", "").Split(',', ';'),
               StringComparer.OrdinalIgnoreCase);
            
            if (chain.ChainElements.Count <= 0)
                return false;

            for (var chainElementIndex = chain.ChainElements.Count > 1 ? 1 : 0; chainElementIndex < chain.ChainElements.Count; chainElementIndex++)
            {
                var chainElement = chain.ChainElements[chainElementIndex];

                var current = chainElement.Certificate;

                if (current != null && current.Thumbprint != null)
                {
                    if (apsThumbprints.Contains(current.Thumbprint)) // we are using IgnoreCase Comparer
                        return true;
                }

            }
            
            return false;
        }

        /// <summary>
        /// Builds but does not send the request; any body is written here, so callers get a request
        /// ready for GetResponse. Uses HTTP/1.0, a 300-second timeout (300000 ms) and a new GUID in
        /// Aps-Request-Id each time.
        /// </summary>
        internal static HttpWebRequest CreateRequest(Uri apsControllerUri, string pemCertificate,
            string resourceId, string transactionId, string href, string httpMethod, string json)
        {
            var timer = new Stopwatch();
 
            timer.Start();

            LogHelper.Debug(string.Format("Outgoing request: start creating: [method:{0}; href:{1}; json:[{2}]]...", 
                httpMethod, href, json));


            ServicePointManager.ServerCertificateValidationCallback = (sender, serverCertificate, chain, sslPolicyErrors) => true;
            // ServicePointManager settings are process-wide, so this affects every later
            // HttpWebRequest; without Expect: 100-Continue the body is sent without waiting for an
            // interim reply.
            ServicePointManager.Expect100Continue = false;

            var request = (HttpWebRequest) WebRequest.Create(new Uri(apsControllerUri, href));
            request.Method = httpMethod;
            request.ProtocolVersion = HttpVersion.Version10;
            request.Timeout = 300000;

            // The instance's PEM certificate is attached as the TLS client certificate.
            var certificate = CertificateHolder.Create(pemCertificate, true).GetCertificate(null);

            request.ClientCertificates.Add(certificate);

            request.Headers[APS_REQUEST_ID_HEADER_NAME] = Guid.NewGuid().ToString();

            if (!string.IsNullOrEmpty(resourceId))
            {
                request.Headers.Add(APS_RESOURCE_ID_HEADER_NAME, resourceId);
            }

            if (!string.IsNullOrEmpty(transactionId))
            {
                request.Headers.Add(APS_TRANSACTION_ID_HEADER_NAME, transactionId);
            }

            // Gathered only for the debug log and before the body is set, so the logged headers
            // omit Content-Type and Content-Length.
            var headers = new StringBuilder();
            foreach (var key in request.Headers.AllKeys)
            {
                headers.AppendFormat("{0}: {1}; ", key, request.Headers[key]);
            }

            // Writing the body opens the request stream, after which headers can no longer change,
            // so this comes after all header setup.
            if (json != null)
            {
                SetRequestBody(request, json);
            }

            timer.Stop();

            LogHelper.Debug(string.Format("Outgoing request: created (took {0}ms): [url:{1}; resourceId:{2}; transactionId:{3}; headers:[{4}]]",
                timer.ElapsedMilliseconds, request.RequestUri, resourceId, transactionId, headers));

            return request;
        }

        private static void SetRequestBody(HttpWebRequest request, string bodyJson)
        {
            LogHelper.Debug("Request body: " + bodyJson);

            var postData = Encoding.UTF8.GetBytes(bodyJson);

            request.ContentType = "text/json";
            request.Accept = "*/*";
            // ContentLength is the UTF-8 byte count, not the character count; e.g. "é" is one
            // character but two bytes.
            request.ContentLength = postData.Length;

            LogHelper.Debug(string.Format("postData.Length: {0}", postData.Length));

            using (var stream = request.GetRequestStream())
            {
                stream.Write(postData, 0, postData.Length);
            }
        }

        private static HttpContextBase GetHttpContext(HttpRequestMessage request)
        {
            // Reads the ASP.NET context that Web API stores under this key when web-hosted; it
            // supplies the caller's address and the cache used below.
            return (HttpContextBase) request.Properties["MS_HttpContext"];
        }

        public static Uri GetApsControllerUriFromRequest(CertificatesStore store, HttpRequestMessage request,
            bool useHttpContextRequestHost, bool throwIfNotFound)
        {
            // With useHttpContextRequestHost the caller's UserHostAddress becomes the fallback
            // host; otherwise null skips the probe and host rewrite entirely.
            return GetApsControllerUriFromRequest(store, request,
                useHttpContextRequestHost ? GetHttpContext(request).Request.UserHostAddress : null, throwIfNotFound);
        }

        public static Uri GetApsControllerUriFromRequest(CertificatesStore store, HttpRequestMessage request,
            string clientHost, bool throwIfNotFound)
        {
            // With throwIfNotFound false a missing header returns null; several values still
            // throw.
            var uriHeaderValue = GetHeaderValue(request.Headers, APS_CONTROLLER_URI_HEADER_NAME, throwIfNotFound);
            if (uriHeaderValue == null)
            {
                return null;
            }

            // The trailing slash makes relative hrefs resolve under the header's path instead of
            // replacing its last segment.
            var result = new UriBuilder(VirtualPathUtility.AppendTrailingSlash(uriHeaderValue));

            if (clientHost != null)
            {
                var context = GetHttpContext(request);
                var cacheKey = "ApsControllerUri_" + result.Uri;
                var usingUriAsIs = context.Cache[cacheKey] as bool?;
                // First sight of this URI probes it with a GET using the instance's certificate: a
                // 200 keeps the header's host, while any other status or a WebException swaps in
                // the caller's host, keeping scheme, port and path. Exceptions other than
                // WebException propagate and nothing is cached.
                if (usingUriAsIs == null)
                {
                    try
                    {
                        var httpWebRequest = CreateRequest(result.Uri,
                            store.Get(GetHeaderValue(request.Headers, APS_INSTANCE_ID_HEADER_NAME)),
                            null, null, "/aps/2/applications?limit(0,10)", "GET", null);

                        using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                        {
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                usingUriAsIs = true;
                            }
                            else
                            {
                                result.Host = clientHost;
                                usingUriAsIs = false;
                            }
                        }
                    }
                    catch (WebException)
                    {
                        result.Host = clientHost;
                        usingUriAsIs = false;
                    }

                    // Keyed by the normalized controller URI with no expiration, so the decision
                    // holds until the cache evicts it or the application restarts.
                    context.Cache.Add(cacheKey, usingUriAsIs, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
                }
                else if (!(bool) usingUriAsIs)
                {
                    // A cached false reapplies the caller's host without probing again; a cached
                    // true leaves the URI unchanged.
                    result.Host = clientHost;
                }
            }

            return result.Uri;
        }

        /// <summary>
        /// Returns the header's single value; a missing header throws only when throwIfNotFound is
        /// true, its default, while more than one value always throws.
        /// </summary>
        private static string GetHeaderValue(HttpRequestHeaders headers, string header, bool throwIfNotFound = true)
        {
            IEnumerable<string> values;
            headers.TryGetValues(header, out values);
            if (values == null)
            {
                if (throwIfNotFound)
                {
                    throw new ApplicationException(string.Format("There is no '{0}' header", header));
                }
                return null;
            }
            var array = values.ToArray();
            if (array.Length != 1)
            {
                throw new ApplicationException(string.Format("The value of '{0}' header is absent or ambigous (length is {1})", header, array.Length));
            }
            return array[0];
        }
    }

}
