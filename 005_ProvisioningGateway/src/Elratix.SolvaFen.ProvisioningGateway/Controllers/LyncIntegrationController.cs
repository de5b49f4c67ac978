/*
 * Serves the REST endpoints of an application-instance resource: create, update, delete, relation
 * hooks, several read actions, and an upgrade action that migrates existing resources between
 * package releases. Create and update both end in Configure. Configure flips user licenses'
 * EnterpriseVoiceEnabled when RequirePhoneNumber changes and, outside IsDemoMode, queues a chain
 * of actions on a LyncActionProcessor built from GlobalSettings. PostUpgrade compares the stored
 * package version and release with fixed thresholds and runs each migration step the stored values
 * fall below. Several of those steps stamp organizationVersion on each organization they finish,
 * so their filters skip it on a later run. All public actions except Get pass their work as a
 * delegate to ExecuteControllerAction from the base class.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Web.Http;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.APSCommon.WebApi.ApsApi;
using Newtonsoft.Json;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Tools;
using Elratix.Lync.Common.Actions;
using Elratix.Lync.Common.Actions.ResponseGroups;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;
using Elratix.SolvaFen.ProvisioningGateway.Resources;

namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
    /// <summary>
    /// Store, ApsContext, ApsController, NonTransactionalApsController, IsDemoMode and
    /// ExecuteControllerAction come from LyncApsControllerBase. The transactional and
    /// non-transactional controllers are used side by side, and which one a step reads or writes
    /// through differs from step to step.
    /// </summary>
    public class LyncIntegrationController : LyncApsControllerBase
    {            
        /// <summary>
        /// Reading a single instance is not served; the call goes to the base NotImplemented helper
        /// with the action name and id.
        /// </summary>
        public HttpResponseMessage Get(string id)
        {
            return NotImplemented("LyncIntegrationController.Get", id);
        }
        
        /// <summary>
        /// Create hook: range validation runs first, so an invalid range throws before any
        /// certificate is stored or the package record is read.
        /// </summary>
        public HttpResponseMessage Post(LyncIntegration lyncIntegration)
        {
            return ExecuteControllerAction("LyncIntegrationController.Post", () =>
            {
                ValidateExtensionRanges(lyncIntegration);
                return Install(lyncIntegration);
            }, lyncIntegration);
        }

        /// <summary>
        /// Update hook: certificates are refreshed only when the request carries them, and a null
        /// X509 block or an empty Self or Controller value leaves the stored one as it is. Storing
        /// comes before range validation, so a request with an invalid range still updates the
        /// stored certificates before it throws.
        /// </summary>
        public HttpResponseMessage Put(string id, LyncIntegration lyncIntegration)
        {
            return ExecuteControllerAction("LyncIntegrationController.Put", () =>
            {
                if (lyncIntegration.APS.X509 != null)
                {
                    if (!String.IsNullOrEmpty(lyncIntegration.APS.X509.Self))
                    {
                        // Self is stored under the ApsContext key, the same key Install writes.
                        Store.Set(ApsContext, lyncIntegration.APS.X509.Self);
                    }
                    if (!String.IsNullOrEmpty(lyncIntegration.APS.X509.Controller))
                    {
                        // The controller certificate is keyed as "<InstanceId>.controller"; for an
                        // instance id abc it lands under "abc.controller".
                        Store.Set(String.Format("{0}.{1}", ApsContext.InstanceId, "controller"), lyncIntegration.APS.X509.Controller);
                    }
                }
                ValidateExtensionRanges(lyncIntegration);
                return Configure(lyncIntegration);
            }, id, lyncIntegration);
        }
        
        /// <summary>
        /// Delete hook: the only work is removing the Store entry keyed by InstanceId.
        /// </summary>
        public HttpResponseMessage Delete(string id)
        {
            return ExecuteControllerAction("LyncIntegrationController.Delete", () =>
            {
                return Uninstall();
            }, id);
        }

        /// <summary>
        /// Link hook for any relation: returns OK without reading or changing anything.
        /// </summary>
        public HttpResponseMessage Post(string id, string relation)
        {
            return ExecuteControllerAction("LyncIntegrationController.Post", () =>
            {
                return HttpStatusCode.OK;
            },
            id, relation);
        }

        /// <summary>
        /// Unlink hook, likewise returning OK without touching any state.
        /// </summary>
        public HttpResponseMessage Delete(string id, string relation, string linked_id)
        {
            return ExecuteControllerAction("LyncIntegrationController.Delete", () =>
            {
                return HttpStatusCode.OK;
            },
            id, relation, linked_id);
        }

        /// <summary>
        /// Walks ValidExtensionRanges in order and throws on the first range whose Valid is false,
        /// passing its Start and End as the rangeStart and rangeEnd message parameters. An empty
        /// list passes, while a null list makes the foreach throw.
        /// </summary>
        private void ValidateExtensionRanges(LyncIntegration lyncIntegration)
        {
            foreach (var range in lyncIntegration.ValidExtensionRanges)
            {
                if (!range.Valid)
                {
                    throw new ParametrizedException(LocalizableMessages.ExtensionInvalidRange,
                        new Dictionary<string, string> { { "rangeStart", range.Start.ToString() }, { "rangeEnd", range.End.ToString() } });
                }
            }
        }

        /// <summary>
        /// Install order: certificates are stored, UpdateLyncUtilModules runs, then the package
        /// record supplies PackageVersion and PackageRelease, which PostUpgrade later reads as its
        /// baseline. X509 is dereferenced without a null check, so a create request has to carry
        /// it.
        /// </summary>
        private ControllerActionResult Install(LyncIntegration lyncIntegration)
        {
            Store.Set(ApsContext, lyncIntegration.APS.X509.Self);
            Store.Set(String.Format("{0}.{1}", ApsContext.InstanceId, "controller"), lyncIntegration.APS.X509.Controller);
            LyncActionProcessor.UpdateLyncUtilModules();

            var package = ApsController.Packages[lyncIntegration.APS.Package.Id].Get();
            lyncIntegration.PackageVersion = package.Version;
            lyncIntegration.PackageRelease = package.Release;

            // The status code Configure returns is discarded; unless something throws, the
            // response is OK with the updated instance as content.
            Configure(lyncIntegration);

            return new ControllerActionResult()
            {
                Code = HttpStatusCode.OK,
                ResponseContent = lyncIntegration,
            };
        }

        /// <summary>
        /// Shared by Put and Install. Outside demo mode the actions are queued in this order and
        /// then run by one Execute call: local module check, connection check, settings validation,
        /// default policies for BaseMeetDomain, then the default conferencing policies. Returns OK
        /// whenever no exception escapes.
        /// </summary>
        private HttpStatusCode Configure(LyncIntegration lyncIntegration)
        {
            // Runs in demo mode too, since nothing here or inside it checks IsDemoMode.
            UpdateUsersEnterpriseVoiceEnabled(lyncIntegration);

            if (!IsDemoMode)
            {
                // Called with null as the second argument, while the read actions below use the
                // single-argument overload.
                var globalSettings = Models.GlobalSettings.Get(lyncIntegration, null);

                var lyncActionProcessor = new LyncActionProcessor(globalSettings);
                lyncActionProcessor.Add(new ValidateLocalLyncModulesAction());
                lyncActionProcessor.Add(new ValidateOpenApiConnectionAction());
                lyncActionProcessor.Add(new ValidateGlobalSettingsAction(globalSettings, false));
                lyncActionProcessor.Add(new InitializeDefaultPolicies(globalSettings.BaseMeetDomain));
                lyncActionProcessor.Add(new ConfigureConferencingPolicyAction(ConferencingPolicy.DefaultPolicies));
                lyncActionProcessor.Execute();
            }

            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Custom action returning a boolean. Outside demo mode the value comes from IsValid after
        /// the processor runs, and a null IsValid is reported as false. In demo mode true is
        /// returned for any identity without a lookup.
        /// </summary>
        [ActionName("validateRgsIdentity")]
        public HttpResponseMessage GetValidateRgsIdentity(string id, string rgsIdentity)
        {
            if (!IsDemoMode)
            {
                return ExecuteControllerAction("LyncIntegrationController.ValidateRgsIdentity", () =>
                {
                    // Builds its own ApsControllerService over ApsContext to read the stored
                    // instance; GetFullData does the same.
                    var apsController = new ApsControllerService(ApsContext);
                    var lyncIntegration = apsController.Resources[id].Get<LyncIntegration>();
                    var lyncActionProcessor = new LyncActionProcessor(
                        Models.GlobalSettings.Get(lyncIntegration));
                    var validateRgsIdentityAction = new ValidateRgsIdentityAction(rgsIdentity);
                    lyncActionProcessor.Add(validateRgsIdentityAction);
                    lyncActionProcessor.Execute();
                    return new ControllerActionResult()
                    {
                        Code = HttpStatusCode.OK,
                        ResponseContent = (validateRgsIdentityAction.IsValid ?? false),
                    };
                }, rgsIdentity);
            }
            else
            {
                return ExecuteControllerAction("LyncIntegrationController.ValidateRgsIdentity", () =>
                {
                    return new ControllerActionResult
                    {
                        Code = HttpStatusCode.OK,
                        ResponseContent = true,
                    };
                }, rgsIdentity);
            }
        }

        /// <summary>
        /// Returns the instance as stored, read through a new ApsControllerService.
        /// ExecuteControllerAction receives no request arguments besides the action name.
        /// </summary>
        [ActionName("full")]
        public HttpResponseMessage GetFullData(string id)
        {
            return ExecuteControllerAction("LyncIntegrationController.GetFullData", () =>
            {
                var apsController = new ApsControllerService(ApsContext);
                var lyncIntegration = apsController.Resources[id].Get<LyncIntegration>();

                return new ControllerActionResult()
                {
                    Code = HttpStatusCode.OK,
                    ResponseContent = lyncIntegration
                };
            });
        }

        /// <summary>
        /// Lists conferencing policy names, leaving out ConferencingPolicy.DisabledPolicyName. Demo
        /// mode returns a fixed list of four names instead.
        /// </summary>
        [ActionName("conferencingPolicies")]
        public HttpResponseMessage GetConferencingPolicies(string id)
        {
            return ExecuteControllerAction("LyncIntegrationController.GetConferencingPolicies", () =>
            {
                if (IsDemoMode)
                {
                    return new ControllerActionResult
                    {
                        Code = HttpStatusCode.OK,
                        ResponseContent = new string[] { "Copper", "Silver1", "Gold", "Mercury" },
                    };
                }
                else
                {
                    var lyncIntegration = ApsController.Resources[id].Get<LyncIntegration>();
                    var lyncActionProcessor = new LyncActionProcessor(Models.GlobalSettings.Get(lyncIntegration));
                    var listConferencingPoliciesAction = new ListConferencingPoliciesAction();
                    lyncActionProcessor.Add(listConferencingPoliciesAction);
                    lyncActionProcessor.Execute();
                    // Result is filtered with a deferred Where, so the filtered sequence is
                    // produced only when the response content is enumerated.
                    return new ControllerActionResult
                    {
                        Code = HttpStatusCode.OK,
                        ResponseContent = listConferencingPoliciesAction.Result.Where(
                            policy => policy != ConferencingPolicy.DisabledPolicyName),
                    };
                }
            });
        }

        /// <summary>
        /// Same shape as GetConferencingPolicies, for voice policies. The demo list starts with an
        /// empty string, and the live list drops the policy named "POA Voice Greeting Default
        /// Policy".
        /// </summary>
        [ActionName("voicePolicies")]
        public HttpResponseMessage GetVoicePolicies(string id)
        {
            return ExecuteControllerAction("LyncIntegrationController.GetVoicePolicies", () =>
            {
                if (IsDemoMode)
                {
                    return new ControllerActionResult
                    {
                        Code = HttpStatusCode.OK,
                        ResponseContent = new string[] { "", "VP1", "VP2", "VP3" },
                    };
                }
                else
                {
                    var lyncIntegration = ApsController.Resources[id].Get<LyncIntegration>();
                    var lyncActionProcessor = new LyncActionProcessor(Models.GlobalSettings.Get(lyncIntegration));
                    var listVoicePoliciesAction = new ListVoicePoliciesAction();
                    lyncActionProcessor.Add(listVoicePoliciesAction);
                    lyncActionProcessor.Execute();
                    return new ControllerActionResult
                    {
                        Code = HttpStatusCode.OK,
                        ResponseContent = listVoicePoliciesAction.Result.Where(
                            policy => policy != "POA Voice Greeting Default Policy"),
                    };
                }
            });
        }

        /// <summary>
        /// Migration runner. Each block runs when the stored pair is below its threshold pair: a
        /// lower version, or the same version with a lower release. Example: stored 4.6 release 240
        /// skips the 4.2, 4.4, 4.5 and 4.6/237 blocks, runs the 4.6/243 block, and runs both 4.7
        /// blocks because 4.6 is below 4.7. The response carries the instance with the new version
        /// and release.
        /// </summary>
        [ActionName("upgrade")]
        public HttpResponseMessage PostUpgrade(string id, LyncIntegration lyncIntegration)
        {
            return ExecuteControllerAction("LyncIntegrationController.Upgrade", () =>
            {
                LyncActionProcessor.UpdateLyncUtilModules();

                // Missing values default to 4.2 release 179, which falls under the first threshold
                // (4.2, 180), so every block runs except the one limited to 4.4 and above. Version
                // equality compares every component, so a stored "4.2.0" counts as greater than
                // 4.2 and skips that threshold's release comparison. int.Parse throws
                // FormatException for a non-numeric release.
                var integrationPackageVersion = new Version(
                    String.IsNullOrEmpty(lyncIntegration.PackageVersion) ? "4.2" : lyncIntegration.PackageVersion);
                var integrationPackageRelease = int.Parse(
                    String.IsNullOrEmpty(lyncIntegration.PackageRelease) ? "179" : lyncIntegration.PackageRelease);

                // Overwrites the instance's version fields with the current package's values;
                // every comparison below keeps using the values parsed above.
                var package = ApsController.Packages[lyncIntegration.APS.Package.Id].Get();
                lyncIntegration.PackageVersion = package.Version;
                lyncIntegration.PackageRelease = package.Release;

                // Ready-status filter, reused by the 4.2 steps for licenses, profiles and phone
                // numbers.
                var notSuspendedFilter = new ApsResourceFilter(
                    ApsResourceFilter.ByValue("aps.status", APSResourceStatuses.Ready));
                var version42 = Version.Parse("4.2");
                var version44 = Version.Parse("4.4");
                var version45 = Version.Parse("4.5");
                var version46 = Version.Parse("4.6");
                var version47 = Version.Parse("4.7");

                // Steps for stored packages before 4.2 release 180.
                if (integrationPackageVersion < version42 ||
                    (integrationPackageVersion == version42 && integrationPackageRelease < 180))
                {
                    // Lists ready licenses whose serviceUserId is empty or null. Each one is
                    // fetched again with Get to read ServiceUser, and that resource's APS id is
                    // written back as serviceUserId through the non-transactional controller.
                    var userLicenses = ApsController.GetResources<UserLicense>(UserLicense.ApsType)
                        .Filter(new ApsResourceFilter(
                            ApsResourceFilter.ByAnyCondition(
                                ApsResourceFilter.ByValue("serviceUserId", ""),
                                ApsResourceFilter.ByIsNullValue("serviceUserId"))))
                        .Filter(notSuspendedFilter)
                        .List();
                    foreach (var userLicense in userLicenses)
                    {
                        var fullUserLicense = ApsController.Resources[userLicense.APS.Id].Get<UserLicense>();
                        NonTransactionalApsController.GetApplicationResources("userLicenses")[userLicense.APS.Id]
                            .Put(new
                            {
                                serviceUserId = fullUserLicense.ServiceUser.APS.Id
                            });
                    }

                    // Profiles with an empty conferencingPolicyName are written back only when
                    // TrySetDisabledPolicies returns true.
                    var userProfiles = ApsController.GetResources<UserProfile>(UserProfile.ApsType)
                        .Filter(new ApsResourceFilter(
                            ApsResourceFilter.ByValue("conferencingPolicyName", "")))
                        .Filter(notSuspendedFilter)
                        .List();
                    var userProfileResources = ApsController.GetApplicationResources("userProfiles");
                    foreach (var userProfile in userProfiles)
                    {
                        if (userProfile.TrySetDisabledPolicies())
                        {
                            userProfileResources[userProfile.APS.Id].Put(userProfile);
                        }
                    }

                    // Formats come before numbers because UpgradePhoneNumbers passes each number's
                    // provider to GetSystemNumber. This step fills in providers whose format lists
                    // were null.
                    UpgradePhoneNumberFormats(ApsController);
                    UpgradePhoneNumbers(notSuspendedFilter);

                    // Subscribes each organization of this instance to change events of its user
                    // licenses.
                    SubscribeToUserLicensesChanged(lyncIntegration);
                }

                // Organizations still lacking initialExtension get their policies created
                // (threshold 4.4 release 198).
                if (integrationPackageVersion < version44 ||
                    (integrationPackageVersion == version44 && integrationPackageRelease < 198))
                {
                    CreateOrganizationsPolicies(lyncIntegration);
                }

                // Organization profiles whose enableFederation is null are set to true. They are
                // read through the non-transactional controller and written through the
                // transactional one.
                if (integrationPackageVersion < version45 ||
                    (integrationPackageVersion == version45 && integrationPackageRelease < 228))
                {
                    var organizations = NonTransactionalApsController
                        .GetResources<OrganizationProfile>("http://www.elratix.com/LyncHPv2/organizationProfile/2.6")
                        .Filter(new ApsResourceFilter(
                            ApsResourceFilter.ByIsNullValue("enableFederation")))
                        .List();
                    foreach (var organization in organizations)
                    {
                        ApsController.GetApplicationResources("organizationProfiles")[organization.APS.Id].Put(new
                        {
                            enableFederation = true
                        });
                    }
                }

                // Creates missing AD bindings for organizations without organizationVersion and
                // stamps them with 237.
                if (integrationPackageVersion < version46 ||
                    (integrationPackageVersion == version46 && integrationPackageRelease < 237))
                {
                    const int nextOrgVersion = 237;
                    CreateUserADBindings(lyncIntegration, nextOrgVersion);
                }

                // Only for stored versions of 4.4 and above that are below 4.6 release 243. Dial
                // plans are synchronized for organizations below version 243, then
                // CreateOrganizationsPolicies runs again for any organization still without
                // initialExtension.
                if (integrationPackageVersion >= version44)
                {
                    if (integrationPackageVersion < version46 ||
                        (integrationPackageVersion == version46 && integrationPackageRelease < 243))
                    {
                        const int nextOrgVersion = 243;
                        SyncDialPlans(lyncIntegration, nextOrgVersion);
                        CreateOrganizationsPolicies(lyncIntegration);
                    }
                }

                // FillSamAccountNames throws on the first license whose name cannot be resolved.
                // That exception leaves the delegate, so the policy sync below does not run.
                if (integrationPackageVersion < version47 ||
                    (integrationPackageVersion == version47 && integrationPackageRelease < 245))
                {
                    FillSamAccountNames(lyncIntegration);
                }

                // Reconfigures organizations below version 248 and stamps them with 248.
                if (integrationPackageVersion < version47 ||
                    (integrationPackageVersion == version47 && integrationPackageRelease < 248))
                {
                    const int nextOrgVersion = 248;
                    SyncPolicies(lyncIntegration, nextOrgVersion);
                }

                return new ControllerActionResult()
                {
                    Code = HttpStatusCode.OK,
                    ResponseContent = lyncIntegration,
                };
            }, id, lyncIntegration);
        }

        /// <summary>
        /// Removes only the Store entry keyed by InstanceId.
        /// </summary>
        private HttpStatusCode Uninstall()
        {
            Store.Remove(ApsContext.InstanceId);
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Selects organizations that are neither Provisioning nor Unprovisioning and whose
        /// organizationVersion is null or below orgVersion. Each is reconfigured outside demo mode
        /// and then stamped with orgVersion; in demo mode only the stamp is written. If the loop
        /// fails partway, earlier organizations stay stamped and a rerun selects only the rest.
        /// </summary>
        private void SyncPolicies(LyncIntegration lyncIntegration, int orgVersion)
        {
            var globalSettings = GlobalSettings.GetInstance(lyncIntegration, null);
            var organizations = ApsController
                .GetResources<Organization>("http://www.elratix.com/LyncHPv2/organization/1.8")
                .Filter(new ApsResourceFilter(
                    ApsResourceFilter.ByNegativeCondition(
                        ApsResourceFilter.ByValueIn("aps.status",
                            new string[] { 
                                APSResourceStatuses.Provisioning, 
                                APSResourceStatuses.Unprovisioning })),
                    ApsResourceFilter.ByAnyCondition(
                        ApsResourceFilter.ByIsNullValue("organizationVersion"),
                        ApsResourceFilter.ByValue("organizationVersion", orgVersion.ToString(), ApsResourceFilterConditionRelationalOperation.LessThan))))
                .List();
            foreach (var organization in organizations)
            {
                if (!IsDemoMode)
                {
                    // A new processor per organization, so each ConfigureOrganizationAction runs
                    // in its own Execute call.
                    var lyncActionProcessor = new LyncActionProcessor(globalSettings);
                    lyncActionProcessor.Add(new ConfigureOrganizationAction(
                        globalSettings,
                        organization,
                        true,
                        null));
                    lyncActionProcessor.Execute();
                }
                NonTransactionalApsController.GetApplicationResources("organizations")[organization.APS.Id].Put(new
                {
                    organizationVersion = orgVersion
                });
            }
        }

        /// <summary>
        /// Same selection as SyncPolicies, but organization ids go to SyncDialPlansAction in
        /// batches of up to 100. Every id in a batch is stamped with orgVersion after that batch
        /// executes.
        /// </summary>
        private void SyncDialPlans(LyncIntegration lyncIntegration, int orgVersion)
        {
            var globalSettings = GlobalSettings.GetInstance(lyncIntegration, null);
            var organizations = ApsController
                .GetResources<Organization>("http://www.elratix.com/LyncHPv2/organization/1.8")
                .Filter(new ApsResourceFilter(
                    ApsResourceFilter.ByNegativeCondition(
                        ApsResourceFilter.ByValueIn("aps.status",
                            new string[] { 
                                APSResourceStatuses.Provisioning, 
                                APSResourceStatuses.Unprovisioning })),
                    ApsResourceFilter.ByAnyCondition(
                        ApsResourceFilter.ByIsNullValue("organizationVersion"),
                        ApsResourceFilter.ByValue("organizationVersion", orgVersion.ToString(), ApsResourceFilterConditionRelationalOperation.LessThan))))
                .List();
            // Batches by integer division of the position. For 250 organizations, positions 0 to
            // 99 form group 0, 100 to 199 group 1 and 200 to 249 group 2, giving arrays of 100,
            // 100 and 50 ids. GroupBy keeps keys and elements in first-seen order.
            var organizationGroups = organizations
                .Select((org, index) => new { Index = index, Value = org.APS.Id })
                .GroupBy(
                    item => item.Index / 100,
                    item => item.Value)
                .Select(orgGroup => orgGroup.ToArray());
            foreach (var orgGroup in organizationGroups)
            {
                if (!IsDemoMode)
                {
                    var lyncActionProcessor = new LyncActionProcessor(globalSettings);
                    lyncActionProcessor.Add(new SyncDialPlansAction(orgGroup));
                    lyncActionProcessor.Execute();
                }
                foreach (var organizationId in orgGroup)
                {
                    NonTransactionalApsController.GetApplicationResources("organizations")[organizationId].Put(new
                    {
                        organizationVersion = orgVersion
                    });
                }
            }
        }

        /// <summary>
        /// Organizations with null initialExtension that are neither provisioning nor
        /// unprovisioning are configured, then given lyncIntegration.DefaultInitialExtension, which
        /// drops them from this selection on a later call. If DefaultInitialExtension is null the
        /// value written stays null, and the organization is selected again. The listing is
        /// materialized with ToList before the loop starts writing.
        /// </summary>
        private void CreateOrganizationsPolicies(LyncIntegration lyncIntegration)
        {
            var organizationsWithoutInitialExtension = NonTransactionalApsController
                .GetResources<Organization>("http://www.elratix.com/LyncHPv2/organization/1.8")
                .Filter(new ApsResourceFilter(
                    ApsResourceFilter.ByIsNullValue("initialExtension")));

            var organizations = organizationsWithoutInitialExtension
                .Filter(new ApsResourceFilter(
                    ApsResourceFilter.ByNegativeCondition(
                        ApsResourceFilter.ByValueIn("aps.status",
                            new string[] { 
                                APSResourceStatuses.Provisioning, 
                                APSResourceStatuses.Unprovisioning }))))
                .List().ToList();

            var globalSettings = GlobalSettings.GetInstance(lyncIntegration, null);
            foreach (var organization in organizations)
            {
                if (!IsDemoMode)
                {
                    var lyncActionProcessor = new LyncActionProcessor(globalSettings);
                    var notSuspendedFilter = new ApsResourceFilter(
                        ApsResourceFilter.ByValue("aps.status", APSResourceStatuses.Ready));
                    // Only this organization's ready user licenses with no extension contribute
                    // their logins to ConfigureOrganizationAction.
                    var userLicensesWithoutExtension = ApsController.Resources[organization.APS.Id]
                        .GetRelation("userLicenses")
                        .Filter(new ApsResourceFilter(
                            ApsResourceFilter.ByIsNullValue("extension")));
                    var userLogins = userLicensesWithoutExtension
                        .Filter(notSuspendedFilter)
                        .List<UserLicense>().Select(user => user.Login).ToArray();
                    lyncActionProcessor.Add(new ConfigureOrganizationAction(
                        globalSettings,
                        organization,
                        true,
                        userLogins));
                    lyncActionProcessor.Execute();
                }

                NonTransactionalApsController.GetApplicationResources("organizations")[organization.APS.Id].Put(new
                {
                    initialExtension = lyncIntegration.DefaultInitialExtension
                });
            }
        }

        /// <summary>
        /// For every organization of this instance, each of its user licenses, with no status
        /// filter, is subscribed on the organization as a ResourceChangedEvent with handler name
        /// onUserLicenseChanged. Licenses are listed through the non-transactional controller and
        /// subscribed through the transactional one. Sum totals the per-organization counts and
        /// also forces the side-effecting Select to run.
        /// </summary>
        private void SubscribeToUserLicensesChanged(LyncIntegration lyncIntegration)
        {
            var count = ApsController
                .Resources[lyncIntegration.APS.Id]
                .GetRelation<Organization>("organizations")
                .List()
                .Select((organization) =>
                {
                    var subscribedOnEvent = 0;
                    var userLicenses = NonTransactionalApsController
                        .Resources[organization.APS.Id]
                        .GetRelation("userLicenses")
                        .List<UserLicense>();
                    foreach (var userLicense in userLicenses)
                    {
                        ApsController
                            .Resources[organization.APS.Id]
                            .Subscribe(
                                new ResourceChangedEvent(
                                    userLicense.APS.Id, "onUserLicenseChanged"));
                        subscribedOnEvent++;
                    }
                    return subscribedOnEvent;
                })
                .Sum();
            LogHelper.Info(String.Format("Subscribed on change of {0} user licenses.", count));
        }

        /// <summary>
        /// Does nothing unless RequirePhoneNumber differs from the value stored in the instance,
        /// read through a non-transactional context. It then flips EnterpriseVoiceEnabled on
        /// licenses whose profile has Enterprise Voice enabled, whose Phone is empty and whose flag
        /// still equals RequirePhoneNumber. Example: switching RequirePhoneNumber to true turns the
        /// flag off for those licenses; switching it to false turns it back on for them.
        /// </summary>
        private void UpdateUsersEnterpriseVoiceEnabled(LyncIntegration lyncIntegration)
        {
            var transactionlessControllerService = new ApsControllerService(ApsContext.NonTransactionalContext);
            var oldLyncIntegration = transactionlessControllerService.Resources[lyncIntegration.APS.Id].Get<LyncIntegration>();
            if (lyncIntegration.RequirePhoneNumber == oldLyncIntegration.RequirePhoneNumber)
            {
                return;
            }

            // All user profiles are listed once, asynchronously, and keyed by APS id for lookup by
            // LyncUserProfileId. A license whose profile id is absent from the dictionary throws
            // when it is looked up.
            var userProfilesTask = NonTransactionalApsController
                .GetResources<UserProfile>(UserProfile.ApsType)
                .ListAsync()
                .ContinueWith(task => task.Result.ToDictionary(profile => profile.APS.Id));

            var syncObject = new object();
            // One asynchronous license listing is started per organization, and ToArray starts
            // them all before any Result is waited on.
            var countUserLicenseStatuses = ApsController
                    .Resources[lyncIntegration.APS.Id]
                    .GetRelation<Organization>("organizations")
                    .List()
                    .Select(organization => NonTransactionalApsController
                        .Resources[organization.APS.Id]
                        .GetRelation("userLicenses")
                        .ListAsync<UserLicense>()
                        .ContinueWith(listUserLicensesTask => listUserLicensesTask.Result
                            .Where(userLicense => userProfilesTask.Result[userLicense.LyncUserProfileId].EnterpriseVoiceEnabled)
                            .Where(userLicense => string.IsNullOrEmpty(userLicense.Phone))
                            .Where(userLicense => userLicense.EnterpriseVoiceEnabled == lyncIntegration.RequirePhoneNumber)
                            .Select(userLicense =>
                            {
                                // This assignment, the filters above and the Put below belong to a
                                // deferred query that each continuation returns. They therefore
                                // run only when Count enumerates the flattened results on the
                                // calling thread.
                                userLicense.EnterpriseVoiceEnabled = !lyncIntegration.RequirePhoneNumber;
                                // The lock keeps the Put calls mutually exclusive across any
                                // threads that reach them.
                                lock (syncObject)
                                {
                                    ApsController
                                        .GetApplicationResources("userLicenses")[userLicense.APS.Id]
                                        .Put(userLicense);
                                }
                                // Each updated license yields one true, and the number of these
                                // values is what Count reports and what gets logged.
                                return true;
                            })))
                        .ToArray()
                    .Select(task => task.Result)
                    .SelectMany(task => task)
                    .Count();
            LogHelper.Info(String.Format("Enterprise Voice status updated for: {0} users.", countUserLicenseStatuses));
        }

        /// <summary>
        /// Selects this instance's organizations that are neither provisioning nor unprovisioning
        /// and have no organizationVersion at all. For each, missing bindings are created with
        /// stopWhenLocked false, so a locked-subscription error propagates instead of ending that
        /// organization early. The organization is then stamped with orgVersion. Sum forces the
        /// Select and totals the created bindings.
        /// </summary>
        private void CreateUserADBindings(LyncIntegration lyncIntegration, int orgVersion)
        {
            var organizations = ApsController
                    .Resources[lyncIntegration.APS.Id]
                    .GetRelation<Organization>("organizations")
                    .Filter(new ApsResourceFilter(
                        ApsResourceFilter.ByNegativeCondition(
                            ApsResourceFilter.ByValueIn("aps.status",
                                new string[] { 
                                APSResourceStatuses.Provisioning, 
                                APSResourceStatuses.Unprovisioning })),
                        ApsResourceFilter.ByIsNullValue("organizationVersion")))
                    .List();

            var count = organizations.Select((org) =>
            {
                var processedLicensesCount = CreateOrganizationADBindings(org, ApsContext.NonTransactionalContext, ApsController, false);
                NonTransactionalApsController.GetApplicationResources("organizations")[org.APS.Id].Put(new
                {
                    organizationVersion = orgVersion
                });
                return processedLicensesCount;
            }).Sum();
            LogHelper.Info(String.Format("Created AD bindings for {0} user licenses.", count));
        }

        /// <summary>
        /// Creates a UserADBinding for every user license of the organization whose ServiceUserId
        /// has no binding yet, and returns how many were created. Bindings and licenses are read
        /// through transactionalApsController, while each binding is created through bindContext.
        /// </summary>
        internal static int CreateOrganizationADBindings(Organization organization, ApsApiContext bindContext, ApsControllerService transactionalApsController, bool stopWhenLocked = true)
        {
            LogHelper.Debug("Processing organization:" + organization.APS.Id);
            var bindings = transactionalApsController.Resources[organization.APS.Id].GetRelation("userADBindings").List<UserADBinding>();
            var userLicenses = transactionalApsController.Resources[organization.APS.Id].GetRelation("userLicenses").List<UserLicense>();
            // ToDictionary throws ArgumentException if two existing bindings share a
            // ServiceUserId, and ArgumentNullException for a null ServiceUserId.
            var bindingsByServiceUserId = bindings.ToDictionary(binding => binding.ServiceUserId, binding => binding);
            // Lazy: each license is tested against the dictionary only as the loop reaches it.
            var licensesWithoutBindings = userLicenses.Where(userLicense => !bindingsByServiceUserId.ContainsKey(userLicense.ServiceUserId));

            var createdBindingsCount = 0;
            foreach (var userLicense in licensesWithoutBindings)
            {
                try
                {
                    UserADBindingsController.CreateADBinding(bindContext, organization,
                        userLicense, true);
                    createdBindingsCount++;
                }
                catch (ApsException ex)
                {
                    // With stopWhenLocked, an ApsException whose message starts with "Subscription
                    // #" and ends with " is locked." ends the loop, and the bindings created so
                    // far are counted and returned. Every other ApsException, and this one when
                    // stopWhenLocked is false, is rethrown.
                    if (stopWhenLocked && ex.Message.StartsWith("Subscription #") && ex.Message.EndsWith(" is locked."))
                    {
                        break;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return createdBindingsCount;
        }

        /// <summary>
        /// A provider with any of its three format lists null gets all three lists replaced with
        /// the fixed sets below, including lists that were already set. It is then written back
        /// through the controller passed in.
        /// </summary>
        private static void UpgradePhoneNumberFormats(ApsControllerService apsController)
        {
            var phoneNumberProviders = apsController.GetResources<PhoneNumberProvider>("http://www.elratix.com/LyncHPv2/phoneNumberProvider/1.3")
                .Filter(new ApsResourceFilter(
                    ApsResourceFilter.ByAnyCondition(
                        ApsResourceFilter.ByIsNullValue("normalizationPhoneNumberFormats"),
                        ApsResourceFilter.ByIsNullValue("displayPhoneNumberFormats"),
                        ApsResourceFilter.ByIsNullValue("systemPhoneNumberFormats"))))
                .List();
            var applicationResources = apsController.GetApplicationResources("phoneNumberProviders");
            foreach (var phoneNumberProvider in phoneNumberProviders)
            {
                // Normalization example: "0212345678" matches the first entry with group 1
                // "212345678", giving "61212345678". The E.164 entry strips an optional leading
                // plus from 3 to 15 digits, so "+61212345678" becomes "61212345678".
                phoneNumberProvider.NormalizationPhoneNumberFormats = new PhoneNumberFormat[]
                {
                    new PhoneNumberFormat() 
                    { 
                        Name = "Australian national",
                        Regex = @"^0([1-9]\d{8})$", 
                        Pattern = "61$1"
                    },
                    new PhoneNumberFormat() {
                        Name = "E.164",
                        Regex = @"^[+]?(\d{3,15})$",
                        Pattern = @"$1"
                    }
                };
                // Display example: "61212345678" splits as 2, 1234 and 5678 under the first entry,
                // giving "02 1234 5678". "442012345678" fits the London entry and gives "44 20
                // 1234 5678".
                phoneNumberProvider.DisplayPhoneNumberFormats = new PhoneNumberFormat[]
                {
                    new PhoneNumberFormat()
                    {
                        Name = "Australian 10-digits",
                        Regex = @"^61(\d)(\d{4})(\d{4})$",
                        Pattern = @"0$1 $2 $3"
                    },
                    new PhoneNumberFormat()
                    {
                        Name = "London",
                        Regex = @"^4420(\d{4})(\d{4})$",
                        Pattern = @"44 20 $1 $2"
                    },
                    new PhoneNumberFormat()
                    {
                        Name = "Default",
                        Regex = @"^(\d)(\d{3})(\d{6,11})$",
                        Pattern = @"$1 $2 $3"
                    }
                };
                // System example: "61212345678" becomes "61#2#12345678" under the first entry, and
                // "442012345678" becomes "44#20#12345678" under the London entry.
                phoneNumberProvider.SystemPhoneNumberFormats = new PhoneNumberFormat[]
                {
                    new PhoneNumberFormat()
                    {
                        Name = "Australian",
                        Regex = @"^61(\d)(\d{8})$",
                        Pattern = @"61#$1#$2"
                    },
                    new PhoneNumberFormat()
                    {
                        Name = "London",
                        Regex = @"^4420(\d{8})$",
                        Pattern = @"44#20#$1"
                    },
                    new PhoneNumberFormat()
                    {
                        Name = "Default",
                        Regex = @"^(\d)(\d{3})(\d{6,11})$",
                        Pattern = @"$1#$2#$3"
                    }
                };
                applicationResources[phoneNumberProvider.APS.Id].Put(phoneNumberProvider);
            }
        }

        /// <summary>
        /// Fixes ready phone numbers whose displayNumber or systemNumber is null. An empty
        /// DisplayNumber is copied from Number, and an empty SystemNumber is computed from the
        /// provider reached through the number's block and block type. Each number is written back
        /// in full through the non-transactional controller, even when only one field changed.
        /// </summary>
        private void UpgradePhoneNumbers(ApsResourceFilter readyStatusFilter)
        {
            var phoneNumberWithoutDisplayNumberOrSystemNumberFilter = new ApsResourceFilter(
                ApsResourceFilter.ByAnyCondition(
                    ApsResourceFilter.ByIsNullValue("displayNumber"),
                    ApsResourceFilter.ByIsNullValue("systemNumber")));
            var phoneNumbers = ApsController.GetResources<PhoneNumber>("http://www.elratix.com/LyncHPv2/phoneNumber/1.0")
                .Filter(phoneNumberWithoutDisplayNumberOrSystemNumberFilter)
                .Filter(readyStatusFilter)
                .List();
            var applicationResources = NonTransactionalApsController.GetApplicationResources("phoneNumbers");
            var cachedResources = ApsController.Resources.Cache;
            foreach (var phoneNumber in phoneNumbers)
            {
                if (String.IsNullOrEmpty(phoneNumber.DisplayNumber))
                {
                    phoneNumber.DisplayNumber = phoneNumber.Number;
                }
                if (String.IsNullOrEmpty(phoneNumber.SystemNumber))
                {
                    var phoneNumberBlock = cachedResources[phoneNumber.BlockId].Get<PhoneNumberBlock>();
                    var phoneNumberBlockType = cachedResources[phoneNumberBlock.BlockType.APS.Id].Get<PhoneNumberBlockType>();
                    var phoneNumberProvider = cachedResources[phoneNumberBlockType.Provider.APS.Id].Get<PhoneNumberProvider>();
                    phoneNumber.SystemNumber = Elratix.SolvaFen.ProvisioningGateway.BusinessLogic.YYYPhoneNumberFormat.GetSystemNumber(phoneNumberProvider, phoneNumber.Number);
                }
                applicationResources[phoneNumber.APS.Id].Put(phoneNumber);
            }
        }

        /// <summary>
        /// Lists every user license with null samAccountName that is neither provisioning nor
        /// unprovisioning, and resolves all their logins in one GetSamAccountNames call. The first
        /// license whose login is missing from the result, or maps to an empty name, throws
        /// ApplicationException. Licenses written before it keep their names, so a rerun selects
        /// only the rest.
        /// </summary>
        private void FillSamAccountNames(LyncIntegration instance)
        {
            var facade = new ADEntityPropertiesFacade(instance, IsDemoMode);
            var filter = new ApsResourceFilter(
                ApsResourceFilter.ByIsNullValue("samAccountName"),
                ApsResourceFilter.ByNegativeCondition(
                    ApsResourceFilter.ByValueIn("aps.status",
                        new string[] { 
                                APSResourceStatuses.Provisioning, 
                                APSResourceStatuses.Unprovisioning })));
            var userLicenses = NonTransactionalApsController.GetResources<UserLicense>(UserLicense.ApsType).Filter(filter).List().ToList();
            var samAccountNames = facade.GetSamAccountNames(userLicenses.Select(ul => ul.Login));
            foreach (var userLicense in userLicenses)
            {
                if (!samAccountNames.ContainsKey(userLicense.Login) || String.IsNullOrEmpty(samAccountNames[userLicense.Login]))
                {
                    throw new ApplicationException("Can't find SAM Account Name for " + userLicense.Login);
                }
                else
                {
                    NonTransactionalApsController.GetApplicationResources("userLicenses")[userLicense.APS.Id].Put(new
                    {
                        samAccountName = samAccountNames[userLicense.Login]
                    });
                }
            }
        }
    }
}
