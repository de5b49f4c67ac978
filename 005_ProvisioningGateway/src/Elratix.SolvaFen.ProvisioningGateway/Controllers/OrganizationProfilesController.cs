namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;


    using Elratix.APSCommon.WebApi;
    using Elratix.APSCommon.WebApi.ApsApi;
    using Elratix.Lync.Common;
    using Elratix.SolvaFen.ProvisioningGateway.Models;
    using Elratix.Lync.Common.Actions;

    using Elratix.SolvaFen.ProvisioningGateway.Tools;

    using Resources;

    /// <summary>
    /// Controller class intended to process API requests for Organization Profiles
    /// </summary>
    public class OrganizationProfilesController : LyncApsControllerBase
    {
        /// <summary>
        /// Service name for this controller, kept internal so other types in the assembly can refer
        /// to it.
        /// </summary>
        internal const string ServiceName = "organizationProfiles";

        /// <summary>
        /// Returns the aps resource with specified id.
        /// </summary>
        /// <param name="id">The aps resource identifier.</param>
        /// <returns>Returns information about one aps resource</returns>
        public HttpResponseMessage Get(string id)
        {
            // Reading a single profile is not supported and always answers through NotImplemented.
            return this.NotImplemented("OrganizationProfilesController.Get", id);
        }

        /// <summary>
        /// Creates aps resource.
        /// </summary>
        /// <returns>Returns information about newly created resource</returns>
        public HttpResponseMessage Post(OrganizationProfile profile)
        {
            // Create and update share Configure. The profile is only validated, and the action
            // reports OK when validation passes.
            return this.ExecuteControllerAction(
                "OrganizationProfilesController.Post",
                () => this.Configure(profile),
                profile);
        }

        /// <summary>
        /// Updates aps resource with specified id.
        /// </summary>
        /// <returns>Returns information about the resource which was updated</returns>
        public HttpResponseMessage Put(string id, OrganizationProfile profile)
        {
            return this.ExecuteControllerAction(
                "OrganizationProfilesController.Put",
                () => this.Configure(profile),
                id,
                profile);
        }

        /// <summary>
        /// Deletes aps resource with specified id.
        /// </summary>
        /// <param name="id">The aps resource identifier.</param>
        /// <returns>Returns result of delete operation</returns>
        public HttpResponseMessage Delete(string id)
        {
            // Delete and the relationship endpoints do no work beyond returning OK through
            // ExecuteControllerAction.
            return this.ExecuteControllerAction("OrganizationProfilesController.Delete", () => HttpStatusCode.OK, id);
        }

        /// <summary>
        /// Creates aps relationship and returns information about it.
        /// </summary>
        /// <param name="id">The aps resource identifier.</param>
        /// <param name="relation">The aps relation name.</param>
        /// <returns>Returns aps relationship information</returns>
        public HttpResponseMessage Post(string id, string relation)
        {
            return this.ExecuteControllerAction(
                "OrganizationProfilesController.Post",
                () => HttpStatusCode.OK,
                id,
                relation);
        }

        /// <summary>
        /// Deletes aps relationship.
        /// </summary>
        /// <param name="id">The aps resource identifier.</param>
        /// <param name="relation">The aps relation name.</param>
        /// <param name="linked_id">The aps resource identifier of link which have to be removed from relationship.</param>
        /// <returns>Returns result of delete operation</returns>
        public HttpResponseMessage Delete(string id, string relation, string linked_id)
        {
            return this.ExecuteControllerAction(
                "OrganizationProfilesController.Delete",
                () => HttpStatusCode.OK,
                id,
                relation,
                linked_id);
        }

        /// <summary>
        /// The ActionName attribute exposes this method as the "organizationsCount" action.
        /// </summary>
        [ActionName("organizationsCount")]
        public HttpResponseMessage GetOrganizationsCount(string id)
        {
            return this.ExecuteControllerAction(
                "OrganizationProfilesController.GetOrganizationsCount",
                () =>
                {
                    // Relations are read with the application context, not the request's resource
                    // context.
                    var controller = new ApsControllerService(this.ApsContext.ApplicationContext);

                    // The response content is a plain number. For example, three linked
                    // organizations return 3.
                    return new ControllerActionResult
                    {
                        Code = HttpStatusCode.OK,
                        ResponseContent = controller.Resources[id]
                            .GetRelation("organizations")
                            .List<Organization>()
                            .Count()
                    };
                },
                id);
        }

        private HttpStatusCode Configure(OrganizationProfile profile)
        {
            // In demo mode nothing is validated and OK is returned without contacting Lync.
            if (!this.IsDemoMode)
            {
                // profile.LyncIntegration and its APS href must be set, or this throws before any
                // validation runs.
                var lyncIntegration = GetLyncIntegration(profile.LyncIntegration.APS.Href);
                var globalSetting = GlobalSettings.Get(lyncIntegration, profile);
                var actionProcessor = new LyncActionProcessor(globalSetting);

                // Only a validation action is queued, so nothing is changed on the Lync side.
                actionProcessor.Add(new ValidateGlobalSettingsAction(globalSetting, true));

                // An exception from validation propagates out of Configure instead of producing
                // OK.
                actionProcessor.Execute();
            }

            return HttpStatusCode.OK;
        }
    }
}
