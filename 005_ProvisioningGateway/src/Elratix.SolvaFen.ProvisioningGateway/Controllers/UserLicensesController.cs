/*
 * Handles the lifecycle of a Lync user-license resource: provisioning, update, deletion, linking
 * and unlinking of its phone number and user profile, and the change events it subscribes to from
 * its service user, phone number and user profile. Each action runs inside ExecuteControllerAction
 * and builds a LyncLicenseManager around the license, which does the Lync-side work unless demo
 * mode is on. In every shown use, extension validation and configuration run under a
 * per-organization monitor taken by TakeOrganizationLock and released in a finally block. Static
 * id sets shared by all requests let Delete answer Accepted to force a retry while an organization
 * or service user is being removed. Relation and event handlers go through UpdateUserLicense,
 * which reloads the license, applies a change and writes back only the JSON difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Resources;
using Elratix.SolvaFen.ProvisioningGateway.Tools;

namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
    public class UserLicensesController : LyncApsControllerBase
    {
        #region Constants & Variables

        /// <summary>
        /// Used both as the organization relation name when listing an organization's licenses and
        /// as the application resource type name when UpdateUserLicense writes changes back.
        /// </summary>
        internal const string ServiceName = "userLicenses";
        /// <summary>
        /// These three names serve both as the ActionName routes of the event handlers below and as
        /// the event names in subscriptions, so a subscription made with one of them delivers to
        /// the matching handler.
        /// </summary>
        internal const string ServiceUserChangedEventName = "onServiceUserChanged";
        internal const string PhoneNumberChangedEventName = "onPhoneNumberChanged";
        internal const string UserProfileChangedEventName = "onUserProfileChanged";

        /// <summary>
        /// Milliseconds a caller sleeps after it had to wait for an organization lock.
        /// </summary>
        const int TransactionWaitPeriod = 5000;
        /// <summary>
        /// Static, so every controller instance and request gets its organization monitor objects
        /// from the same helper.
        /// </summary>
        private static readonly LockHelper<string> OrganizationLockHelper = new LockHelper<string>();
        /// <summary>
        /// Organization ids for which Delete has already answered Accepted because the organization
        /// was unprovisioning; the set is guarded by locking on itself.
        /// </summary>
        internal static readonly HashSet<string> OrganizationDeleteRequests = new HashSet<string>();
        /// <summary>
        /// License ids for which Delete answered Accepted because the service user was already
        /// deleted; Delete removes the id again when it finishes.
        /// </summary>
        internal static readonly HashSet<string> UserLicenseDeleteRequests = new HashSet<string>();

        #endregion

        #region Private Functions

        /// <summary>
        /// If the monitor is free, it is entered and returned at once; if another request holds it,
        /// this call blocks until it is free and then sleeps 5000 ms while holding it. For example,
        /// a second request on the same organization enters the monitor only after the first exits,
        /// then starts its own work at least five seconds later. The caller owns the monitor and
        /// must call Monitor.Exit, which each call site does in a finally block.
        /// </summary>
        private IDisposable TakeOrganizationLock(string orgId)
        {
            var lockObject = OrganizationLockHelper.GetLockObject(orgId);
            var locked = Monitor.TryEnter(lockObject);
            if (!locked)
            {
                Monitor.Enter(lockObject);
                Thread.Sleep(TransactionWaitPeriod);
            }
            return lockObject;
        }

        #endregion

        #region APS Actions

        #region Primary Resource

        public HttpResponseMessage Get(string id)
        {
            // Reading a single license is not served by this controller.
            return NotImplemented("UserLicensesController.Get", id);
        }

        public HttpResponseMessage Post(UserLicense userLicense)
        {
            return ExecuteControllerAction("UserLicensesController.Post",
                () =>
                {
                    try
                    {
                        // Fills the stored ids from the linked resources when the request carries
                        // only the links; later validation and filters rely on ServiceUserId and
                        // LyncUserProfileId being set.
                        if (String.IsNullOrEmpty(userLicense.ServiceUserId))
                            userLicense.ServiceUserId = userLicense.ServiceUser.APS.Id;
                        if (String.IsNullOrEmpty(userLicense.LyncUserProfileId))
                            userLicense.LyncUserProfileId = userLicense.UserProfile.APS.Id;
                        // A missing phone becomes an empty string, which the IsNullOrEmpty checks
                        // in ValidateUserLicense treat as no phone.
                        if (userLicense.Phone == null)
                            userLicense.Phone = "";

                        var manager = new LyncLicenseManager(ApsContext.ApplicationContext, userLicense);
                        // Runs before any change is made: rejects a second license for the same
                        // service user and a profile or phone inconsistency, and may fill Phone
                        // from the linked phone number.
                        ValidateUserLicense(userLicense, manager.ApsController);

                        // Synchronous and action requests provision inline; asynchronous requests
                        // are only acknowledged, and APS retries later.
                        switch (RequestType)
                        {
                            case ApsRequestType.Action:
                            case ApsRequestType.Synchronous:
                            {
                                var expectedOrganization = manager.Organization;
                                // Credentials scoped to the organization; the local apsController
                                // uses them, while subscriptions below go through the
                                // ApsController property.
                                var contextCredentials = ApsContext.GetResourceContext(expectedOrganization.APS.Id);
                                var apsController = new ApsControllerService(contextCredentials);
                                // The phone number is read from the cache only when a phone number
                                // is linked; it supplies the account name for the service user.
                                var phoneNumber = !userLicense.HasPhoneNumber
                                    ? null
                                    : manager.ApsController.Resources.Cache[userLicense.PhoneNumber.APS.Id].Get<PhoneNumber>();

                                // The organization subscribes to change events of this license
                                // under the name onUserLicenseChanged.
                                ApsController.Resources[expectedOrganization.APS.Id].Subscribe(
                                    new ResourceChangedEvent(userLicense.APS.Id, "onUserLicenseChanged"));

                                var subscription = apsController.Resources[expectedOrganization.Subscription.APS.Id].Get<APSSubscription>();

                                // The version string decides when the service user is configured:
                                // for "5.5" through the non-transactional context before the AD
                                // binding, for any other value after the service user is linked to
                                // the organization.
                                var poaVersion = GetPOAVersion(manager.GlobalSettings);
                                // Builds a partial update of the service user and skips the call
                                // when there is nothing to set. Example: no phone number and
                                // version "7.0" give accountName, extension and subscriptionId all
                                // null, so the lambda returns without a Put.
                                Action<ApsResourceContainer> configureServiceUser = userContainer =>
                                {
                                    var accountName = phoneNumber != null && phoneNumber.SystemNumber != null ? phoneNumber.SystemNumber : null;

                                    var extension = (userLicense.HasPhoneNumber && userLicense.HasExtension) ? userLicense.Extension.ToString() : null;

                                    // Only versions "5.5" and "6.0" send the subscription id; any
                                    // other version leaves it null.
                                    var subscriptionId = (poaVersion == "5.5" || poaVersion == "6.0")
                                        ? subscription.SubscriptionId
                                        : (int?)null;

                                    if (extension == null && accountName == null && subscriptionId == null)
                                        return;

                                    var newUserProperties = new
                                                            {
                                                                owner = new { id = userLicense.ServiceUser.APS.Id },
                                                                subscriptionId = subscriptionId,
                                                                accountName = accountName,
                                                                extension = extension
                                                            };

                                    try
                                    {
                                        userContainer.Put(newUserProperties);
                                    }
                                    catch (ApsException e)
                                    {
                                        LogHelper.Debug(String.Format("Catch an Aps exception; Code: {0}; Message: {1}", e.Code, e.Error));
                                        // A missing service user becomes a localized error naming
                                        // the user id.
                                        if (e.Code == HttpStatusCode.NotFound)
                                        {
                                            LogHelper.Info("Service user resource is not found. ");
                                            throw new ParametrizedException(LocalizableMessages.ServiceUserNotFound, new Dictionary<string, string>() {{"userId", userLicense.ServiceUser.APS.Id}});
                                        }
                                        else if (e.Message.StartsWith("ExSystem: Service user #") && e.Message.EndsWith(String.Format(" is already bound to subscription #{0}", subscription.SubscriptionId)))
                                        {
                                            //do nothing
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                };

                                // Under "5.5" the service user is configured outside the
                                // transaction, before the AD binding and Lync assignment.
                                if (poaVersion == "5.5")
                                {
                                    var nonTransactionalController = new ApsControllerService(contextCredentials.NonTransactionalContext);
                                    configureServiceUser(nonTransactionalController.Resources[userLicense.ServiceUser.APS.Id]);
                                }

                                // The AD binding is created before the user is assigned in Lync.
                                UserADBindingsController.CreateADBinding(contextCredentials, expectedOrganization, userLicense, false);

                                // In demo mode the Lync-side calls are skipped, but the APS links,
                                // subscriptions and response are still produced.
                                if (!IsDemoMode)
                                    manager.AssignUser();

                                // Holding the organization monitor makes the uniqueness check in
                                // ValidateExtension and the extension write one step, so two
                                // licenses of the same organization cannot both pass the check for
                                // the same extension.
                                if (userLicense.HasPhoneNumber && userLicense.HasExtension)
                                {
                                    var orgId = expectedOrganization.APS.Id;
                                    // Preventing race condition for user extension (bug #2037)
                                    using (var orgLock = TakeOrganizationLock(orgId))
                                    {
                                        try
                                        {
                                            ValidateExtension(userLicense, manager);
                                            if (!IsDemoMode)
                                                manager.ConfigureExtension();
                                        }
                                        finally
                                        {
                                            Monitor.Exit(orgLock);
                                        }
                                    }
                                }

                                // Links the service user into the organization's serviceUsers
                                // relation.
                                apsController.Resources[expectedOrganization.APS.Id].GetRelation("serviceUsers")
                                             .Create(new
                                                     {
                                                         aps = new {id = userLicense.ServiceUser.APS.Id}
                                                     });

                                // For every version except "5.5" the service user is configured
                                // here, after the link above exists.
                                var poaVersion56OrLatest = (poaVersion != "5.5");
                                if (poaVersion56OrLatest)
                                    configureServiceUser(apsController.Resources[userLicense.ServiceUser.APS.Id]);

                                //Subscribe for onServiceUserChanged after remote create user license
                                var owner = ApsController.Resources[userLicense.APS.Id];
                                // These subscriptions route later changes of the service user,
                                // profile and phone number to the On...Changed handlers of this
                                // license.
                                owner.Subscribe(new ResourceChangedEvent(userLicense.ServiceUser.APS.Id, ServiceUserChangedEventName));
                                owner.Subscribe(new ResourceChangedEvent(userLicense.UserProfile.APS.Id, UserProfileChangedEventName));

                                // The phone number is subscribed to only when one is linked;
                                // UpdatePhoneNumber subscribes when one is linked later.
                                if (userLicense.HasPhoneNumber)
                                    owner.Subscribe(new ResourceChangedEvent(userLicense.PhoneNumber.APS.Id, PhoneNumberChangedEventName));

                                // The response carries the ready status and the computed SAM
                                // account name back to APS.
                                userLicense.APS.Status = "aps:ready";

                                userLicense.SamAccountName = ADEntityPropertiesFacade.GetSamAccountName(userLicense.Login, manager.GlobalSettings, IsDemoMode);

                                return new ControllerActionResult
                                       {
                                           Code = HttpStatusCode.OK,
                                           ResponseContent = userLicense
                                       };
                            }
                            case ApsRequestType.Asynchronous:
                            {
                                // The Accepted reply with a 15-second retry timeout makes APS call
                                // again, and the work is then done in a non-asynchronous request.
                                return new ControllerActionResult
                                       {
                                           Code = HttpStatusCode.Accepted,
                                           ResponseContent = userLicense,
                                           ResponseHeaders = new Dictionary<string, string>
                                                             {
                                                                 {"APS-Info", String.Format("Assigning Lync license for user {0}", userLicense.Login)},
                                                                 {"APS-Retry-Timeout", "15"}
                                                             }
                                       };
                            }
                            default:
                                throw new NotSupportedException(String.Format("Specified RequestType {0} is not supported", RequestType));
                        }
                    }
                    catch (Exception e)
                    {
                        // Only synchronous requests are retried: while CheckActionRetryCounter
                        // allows another try for this license, the error is turned into Accepted
                        // with a 15-second retry and the error text in APS-Info; otherwise the
                        // exception is rethrown.
                        if (RequestType == ApsRequestType.Synchronous && CheckActionRetryCounter("UserLicensesController.Post", userLicense.APS.Id))
                        {
                            return new ControllerActionResult
                                   {
                                       Code = HttpStatusCode.Accepted,
                                       ResponseContent = userLicense,
                                       ResponseHeaders = new Dictionary<string, string>
                                                         {
                                                             {"APS-Retry-Timeout", "15"},
                                                             {"APS-Info", String.Format("One more try of assigning Lync license for user '{0}' after '{1}' error", userLicense.Login, e.Message)}
                                                         }
                                   };
                        }
                        throw;
                    }
                }, userLicense);
        }

        /// <summary>
        /// Validates the updated license, reconfigures the Lync user, then checks and applies the
        /// extension under the organization monitor; the license is returned as received, apart
        /// from what validation filled in.
        /// </summary>
        public HttpResponseMessage Put(string id, UserLicense userLicense)
        {
            return ExecuteControllerAction("UserLicensesController.Put",
                () =>
                {
                    var manager = new LyncLicenseManager(ApsContext.ApplicationContext, userLicense);
                    ValidateUserLicense(userLicense, manager.ApsController);

                    if (!IsDemoMode)
                        manager.ConfigureUser();

                    if (userLicense.HasPhoneNumber && userLicense.HasExtension)
                    {
                        var orgId = manager.Organization.APS.Id;
                        // Preventing race condition for user extension (bug #2037), locking after ConfigureUser to left time for sync from SfB
                        using (var orgLock = TakeOrganizationLock(orgId))
                        {
                            try
                            {
                                ValidateExtension(userLicense, manager);
                                if (!IsDemoMode)
                                    manager.ConfigureExtension();
                            }
                            finally
                            {
                                Monitor.Exit(orgLock);
                            }
                        }
                    }

                    return new ControllerActionResult
                           {
                               Code = HttpStatusCode.OK,
                               ResponseContent = userLicense
                           };
                }, id, userLicense);
        }

        /// <summary>
        /// Removes the AD binding first, then may answer Accepted once to make APS retry while the
        /// organization or service user is going away; on a later call it removes the extension and
        /// Lync user and unlinks the service user from the organization.
        /// </summary>
        public HttpResponseMessage Delete(string id)
        {
            return ExecuteControllerAction("UserLicensesController.Delete",
                () =>
                {
                    var manager = new LyncLicenseManager(ApsContext.ApplicationContext, id);
                    UserADBindingsController.RemoveADBinding(ApsController, IsDemoMode, manager.GlobalSettings, manager.UserLicense.Login, manager.UserLicense.ServiceUserId);

                    bool notProvisioned = false;
                    lock (OrganizationDeleteRequests)
                    {
                        // The first Delete seen for an unprovisioning organization records its id
                        // and asks for a retry; later Deletes for that organization find the id
                        // and go on.
                        if (manager.Organization.APS.Status == APSResourceStatuses.Unprovisioning && !OrganizationDeleteRequests.Contains(manager.Organization.APS.Id))
                        {
                            OrganizationDeleteRequests.Add(manager.Organization.APS.Id);
                            notProvisioned = true;
                        }
                    }

                    if (!notProvisioned)
                    {
                        // The service user is read with credentials from the license's own
                        // resource context.
                        var poaUser = new ApsControllerService(ApsContext.GetResourceContext(id)).Resources[manager.UserLicense.ServiceUserId];
                        try
                        {
                            var serviceUser = poaUser.Get<APSServiceUser>();
                            // Both sets are locked in the same order here as anywhere both are
                            // held, so two deletes cannot each hold one set and wait for the
                            // other.
                            lock (UserLicenseDeleteRequests)
                            lock (OrganizationDeleteRequests)
                            {
                                // A deleted service user triggers one retry per license unless the
                                // organization already triggered one.
                                if (serviceUser.APS.Status == "aps:deleted" && !UserLicenseDeleteRequests.Contains(id)
                                    && !OrganizationDeleteRequests.Contains(manager.Organization.APS.Id))
                                {
                                    UserLicenseDeleteRequests.Add(id);
                                    notProvisioned = true;
                                }
                                else if (serviceUser.APS.Status != APSResourceStatuses.Unprovisioning && serviceUser.APS.Status != "aps:deleted")
                                {
                                    if (!String.IsNullOrEmpty(serviceUser.TelWork) || !String.IsNullOrEmpty(serviceUser.TelVoice))
                                        //"Undo" the numbers assigning by UserLicense creation during unlink/remove operation.
                                        poaUser.Put(new {telWork = "", telVoice = ""});
                                }
                            }
                        }
                        catch (ApsException e)
                        {
                            LogHelper.Debug(String.Format("Catch an Aps exception; Code: {0}; Message: {1}", e.Code, e.Error));
                            if (e.Code == HttpStatusCode.NotFound)
                                LogHelper.Info(String.Format("Service user resource {0} is not found.", manager.UserLicense.ServiceUserId));
                        }
                    }

                    if (notProvisioned)
                    {
                        //triger a retry as this resource should have Unprovisioning state
                        return HttpStatusCode.Accepted;
                    }

                    // The extension is removed under the organization monitor, and before the Lync
                    // user itself is removed.
                    if (!IsDemoMode)
                    {
                        if (manager.UserLicense.HasExtension)
                        {
                            var orgId = manager.Organization.APS.Id;
                            // Preventing race condition for user extension (bug #2037)
                            using (var orgLock = TakeOrganizationLock(orgId))
                            {
                                try
                                {
                                    manager.RemoveExtension();
                                }
                                finally
                                {
                                    Monitor.Exit(orgLock);
                                }
                            }
                        }

                        manager.RemoveUser();

                    }
                    // During coldstarting APS resource can be already removed.
                    var organizationId = manager.Organization.APS.Id;
                    // The unlink from serviceUsers is skipped while the organization is
                    // unprovisioning.
                    if (manager.Organization.APS.Status != APSResourceStatuses.Unprovisioning)
                    {
                        var organization = manager.ApsController.Resources[organizationId];
                        var relation = organization.GetRelation("serviceUsers");
                        relation.Unlink(manager.UserLicense.ServiceUserId);
                    }
                    // Clearing the id means a later Delete with the same id can again ask for one
                    // retry.
                    lock (UserLicenseDeleteRequests)
                    {
                        UserLicenseDeleteRequests.Remove(id);
                    }

                    return HttpStatusCode.OK;
                }, id);
        }

        #endregion

        #region RelationsResources

        /// <summary>
        /// Handles a newly linked resource: phoneNumber and userProfile are applied through
        /// UpdateUserLicense, agentQueues and voiceGreetings are accepted without work, and any
        /// other relation is rejected with ArgumentException.
        /// </summary>
        public HttpResponseMessage Post(string id, string relation, APSResource resource)
        {
            return ExecuteControllerAction("UserLicensesController.Post.Relation",
                () =>
                {
                    switch (relation)
                    {
                        case "phoneNumber":
                            UpdateUserLicense(id, userLicense => UpdatePhoneNumber(userLicense, resource.APS.Id));
                            break;
                        case "userProfile":
                            UpdateUserLicense(id, userLicense => UpdateUserProfile(userLicense, resource.APS.Id));
                            break;
                        case "agentQueues":
                        case "voiceGreetings":
                            break;
                        default:
                            throw new ArgumentException(String.Format("Not expected relation '{0}'", relation));
                    }

                    return HttpStatusCode.OK;
                }, id, relation, resource);
        }

        /// <summary>
        /// Handles an unlinked resource: phoneNumber clears the number and extension,
        /// voiceGreetings drops the greeting's subscription to this license, and any other relation
        /// returns OK without work.
        /// </summary>
        public HttpResponseMessage Delete(string id, string relation, string linked_id)
        {
            return ExecuteControllerAction("UserLicensesController.Delete",
                () =>
                {
                    switch (relation)
                    {
                        case "phoneNumber":
                            UpdateUserLicense(id,
                                              userLicense =>
                                              {
                                                  var manager = new LyncLicenseManager(ApsContext.ApplicationContext, userLicense);
                                                  // Enterprise voice stays on only if the profile
                                                  // allows it and the global settings do not require a
                                                  // phone number. Example: profile voice on and
                                                  // RequirePhoneNumber true give false.
                                                  userLicense.EnterpriseVoiceEnabled =
                                                      manager.UserProfile.EnterpriseVoiceEnabled && !manager.GlobalSettings.RequirePhoneNumber;

                                                  if (!IsDemoMode)
                                                  {
                                                      manager.RemovePhoneNumber();

                                                      if (userLicense.HasExtension)
                                                      {
                                                          var orgId = manager.Organization.APS.Id;
                                                          // Preventing race condition for user extension (bug #2037)
                                                          using (var orgLock = TakeOrganizationLock(orgId))
                                                          {
                                                              try
                                                              {
                                                                  manager.RemoveExtension();
                                                              }
                                                              finally
                                                              {
                                                                  Monitor.Exit(orgLock);
                                                              }
                                                          }
                                                      }
                                                  }

                                                  // Clearing Phone and Extension lets the diff in
                                                  // UpdateUserLicense store the removal even in demo
                                                  // mode.
                                                  userLicense.Phone = "";
                                                  userLicense.Extension = null;
                                              });

                            var userLicenseContainer = ApsController.Resources[id];

                            //Unsubscribe from onPhoneNumberChanged
                            userLicenseContainer.UnsubscribeById<ResourceChangedEvent>(PhoneNumberChangedEventName, linked_id);
                            break;
                        case "voiceGreetings":
                            //Unsubscribe from onUserLicenseChanged
                            ApsController.Resources[linked_id].UnsubscribeById<ResourceChangedEvent>("onUserLicenseChanged", id);
                            break;
                    }

                    return HttpStatusCode.OK;
                }, id, relation, linked_id);
        }

        /// <summary>
        /// Reconfigures the Lync user when its linked service user changes, but only when the event
        /// comes from the service user currently linked and demo mode is off.
        /// </summary>
        [ActionName(ServiceUserChangedEventName)]
        public HttpResponseMessage OnServiceUserChanged(string id, EventNotification notification)
        {
            return ExecuteControllerAction("UserLicensesController.OnServiceUserChanged",
                () =>
                {
                    UpdateUserLicense(id, userLicense =>
                                          {
                                              if (IsDemoMode || notification.Source.Id != userLicense.ServiceUser.APS.Id)
                                                  return;

                                              var manager = new LyncLicenseManager(ApsContext.ApplicationContext, userLicense);
                                              manager.ConfigureUser();
                                          });

                    return HttpStatusCode.OK;
                }, id, notification);
        }

        /// <summary>
        /// Refreshes Phone from the changed phone number's display number, even in demo mode, and
        /// reconfigures the number in Lync outside demo mode; events from a number no longer linked
        /// are ignored.
        /// </summary>
        [ActionName(PhoneNumberChangedEventName)]
        public HttpResponseMessage OnPhoneNumberChanged(string id, EventNotification notification)
        {
            return ExecuteControllerAction("UserLicensesController.OnPhoneNumberChanged",
                () =>
                {
                    UpdateUserLicense(id, userLicense =>
                                          {
                                              if (!userLicense.HasPhoneNumber || notification.Source.Id != userLicense.PhoneNumber.APS.Id)
                                                  return;

                                              var manager = new LyncLicenseManager(ApsContext.ApplicationContext, userLicense);
                                              userLicense.Phone = manager.PhoneNumber.DisplayNumber;
                                              if(!IsDemoMode)
                                                  manager.ConfigurePhoneNumber();
                                          });
                    return HttpStatusCode.OK;
                }, id, notification);
        }

        /// <summary>
        /// Reapplies the current profile when it changes; the id passed equals the stored id, so
        /// UpdateUserProfile keeps the subscription and only reevaluates voice and the phone link.
        /// </summary>
        [ActionName(UserProfileChangedEventName)]
        public HttpResponseMessage OnUserProfileChanged(string id, EventNotification notification)
        {
            return ExecuteControllerAction("UserLicensesController.OnUserProfileChanged",
                () =>
                {
                    UpdateUserLicense(id, userLicense =>
                                          {
                                              if (userLicense.LyncUserProfileId == notification.Source.Id)
                                                  UpdateUserProfile(userLicense, userLicense.LyncUserProfileId);
                                          });

                    return HttpStatusCode.OK;
                }, id, notification);
        }

        #endregion

        #endregion

        #region Internal Functions

        /// <summary>
        /// Lists the organization's other licenses whose serviceUserId equals this user or is null.
        /// A null entry is loaded in full from the cache to read its linked service user; the first
        /// match throws with that license's login.
        /// </summary>
        static void ValidateUserHasNoLicenseAssigned(UserLicense userLicense, ApsControllerService apsServiceInApplicationContext)
        {
            var userId = userLicense.ServiceUser.APS.Id;
            var userLicenseId = userLicense.APS.Id;
            var otherUserLicenses = apsServiceInApplicationContext.Resources[userLicense.Organization.APS.Id].GetRelation<UserLicense>(ServiceName)
                .Filter(new ApsResourceFilter(
                            ApsResourceFilter.ByAnyCondition(
                                                             ApsResourceFilter.ByValue("serviceUserId", userId), ApsResourceFilter.ByIsNullValue("serviceUserId")),
                            ApsResourceFilter.ByValue("aps.id",userLicenseId, ApsResourceFilterConditionRelationalOperation.NotEqual)))
                                .List();
            foreach (var item in otherUserLicenses)
            {
                bool thisUser;
                if (string.IsNullOrEmpty(item.ServiceUserId)) {
                    var resource = apsServiceInApplicationContext.Resources.Cache[item.APS.Id].Get<UserLicense>();
                    thisUser = resource.ServiceUser.APS.Id == userId;
                }
                else 
                    thisUser = item.ServiceUserId == userId;

                if(thisUser)
                throw new ParametrizedException(LocalizableMessages.UserLicenseAlreadyAssign,
                    new Dictionary<string, string> {{"login", item.Login}});
            }
        }

        /// <summary>
        /// Checks that extension configuration is enabled, the extension is inside the configured
        /// range, and no other license in the organization stores the same extension string. This
        /// license is excluded by id, so revalidating an unchanged extension on Put passes.
        /// </summary>
        internal static void ValidateExtension(UserLicense userLicense, LyncLicenseManager manager)
        {
                if (!manager.GlobalSettings.EnableExtensionsConfiguration)
                    throw new ApplicationException(LocalizableMessages.ExtensionConfigurationDisabled);
                if (!ExtensionRange.IsExtensionValid(manager.GlobalSettings, userLicense.Extension))
                    throw new ApplicationException(LocalizableMessages.ExtensionNotValid);

                var usingThisExtension = manager.ApsController.Resources[manager.Organization.APS.Id].GetRelation<UserLicense>(ServiceName)
                                                .Filter(new ApsResourceFilter(
                                                            ApsResourceFilter.ByValue("extension", userLicense.Extension.ToString()), 
                                                            ApsResourceFilter.ByValue("aps.id", userLicense.APS.Id, ApsResourceFilterConditionRelationalOperation.NotEqual))).List();
                if (usingThisExtension.Any())
                    throw new ParametrizedException(LocalizableMessages.ExtensionAlreadyUsed,
                                                    new Dictionary<string, string> {{"userLicense", usingThisExtension.First().DisplayName}});
        }

        /// <summary>
        /// Runs the one-license-per-user check, then checks that the profile link matches
        /// LyncUserProfileId and that the voice flag, profile and phone relation agree.
        /// </summary>
        internal static void ValidateUserLicense(UserLicense userLicense, ApsControllerService apsServiceInApplicationContext)
        {
            ValidateUserHasNoLicenseAssigned(userLicense, apsServiceInApplicationContext);

            //Already provisioned UserLicense(koldstart) doesn't have UserProfile filled
            if (userLicense.UserProfile != null && userLicense.UserProfile.APS.Id != userLicense.LyncUserProfileId)
                throw new ParametrizedException(LocalizableMessages.UserLicenseInvalidProfileId,
                                                new Dictionary<string, string> {{"userProfile", userLicense.LyncUserProfileId}});

            // With voice enabled, the profile must allow voice; a linked number must match Phone,
            // and an empty Phone is filled from the number's display number, while a Phone with no
            // linked number is an error.
            if (userLicense.EnterpriseVoiceEnabled)
            {
                var userProfile = apsServiceInApplicationContext.Resources.Cache[userLicense.LyncUserProfileId].Get<UserProfile>();
                if (!userProfile.EnterpriseVoiceEnabled)
                    throw new ParametrizedException(LocalizableMessages.UserLicenseEvNotAllowed,
                                                    new Dictionary<string, string> {{"profileName", userProfile.Name}});

                if (userLicense.HasPhoneNumber)
                {
                    var phoneNumber = apsServiceInApplicationContext.Resources.Cache[userLicense.PhoneNumber.APS.Id].Get<PhoneNumber>();
                    if (String.IsNullOrEmpty(userLicense.Phone))
                        //HACK for Aps v.5.0.2 - update userLicense from PhoneNumber
                        userLicense.Phone = phoneNumber.DisplayNumber;
                    else if (userLicense.Phone != phoneNumber.DisplayNumber)
                        throw new ParametrizedException(LocalizableMessages.UserLicenseDifferentPhones,
                                                        new Dictionary<string, string> {{"userPhone", userLicense.Phone}, {"displayNumber", phoneNumber.DisplayNumber}});
                }
                else if (!String.IsNullOrEmpty(userLicense.Phone))
                    throw new ParametrizedException(LocalizableMessages.UserLicenseMissingPhoneRelation, new Dictionary<string, string> {{"phone", userLicense.Phone}});
            }
            else if (userLicense.HasPhoneNumber)
            {
                var lyncUserProfile = apsServiceInApplicationContext.Resources.Cache[userLicense.LyncUserProfileId].Get<UserProfile>();
                throw new ParametrizedException(LocalizableMessages.UserLicenseUnrequiredPhoneRelation,
                                                new Dictionary<string, string> {{"profileName", lyncUserProfile.Name}});
            }
        }

        /// <summary>
        /// Reads the license as raw JSON and as a typed object, lets the action change the typed
        /// copy, and puts back only the properties that differ from the JSON. A license in the
        /// unprovisioning state is left alone, and no Put is sent when nothing changed.
        /// </summary>
        void UpdateUserLicense(string id, Action<UserLicense> customAction)
        {
            var resourceContainer = ApsController.Resources[id];

            var oldUserLicense = resourceContainer.Get<JObject>();
            var userLicense = oldUserLicense.ToObject<UserLicense>();

            if (userLicense.APS.Status == "aps:unprovisioning")
                return;

            customAction(userLicense);

            var diff = JsonHelper.GetDiff<UserLicense>(oldUserLicense, userLicense);

            if (diff.Count > 0)
            {
                // The write goes through the application resource collection for this service name
                // rather than the container the license was read from.
                var actualContainer = ApsController.GetApplicationResources(ServiceName)[id];
                actualContainer.Put(diff);
            }
        }

        /// <summary>
        /// Requires a voice-enabled profile, turns voice on and moves the change subscription to
        /// the new number: subscribe when none was linked, replace when a different one was,
        /// nothing when it is the same. Then Phone takes the display number and, outside demo mode,
        /// the number and any extension are configured in Lync.
        /// </summary>
        void UpdatePhoneNumber(UserLicense userLicense, string phoneNumberId)
        {
            var userProfile = ApsController.Resources[userLicense.UserProfile.APS.Id].Get<UserProfile>();
            if (!userProfile.EnterpriseVoiceEnabled)
                throw new ParametrizedException(LocalizableMessages.UserLicenseCannotAssignPhone,
                                                new Dictionary<string, string> {{"phone", phoneNumberId}, {"profileName", userProfile.Name}});
            userLicense.EnterpriseVoiceEnabled = true;

            var resource = ApsController.Resources[userLicense.APS.Id];
            if (!userLicense.HasPhoneNumber)
                resource.Subscribe(new ResourceChangedEvent(phoneNumberId, PhoneNumberChangedEventName));
            else if (userLicense.PhoneNumber.APS.Id != phoneNumberId)
            {
                resource.UnsubscribeById<ResourceChangedEvent>(PhoneNumberChangedEventName, userLicense.PhoneNumber.APS.Id);
                resource.Subscribe(new ResourceChangedEvent(phoneNumberId, PhoneNumberChangedEventName));
            }

            var phoneNumber = ApsController.Resources[phoneNumberId].Get<PhoneNumber>();
            userLicense.Phone = phoneNumber.DisplayNumber;

            if (!IsDemoMode)
            {
                var phoneNumberManager = new LyncLicenseManager(ApsContext.ApplicationContext, userLicense, userProfile);
                phoneNumberManager.ConfigurePhoneNumber(phoneNumber);
                if (userLicense.HasExtension)
                {
                    // The extension is revalidated under the organization monitor, because another
                    // license may have taken it since it was stored.
                    var orgId = userLicense.Organization.APS.Id;
                    // Preventing race condition for user extension (bug #2037)
                    using (var orgLock = TakeOrganizationLock(orgId))
                    {
                        try
                        {
                            ValidateExtension(userLicense, phoneNumberManager);
                            phoneNumberManager.ConfigureExtension();
                        }
                        finally
                        {
                            Monitor.Exit(orgLock);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On a profile switch, the change subscription moves to the new profile, the id is stored,
        /// and voice is on only if the profile allows it and a required phone number is present.
        /// Example: profile voice on, RequirePhoneNumber true and no number give voice off.
        /// </summary>
        void UpdateUserProfile(UserLicense userLicense, string userProfileId)
        {
            var userProfile = ApsController.Resources[userProfileId].Get<UserProfile>();

            var manager = new LyncLicenseManager(ApsContext.ApplicationContext, userLicense, userProfile);
            
            if (userLicense.LyncUserProfileId != userProfileId)
            {
                var resource = ApsController.Resources[userLicense.APS.Id];
                resource.UnsubscribeById<ResourceChangedEvent>(UserProfileChangedEventName, userLicense.LyncUserProfileId);
                resource.Subscribe(new ResourceChangedEvent(userProfileId, UserProfileChangedEventName));

                userLicense.LyncUserProfileId = userProfileId;
                userLicense.EnterpriseVoiceEnabled = userProfile.EnterpriseVoiceEnabled
                                                     && (!manager.GlobalSettings.RequirePhoneNumber || userLicense.HasPhoneNumber);
            }

            // check if the updated license is voice_enabled and has Phone_number should unlink phone number
            User user = new User(userLicense, userProfile);

            // When the resulting user has no voice but a number is linked, Phone is cleared and
            // the phone relation is unlinked instead of reconfiguring the user.
            if (!user.VoiceEnabled && userLicense.HasPhoneNumber)
            {
                userLicense.Phone = "";
                
                // unlink phone number
                var relation = ApsController.Resources[userLicense.APS.Id].GetRelation("phoneNumber");
                relation.Unlink(userLicense.PhoneNumber.APS.Id);
            }
            else
            {
                if (!IsDemoMode)
                    manager.ConfigureUser();
            }
        }

        #endregion

        #region Temporary RPC methods

        /// <summary>
        /// Temporary RPC method to return Actual Lync Integration settings resource
        /// </summary>
        /// <param name="id">Id of the corresponding user license</param>
        /// <param name="organizationId">Id of the corresponding organization</param>
        [ActionName("actualLyncIntegrationSettings")]
        public HttpResponseMessage GetActualLyncIntegrationSettings(string id, string organizationId = null)
        {
            return ExecuteControllerAction("UserLicensesController.GetActualLyncIntegrationSettings",
                () =>
                {
                    // The license's real organization id is read asynchronously; a given
                    // organizationId is used to fetch the settings but must equal it, or the reply
                    // is BadRequest.
                    var actualOrganizationIdTask = ApsController.Resources[id].GetAsync<UserLicense>().ContinueWith(task => task.Result.Organization.APS.Id);
                    var organizationIdTask = String.IsNullOrEmpty(organizationId) ? actualOrganizationIdTask : Task.FromResult(organizationId);
                    var responseContentTask = organizationIdTask.ContinueWith(task =>
                    {
                        // Uses the non-transactional controller; First requires the organization
                        // to have a lyncIntegration resource, while the organization profile may
                        // be absent.
                        var lyncIntegrationTask = NonTransactionalApsController.Resources[task.Result].GetRelation("lyncIntegration").ListAsync<LyncIntegration>();
                        var organizationProfileTask =
                            NonTransactionalApsController.Resources[task.Result].GetRelation("organizationProfile").ListAsync<OrganizationProfile>();
                        // ReSharper disable once PossibleMultipleEnumeration
                        return new PublicGlobalSettings(lyncIntegrationTask.Result.First(), organizationProfileTask.Result.FirstOrDefault());
                    });

                    if (!String.IsNullOrEmpty(organizationId) && actualOrganizationIdTask.Result != organizationId)
                        return new ControllerActionResult
                               {
                                   Code = HttpStatusCode.BadRequest,
                                   ResponseContent = "Incorrect organizationId value"
                               };

                    return new ControllerActionResult
                           {
                               Code = HttpStatusCode.OK,
                               ResponseContent = responseContentTask.Result
                           };
                }, id);
        }

        /// <summary>
        /// Returns the Sku of the first user profile linked to the license; First requires one to
        /// be linked.
        /// </summary>
        [ActionName("sku")]
        public HttpResponseMessage GetSku(string id)
        {
            return ExecuteControllerAction("UserLicensesController.GetSku",
                                           () =>
                                           new ControllerActionResult
                                           {
                                               Code = HttpStatusCode.OK,
                                               ResponseContent = ApsController.Resources[id].GetRelation("userProfile").List<UserProfile>().First().Sku
                                           }, id);
        }

        #endregion
    }
}
