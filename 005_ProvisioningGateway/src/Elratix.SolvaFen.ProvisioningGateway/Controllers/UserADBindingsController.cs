/*
 * Handles the APS lifecycle of UserADBinding resources. Post binds the service user's login
 * through BindUserAction. Delete looks up the binding, its organization, the settings and the
 * service user; it returns OK when any of these is not found, and otherwise calls RemoveADBinding.
 * RemoveADBinding unbinds only when no other binding for that user remains. Both paths skip the
 * Lync call when demo mode is on and no preferred domain controller is set. CreateADBinding
 * creates a binding and subscribes it to the license's removal, which routes the license removal
 * to OnUserLicenseRemoved, and that handler removes the binding. Get is not implemented, and Put
 * and the relation handlers only return OK.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.Lync.Common.Actions;
using Elratix.Lync.Common.Interfaces;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Resources;
using Elratix.SolvaFen.ProvisioningGateway.Tools;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class UserADBindingsController : LyncApsControllerBase
      {
            #region Controller Methods

            /// <summary>
            /// Service name used by CreateADBinding to fetch application resources during an
            /// upgrade.
            /// </summary>
            internal const string ServiceName = "userADBindings";
            /// <summary>
            /// Must stay equal to the ActionName on OnUserLicenseRemoved, because the subscription
            /// in CreateADBinding uses this name.
            /// </summary>
            internal const string UserLicenseRemovedEventName = "onUserLicenseRemoved";
            /// <summary>
            /// Static, so it is shared by every controller instance in the process;
            /// OnUserLicenseRemoved takes lock objects from it keyed by organization id.
            /// </summary>
            private static readonly LockHelper<string> DeleteLockHelper = new LockHelper<string>();

            // GET api/UserADBindings/5
            public HttpResponseMessage Get(string id)
            {
                  return NotImplemented("UserADBindingsController.Get", id);
            }

            /// <summary>
            /// Works in a resource context scoped to the organization. With onUpgrade, the binding
            /// is created through the application resources of ServiceName instead of the context's
            /// Resources. The new binding carries the license's ServiceUserId and a relation to the
            /// organization.
            /// </summary>
            internal static void CreateADBinding(ApsApiContext apsContext, Organization organization, UserLicense userLicense, bool onUpgrade = false)
            {
                  var context = apsContext.GetResourceContext(organization.APS.Id);
                  var apsController = new ApsControllerService(context);

                  ApsResourcesContainer resources;
                  if (onUpgrade)
                  {
                        resources = apsController.GetApplicationResources(ServiceName);
                  }
                  else
                  {
                        resources = apsController.Resources;
                  }

                  var createdUserADBinding = resources.Create<UserADBinding>(new UserADBinding
                                                                                   {
                                                                                         ServiceUserId = userLicense.ServiceUserId,
                                                                                         Organization = new APSRelation(organization.APS.Id),
                                                                                   });

                  // Subscribes the new binding to removal of the user license, under the name
                  // UserLicenseRemovedEventName, so removing the license later reaches
                  // onUserLicenseRemoved for this binding.
                  apsController.Resources[createdUserADBinding.APS.Id].Subscribe(new ResourceRemovedEvent(userLicense.APS.Id, UserLicenseRemovedEventName));
            }

            // POST api/UserADBindings
            public HttpResponseMessage Post(UserADBinding userADBinding)
            {
                  return ExecuteControllerAction("UserADBindingsController.Post", () =>
                        {

                              var organization = ApsController.Resources[userADBinding.Organization.APS.Id].Get<Organization>();
                              var global = GlobalSettings.GetInstance(ApsController, organization);

                              // The bind is skipped only when demo mode is on and
                              // PreferredDomainController is empty. Outside demo mode it always
                              // runs, and in demo mode it runs when a controller is set; OK is
                              // returned either way.
                              if (!IsDemoMode || !string.IsNullOrEmpty(global.PreferredDomainController))
                              {
                                    var apsSubscription = ApsController.Resources[organization.Subscription.APS.Id].Get<APSSubscription>();

                                    // The service user is read through the organization-scoped
                                    // context, not through this controller's ApsController.
                                    var context = base.ApsContext.GetResourceContext(organization.APS.Id);
                                    var resources = new ApsControllerService(context).Resources;
                                    var serviceUser = resources[userADBinding.ServiceUserId].Get<APSServiceUser>();

                                    var processor = new LyncActionProcessor(global);
                                    var action = new BindUserAction(
                                                                          global,
                                                                    serviceUser.Login,
                                                                    Models.User.LyncServiceBindingName,
                                                                          apsSubscription.SubscriptionId);

                                    processor.Add(action);
                                    processor.Execute();

                                    // A false result from the bind action becomes an
                                    // ApplicationException with the localized message.
                                    if (!action.Result)
                                    {
                                          throw new ApplicationException(LocalizableMessages.UserLicenseCannotAssign);
                                    }
                              }

                              return HttpStatusCode.OK;
                        }, userADBinding);
            }

            // PUT api/UserADBindings/5
            public HttpResponseMessage Put(string id, UserADBinding userADBinding)
            {
                  return ExecuteControllerAction("UserADBindingsController.Put", () => HttpStatusCode.OK, id, userADBinding);
            }

            // DELETE api/UserADBindings/5
            public HttpResponseMessage Delete(string id)
            {
                  return ExecuteControllerAction("UserADBindingsController.Delete", () =>
                        {
                              UserADBinding userADBinding;
                              Organization organization;
                              GlobalSettings global;
                              APSServiceUser apsServiceUser;
                              // A NotFound from any of the four lookups means there is nothing
                              // left to unbind, so the delete returns OK; any other ApsException
                              // is rethrown.
                              try
                              {
                                    userADBinding = ApsController.Resources[id].Get<UserADBinding>();
                                    organization = ApsController.Resources[userADBinding.Organization.APS.Id].Get<Organization>();
                                    global = GlobalSettings.GetInstance(ApsController, organization);

                                    var context = base.ApsContext.GetResourceContext(organization.APS.Id);
                                    var resources = new ApsControllerService(context).Resources;
                                    apsServiceUser = resources[userADBinding.ServiceUserId].Get<APSServiceUser>();
                              }
                              catch (ApsException e)
                              {
                                    if (e.Code == HttpStatusCode.NotFound)
                                    {
                                          return HttpStatusCode.OK;
                                    }
                                    throw;
                              }
                              // The service user's APS id is what the filter in RemoveADBinding
                              // matches against serviceUserId.
                              RemoveADBinding(ApsController, IsDemoMode, global, apsServiceUser.Login, apsServiceUser.APS.Id);

                              return HttpStatusCode.OK;
                        }, id);
            }

            /// <summary>
            /// Uses the same demo-mode gate as Post. The user is unbound from Lync only when the
            /// count of matching bindings below is zero.
            /// </summary>
            public static void RemoveADBinding(ApsControllerService apsController, bool isDemoMode, IGlobalSettings globalSettings, string serviceUserLogin, string serviceUserId)
            {
                  if (!isDemoMode || !string.IsNullOrEmpty(globalSettings.PreferredDomainController))
                  {
                        // Counts the bindings whose serviceUserId matches and whose aps.status is
                        // not Unprovisioning. For example, with two bindings for a user where one
                        // is unprovisioning, the count is 1 and no unbind happens; if the
                        // unprovisioning binding is the only one, the count is 0 and the user is
                        // unbound.
                        var count =
                              apsController.GetResources<UserADBinding>(UserADBinding.ApsType).Filter(
                                    new ApsResourceFilter(new[]
                                    {
                                          ApsResourceFilter.ByValue("serviceUserId", serviceUserId,
                                                                                      ApsResourceFilterConditionRelationalOperation.Equals),
                                          ApsResourceFilter.ByValue("aps.status", APSResourceStatuses.Unprovisioning,
                                                                                      ApsResourceFilterConditionRelationalOperation.NotEquals)
                                    })).List().Count();

                        if (count == 0)
                        {
                              var processor = new LyncActionProcessor(globalSettings);
                              var action = new UnbindUserAction(
                                                                          globalSettings,
                                                                          serviceUserLogin,
                                    Models.User.LyncServiceBindingName);

                              processor.Add(action);
                              processor.Execute();

                              if (!action.Result)
                              {
                                    throw new ApplicationException(LocalizableMessages.UserLicenseCannotUnassign);
                              }
                        }
                  }
            }

            #endregion

            /// <summary>
            /// Here id is the binding that subscribed to the license's removal. Its organization is
            /// read through the "organization" relation, and the binding is then removed.
            /// </summary>
            [ActionName("onUserLicenseRemoved")]
            public HttpResponseMessage OnUserLicenseRemoved(string id, EventNotification notification)
            {
                  return ExecuteControllerAction("UserADBindingsController.OnUserLicenseRemoved", () =>
                  {
                        Organization organization = ApsController.Resources[id].GetRelation("organization").Get<Organization>();

                        // Removal for the same organization id uses the lock object
                        // DeleteLockHelper returns for that id, and goes through the
                        // non-transactional controller.
                        lock (DeleteLockHelper.GetLockObject(organization.APS.Id))
                        {
                              NonTransactionalApsController.Resources[id].Remove();
                        }

                        return HttpStatusCode.OK;
                  }, id, notification);
            }

            /// <summary>
            /// Relation link and unlink calls get the relation appended to the action name and
            /// return OK without further work.
            /// </summary>
            public HttpResponseMessage Post(string id, string relation, APSResource resource)
            {
                  return ExecuteControllerAction("UserADBindingsController.Post." + relation, () => HttpStatusCode.OK, id, relation, resource);
            }

            public HttpResponseMessage Delete(string id, string relation, string linked_id)
            {
                  return ExecuteControllerAction("UserADBindingsController.Delete." + relation, () => HttpStatusCode.OK, id, relation, linked_id);
            }
      }
}
