namespace Elratix.APSCommon.WebApi
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using ApsApi;

    /// <summary>
    /// PEM string content type.
    /// </summary>
    public enum PemStringType
    {
        /// <summary>
        /// Certificate or certificate chain in PEM format.
        /// </summary>
        Certificate = 0,

        /// <summary>
        /// RSA private key in PEM format.
        /// </summary>
        RsaPrivateKey = 1
    }

    /// <summary>
    /// Provides interface for logger.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Writes debug message to log.
        /// </summary>
        /// <param name="s">Debug message.</param>
        void Debug(string s);

        /// <summary>
        /// Writes info message to log.
        /// </summary>
        /// <param name="s">Info message.</param>
        void Info(string s);

        /// <summary>
        /// Writes warning message to log.
        /// </summary>
        /// <param name="s">Warning message.</param>
        void Warn(string s);

        /// <summary>
        /// Writes error message to log.
        /// </summary>
        /// <param name="s">Error message.</param>
        void Error(string s);
    }

    /// <summary>
    /// APS request phase.
    /// </summary>
    public enum ApsRequestType
    {
        /// <summary>
        /// Not specified.
        /// </summary>
        NotSpecified,

        /// <summary>
        /// Asynchronous request.
        /// </summary>
        Async,

        /// <summary>
        /// Synchronous request.
        /// </summary>
        Sync,

        /// <summary>
        /// Names of the phases above as the controllers read them: no phase is a custom action; the sync phase is the
        /// first call, to be answered asynchronously (202); the async phase is the follow-up call that does the work.
        /// </summary>
        Action = NotSpecified, Asynchronous = Sync, ApsProviderInitial = Sync, Synchronous = Async, ApsProvider = Async
    }

    /// <summary>
    /// Base APS controller
    /// </summary>
    public abstract class ApsApiController : ApiControllerBase
    {
        /// <summary>
        /// Defines request type header name.
        /// </summary>
        private const string ApsRequestTypeHeaderName = "APS-Request-Phase";

        /// <summary>
        /// APS context objects
        /// </summary>
        private ApsApiContext _apsContext;

        /// <summary>
        /// Gets APS context.
        /// </summary>
        public ApsApiContext ApsContext
        {
            get
            {
                // Built on first access from the current Request and reused for the rest of this
                // controller's lifetime.
                return LazyInitializer.EnsureInitialized(ref _apsContext, () => new ApsApiContext(Store, Request, UseHttpContextRequestHost));
            }
        }

        /// <summary>
        /// Certificates store.
        /// </summary>
        protected abstract CertificatesStore Store { get; }

        /// <summary>
        /// Prepares http response based on controller action result.
        /// </summary>
        /// <param name="actionResult">Action execution result.</param>
        /// <returns>Response message.</returns>
        protected override HttpResponseMessage PrepareResponse(ControllerActionResult actionResult)
        {
            var response = base.PrepareResponse(actionResult);
            // Every response, success or error, carries the transaction id; both overrides apply
            // it after the base builds the response.
            ApsContext.ApplyTransactionId(response.Headers);
            return response;
        }

        /// <inheritdoc />
        protected override HttpResponseMessage PrepareErrorResponse(HttpStatusCode code, string message, IDictionary<string, string> msgParams = null, string additionalNonlocalizableMessage = "")
        {
            var response = base.PrepareErrorResponse(code, message, msgParams, additionalNonlocalizableMessage);
            ApsContext.ApplyTransactionId(response.Headers);
            return response;
        }

        /// <summary>
        /// Returns message about "not implemented".
        /// </summary>
        /// <param name="methodName">The name of method called.</param>
        /// <param name="id">Request id.</param>
        /// <returns>Reply with message about "not implemented".</returns>
        protected HttpResponseMessage NotImplemented(string methodName, string id)
        {
            LogHelper.LogStart(methodName, id);

            HttpResponseMessage response;
            // $default and $schema requests get 404 instead of 501.
            if (id == "$default" || id == "$schema")
            {
                response = PrepareErrorResponse(HttpStatusCode.NotFound, "No data");
            }
            else
            {
                response = PrepareErrorResponse(HttpStatusCode.NotImplemented, "Not implemented");
            }

            LogHelper.LogFinish(methodName);
            return response;
        }

        /// <summary>
        /// Gets value indicating whether current HttpContext should be used for request host information.
        /// </summary>
        protected virtual bool UseHttpContextRequestHost
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets current request type.
        /// </summary>
        protected ApsRequestType RequestType
        {
            get
            {
                // No header means no phase; the aliases treat this as a custom action.
                if (!Request.Headers.Contains(ApsRequestTypeHeaderName))
                {
                    return ApsRequestType.NotSpecified;
                }

                // Only the first header value is examined; every branch of the switch returns or
                // throws.
                foreach (var headerValue in Request.Headers.GetValues(ApsRequestTypeHeaderName))
                {
                    switch (headerValue)
                    {
                        // Matching is exact and case-sensitive, so "Sync" throws
                        // NotSupportedException.
                        case "sync":
                            return ApsRequestType.Sync;
                        case "async":
                            return ApsRequestType.Async;
                        default:
                            throw new NotSupportedException("APS-Request-Phase header with unsupported value " + headerValue);
                    }
                }
                // Reached only when the header is present but has no values.
                return ApsRequestType.NotSpecified;
            }
        }
    }
}
