/*
 * Handles user profile requests arriving through the APS routes, running every action inside
 * ExecuteControllerAction with its name and arguments. Post and Put both go through Configure.
 * Outside demo mode, Configure looks up the Lync integration linked to the profile, loads its
 * settings, adds policy actions to a LyncActionProcessor and then calls Execute once. The delete
 * and relation actions return OK with no further work. licensesCount counts the items on a
 * resource's userLicenses relation.
 */
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.Lync.Common.Interfaces;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Tools;
using Elratix.Lync.Common.Actions;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;
using Newtonsoft.Json;
using System.Web.Http;

namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
    public class UserProfilesController : LyncApsControllerBase
    {
        public HttpResponseMessage Get(string id)
        {
            return NotImplemented("UserProfilesController.Get", id);
        }

        public HttpResponseMessage Post(UserProfile profile)
        {
            return ExecuteControllerAction("UserProfilesController.Post", () => Configure(profile), profile);
        }

        public HttpResponseMessage Put(string id, UserProfile profile)
        {
            return ExecuteControllerAction("UserProfilesController.Put", () => Configure(profile), id, profile);
        }

        public HttpResponseMessage Delete(string id)
        {
            return ExecuteControllerAction("UserProfilesController.Delete", () =>
            {
                return HttpStatusCode.OK;
            }, id);
        }

        public HttpResponseMessage Post(string id, string relation)
        {
            return ExecuteControllerAction("UserProfilesController.Post", () =>
            {
                return HttpStatusCode.OK;
            }, id, relation);
        }

        public HttpResponseMessage Delete(string id, string relation, string linked_id)
        {
            return ExecuteControllerAction("UserProfilesController.Delete", () =>
            {
                return HttpStatusCode.OK;
            }, id, relation, linked_id);
        }

        [ActionName("licensesCount")]
        public HttpResponseMessage GetLicensesCount(string id)
        {
            // Reads the userLicenses relation of the resource with this id through the APS
            // controller service and returns the number of UserLicense items as the response
            // content.
            return ExecuteControllerAction("UserLicensesController.GetLicensesCount", () => 
            {
                ApsControllerService apsControllerService = new ApsControllerService(ApsContext.ApplicationContext);

                return new ControllerActionResult { Code = HttpStatusCode.OK, ResponseContent = apsControllerService.Resources[id].GetRelation("userLicenses").List<UserLicense>().Count() };
            }, id);
        }

        /// <summary>
        /// Returns the profile itself as the response content, after TrySetDisabledPolicies has run
        /// on it.
        /// </summary>
        private ControllerActionResult Configure(UserProfile profile)
        {
            const string disabledPoliciesName = "POA Disabled Conferencing Policy";

            profile.TrySetDisabledPolicies();

            // In demo mode no Lync settings are loaded and no policy actions are added or
            // executed.
            if (!IsDemoMode)
            {
                // The integration is found from the href of the profile's APS link, so
                // LyncIntegration and its APS link must be set outside demo mode.
                var lyncIntegration = this.GetLyncIntegration(profile.LyncIntegration.APS.Href);
                var settings = GlobalSettings.Get(lyncIntegration);

                var actionProcessor = new LyncActionProcessor(settings);
                // conferencing policy configuration
                if (!string.IsNullOrEmpty(profile.ConferencingPolicyName))
                {
                    actionProcessor.Add(new ValidateConferencingPolicyAction(profile.ConferencingPolicyName));
                }
                else
                {
                    // With no policy name given, the default policy named by disabledPoliciesName
                    // is configured instead. If DefaultPolicies holds no policy with that name,
                    // the action receives an empty sequence.
                    actionProcessor.Add(new ConfigureConferencingPolicyAction(ConferencingPolicy
                        .DefaultPolicies.Where(policy => policy.PolicyName == disabledPoliciesName)));
                }
                // voice policy configuration
                actionProcessor.Add(new ValidateVoicePolicyAction(profile.VoicePolicyName));

                // Execute is called once, after all actions are added, so the conferencing action
                // precedes the voice policy action. The voice policy action is added even when
                // VoicePolicyName is empty.
                actionProcessor.Execute();
            }

            return new ControllerActionResult { Code = HttpStatusCode.OK, ResponseContent = profile };
        }
    }
}
