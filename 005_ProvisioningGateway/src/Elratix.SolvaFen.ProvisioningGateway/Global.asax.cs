/*
 * Sets up the Web API application at start. It registers HTTP routes, adds a MessageLoggingHandler
 * to the message pipeline, turns on full error details and initializes logging. Routes are tried
 * in registration order, so the narrow routes for particular controllers, actions and HTTP methods
 * come before the general GET routes and the catch-all DefaultApi. MessageHandler is an abstract
 * delegating handler that logs each request, checks the APS client certificate on /aps/ paths and
 * logs the response. It also records, per APS instance id, whether organization initialization was
 * found done.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Routing;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Threading;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.SolvaFen.ProvisioningGateway.Controllers;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;

namespace Elratix.SolvaFen.ProvisioningGateway
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            // Matches only the addNumbersRangeToBlock action on phoneNumberProviders, for any HTTP
            // method, as in aps/phoneNumberProviders/42/addNumbersRangeToBlock.
            RouteTable.Routes.MapHttpRoute(
                    name: "phoneNumberProviders.addNumbersRangeToBlock",
                    routeTemplate: "aps/{controller}/{id}/{action}",
                    defaults: new { },
                    constraints: new { controller = "phoneNumberProviders", action = "addNumbersRangeToBlock" }
            );

            // A DELETE to aps/phoneNumberProviders/{id}/providerNumbers/{phoneNumberId} carries
            // the number id as its own route value.
            RouteTable.Routes.MapHttpRoute(
                    name: "phoneNumberProviders.deleteProviderNumber",
                    routeTemplate: "aps/{controller}/{id}/{action}/{phoneNumberId}",
                    defaults: new { },
                    constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Delete.Method), controller = "phoneNumberProviders", action = "providerNumbers" }
            );

            // The template has a fixed uploadAudioFile segment and no {action} placeholder, so Web
            // API picks the action from the POST method rather than from the URL.
            RouteTable.Routes.MapHttpRoute(
                    name: "organizations.uploadAudioFile",
                    routeTemplate: "aps/{controller}/{id}/uploadAudioFile",
                    defaults: new { },
                    constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Post.Method), controller = "organizations" }
            );

            RouteTable.Routes.MapHttpRoute(
                    name: "organizations.newUserLicense",
                    routeTemplate: "aps/{controller}/{id}/{action}",
                    defaults: new { },
                    constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Post.Method), controller = "organizations", action = "newUserLicense" }
            );

            // A PUT with no action segment defaults to the Put action. Only enable, disable or Put
            // are accepted in that segment.
            RouteTable.Routes.MapHttpRoute(
                    name: "organizations.putOperations",
                    routeTemplate: "aps/{controller}/{id}/{action}",
                    defaults: new { action = "Put" },
                    constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Put.Method), controller = "organizations", action = "enable|disable|Put" }
            );

            RouteTable.Routes.MapHttpRoute(
                    name: "organizations.setServiceUserPhoto",
                    routeTemplate: "aps/{controller}/{id}/{action}",
                    defaults: new { },
                    constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Post.Method), controller = "organizations", action = "setServiceUserPhoto" }
            );

            //User Licenses
            AddRouteMapForPostingEventNotifications(
                "userLicenses",
                "onServiceUserChanged",
                "onPhoneNumberChanged",
                "onUserProfileChanged");
                
            //Organizations
            AddRouteMapForPostingEventNotifications(
                "organizations", 
                "onUserLicenseChanged");

            //Voice Greetings
            AddRouteMapForPostingEventNotifications(
                VoiceGreetingsController.ServiceName, 
                "onUserLicenseChanged");

            //User AD Bindings
            AddRouteMapForPostingEventNotifications(
                "userADBindings", 
                "onUserLicenseRemoved");

            // Same pattern as organizations.putOperations: a PUT without an action segment goes to
            // Put, and only the listed names are accepted.
            RouteTable.Routes.MapHttpRoute(
                    name: "voiceGreetings.putOperations",
                    routeTemplate: "aps/{controller}/{id}/{action}",
                    defaults: new { action = "Put" },
                    constraints: new
                    {
                        httpMethod = new HttpMethodConstraint(HttpMethod.Put.Method),
                        controller = "voiceGreetings",
                        action = "rename|configureMusicOnHold|configureSchedule|Put"
                    }
            );

            // Any GET with a third segment after aps goes to the action of that name. Because this
            // route sits before DefaultGetApi, that segment is not read as {relation}.
            RouteTable.Routes.MapHttpRoute(
                    name: "GetOperationsApi",
                    routeTemplate: "aps/{controller}/{id}/{action}",
                    defaults: new { },
                    constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get.Method) }
            );

            // Remaining GETs, from aps/{controller} up to four segments, go to the Get action with
            // id, relation and linked_id filled as present. For example, aps/x/1/rel/2 gives id 1,
            // relation rel and linked_id 2.
            RouteTable.Routes.MapHttpRoute(
                    name: "DefaultGetApi",
                    routeTemplate: "aps/{controller}/{id}/{relation}/{linked_id}",
                    defaults: new { action = "Get", linked_id = RouteParameter.Optional, relation = RouteParameter.Optional, id = RouteParameter.Optional },
                    constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get.Method) }
            );

            // Placed before DefaultApi so that a POST to aps/lyncIntegration/{id}/upgrade reaches
            // the upgrade action instead of matching DefaultApi with upgrade as the relation.
            RouteTable.Routes.MapHttpRoute(
                    name: "lyncIntegration.upgrade",
                    routeTemplate: "aps/{controller}/{id}/{action}",
                    defaults: new { },
                    constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Post.Method), controller = "lyncIntegration", action = "upgrade" }
            );

            // Catch-all for the remaining aps URLs. With no action value, Web API chooses the
            // action by HTTP method and the parameters present. For example, DELETE
            // aps/userProfiles/7/rel/9 fits Delete(id, relation, linked_id).
            RouteTable.Routes.MapHttpRoute(
                    name: "DefaultApi",
                    routeTemplate: "aps/{controller}/{id}/{relation}/{linked_id}",
                    defaults: new
                    {
                        id = RouteParameter.Optional,
                        relation = RouteParameter.Optional,
                        linked_id = RouteParameter.Optional
                    }
            );


            // URLs under numbers/ go to the YYYCallbacks controller, with the action taken from
            // the path.
            RouteTable.Routes.MapHttpRoute(
                name: "YYYCallbacksApi",
                routeTemplate: "numbers/{action}",
                defaults: new { controller = "YYYCallbacks" });

            RouteTable.Routes.MapHttpRoute(
               name: "YYYPhoneNumbersBlockRequestApi",
               routeTemplate: "provisioning/{action}",
               defaults: new { controller = "YYYPhoneNumbersBlock" }
            );

            // The handler added here sees each Web API request before the controller runs.
            GlobalConfiguration.Configuration.MessageHandlers.Add(new MessageLoggingHandler());
            // Error responses always carry full exception details, for local and remote callers
            // alike.
            GlobalConfiguration.Configuration.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            LogHelper.Initialize(new Logger());
        }

        /// <summary>
        /// Registers one POST-only route per controller whose action must be one of the given
        /// names. For example, "organizations" with "onUserLicenseChanged" gives the route
        /// organizations.EventNotifications, and several names are joined into an alternation such
        /// as "a|b|c".
        /// </summary>
        private void AddRouteMapForPostingEventNotifications(string controllerName, params string[] actions)
        {
            RouteTable.Routes.MapHttpRoute(
                    name: controllerName + ".EventNotifications",
                    routeTemplate: "aps/{controller}/{id}/{action}",
                    defaults: new { },
                    constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Post.Method), controller = controllerName, action = string.Join("|", actions) }
            );
        }
    }

    public abstract class MessageHandler : DelegatingHandler
    {
        /// <summary>
        /// Maps each APS instance id to whether its organizations were found initialized. The map
        /// is shared by all requests through this handler instance and guarded by the lock below.
        /// </summary>
        private Dictionary<string, bool> _initializedApplications = new Dictionary<string, bool>();
        private ReaderWriterLock _applicationInitializationLock = new ReaderWriterLock();
        /// <summary>
        /// Both the reader acquire and the writer upgrade wait at most one minute, and
        /// ReaderWriterLock throws if that time passes.
        /// </summary>
        private TimeSpan _applicationInitializationLockTimeout = TimeSpan.FromMinutes(1);

        protected abstract Task IncomingMessageAsync(string requestInfo, string headersInfo, byte[] message);
        protected abstract Task OutgoingMessageAsync(string requestInfo, byte[] message);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // A fresh activity id per request lets this request's trace output be told apart from
            // others.
            Trace.CorrelationManager.ActivityId = Guid.NewGuid();

            var requestInfo = $"{request.Method} {request.RequestUri}";

            // The body is read before the certificate check, so rejected requests are logged with
            // their body too.
            var requestMessage = await request.Content.ReadAsByteArrayAsync();
            // Headers are logged one per line, as "Name: value1, value2".
            await IncomingMessageAsync(requestInfo, string.Join("\n", request.Headers.Select(pair => $"{pair.Key}: {string.Join(", ", pair.Value)}")), requestMessage);

            HttpResponseMessage response;
            // A failed check yields 401 without passing the request on, so no controller runs.
            if (!ValidateCertificate(request))
            {
                response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }
            else
            {
                response = await base.SendAsync(request, cancellationToken);
            }

            byte[] responseMessage;
            // For an error response with no content, the reason phrase is logged instead, so a
            // bodiless failure still leaves text in the log.
            if (!response.IsSuccessStatusCode && response.Content == null && !string.IsNullOrEmpty(response.ReasonPhrase))
            {
                responseMessage = System.Text.Encoding.UTF8.GetBytes(response.ReasonPhrase);
            }
            else if (response.Content != null)
            {
                responseMessage = await response.Content.ReadAsByteArrayAsync();
            }
            else
            {
                responseMessage = new byte[0];
            }

            await OutgoingMessageAsync(requestInfo, responseMessage);

            // The initialization check runs after the response is built, and its result does not
            // alter the response returned. The reader lock lets concurrent requests read the map
            // together.
            _applicationInitializationLock.AcquireReaderLock(_applicationInitializationLockTimeout);
            try
            {
                var instanceId = ApsApiContext.GetInstanceId(request);
                if (!string.IsNullOrEmpty(instanceId))
                {
                    bool initialized;
                    // An instance is checked again on each request until a check returns true. For
                    // example, a stored false makes the next request with that id repeat the
                    // check.
                    if (!_initializedApplications.TryGetValue(instanceId, out initialized) || !initialized)
                    {
                        // Upgrading gives exclusive access to the dictionary while the entry is
                        // written. The downgrade in finally restores the reader lock that the
                        // outer finally releases.
                        var lockCookie = _applicationInitializationLock.UpgradeToWriterLock(_applicationInitializationLockTimeout);
                        try
                        {
                            _initializedApplications[instanceId] = OrganizationsController.CheckOrganizationsInitialization(request);
                        }
                        finally
                        {
                            _applicationInitializationLock.DowngradeFromWriterLock(ref lockCookie);
                        }
                    }
                }
            }
            finally
            {
                _applicationInitializationLock.ReleaseReaderLock();
            }

            return response;
        }

        /// <summary>
        /// Returns true for paths without /aps/, since other authentication applies there. Under
        /// /aps/ it returns false unless ApsApiContext.IsValid accepts the request and one of the
        /// rules below passes. Any exception is logged and also gives false.
        /// </summary>
        private bool ValidateCertificate(HttpRequestMessage request)
        {
            if (request.RequestUri.LocalPath.IndexOf("/aps/", StringComparison.InvariantCultureIgnoreCase)
                == -1)
            {
                //we don't validate certificate here, other methods of auth will be applied
                return true;
            }

            try
            {
                if (ApsApiContext.IsValid(request))
                {
                    //aps/lyncIntegration POST request will be checked in ApsOperations controller method Upgrade
                    if (request.Method == HttpMethod.Post &&
                        request.RequestUri.LocalPath.IndexOf("/aps/lyncIntegration",
                            StringComparison.InvariantCultureIgnoreCase) != -1)
                    {
                        return true;
                    }

                    // Plain HTTP is accepted only when the request is local.
                    if (request.RequestUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.InvariantCultureIgnoreCase) && request.IsLocal())
                    {
                        return true;
                    }

                    String instanceId = ApsApiContext.GetInstanceId(request);

                    X509Certificate2 clientCertificate = request.GetClientCertificate();
                    if (clientCertificate == null)
                    {
                        LogHelper.Debug("Http certificate is null");
                        return false;
                    }

                    var fileCertificatesStore = new FileCertificatesStore();
                    // The expected controller certificate is read under a key made of the instance
                    // id and "controller", so instance id abc gives "abc.controller".
                    string controllerCertificatePemString =
                        fileCertificatesStore.Get(string.Format("{0}.{1}", instanceId, "controller"));

                    // The client certificate must match the stored PEM for the request's instance.
                    return ApsApiContext.IsControllerCertificateValid(clientCertificate, controllerCertificatePemString);
                }
            }
            catch (Exception e)
            {
                LogHelper.Error(string.Format("Cannot validate Aps controller certificate: {0}", e.Message));
            }

            return false;
        }
    }
}
