namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
    using System;
    using System.Net;
    using System.Net.Http;

    using Elratix.APSCommon.WebApi;
    using Elratix.Lync.Common;
    using Elratix.Lync.Common.Actions;
    using Elratix.Lync.Common.Actions.ResponseGroups;
    using Elratix.SolvaFen.ProvisioningGateway.Models;
    using Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups;
    using Elratix.SolvaFen.ProvisioningGateway.Resources;
    using Elratix.SolvaFen.ProvisioningGateway.Tools;

    /// <summary>
    /// Controller class intended to process API requests for VoiceGreetingService
    /// </summary>
    public sealed class VoiceGreetingServicesController : LyncApsControllerBase
    {
        /// <summary>
        /// Returns the aps resource with specified id.
        /// </summary>
        /// <param name="id">The aps resource identifier.</param>
        /// <returns>Returns information about one aps resource</returns>
        public HttpResponseMessage Get(string id)
        {
            return this.NotImplemented("VoiceGreetingServicesController.Get", id);
        }

        /// <summary>
        /// Creates aps resource.
        /// </summary>
        /// <returns>Returns information about newly created resource</returns>
        public HttpResponseMessage Post(VoiceGreetingService voiceGreetingService)
        {
            // One action processor is shared by validation and policy creation, so both run
            // against the same global settings.
            return this.ExecuteControllerAction(
                "VoiceGreetingServicesController.Post",
                () =>
                {
                    var lyncIntegration = GetLyncIntegration(voiceGreetingService.LyncIntegration.APS.Href);
                    var actionProcessor = new LyncActionProcessor(GlobalSettings.Get(lyncIntegration));
                    // Validation runs first so an invalid identity throws before the default voice
                    // policy is configured.
                    this.ValidateRgsIdentity(voiceGreetingService, actionProcessor);
                    // This sets DefaultVoicePolicyName on the service object that is returned as
                    // the response content.
                    this.CreateDefaultVoicePolicy(voiceGreetingService, actionProcessor);

                    // The response content is the same instance passed in, including any policy
                    // name set above.
                    return new ControllerActionResult() { Code = HttpStatusCode.OK, ResponseContent = voiceGreetingService };
                },
                voiceGreetingService);
        }

        /// <summary>
        /// Updates aps resource with specified id.
        /// </summary>
        /// <param name="id">The aps resource identifier.</param>
        /// <returns>Returns information about the resource which was updated</returns>
        public HttpResponseMessage Put(string id, VoiceGreetingService voiceGreetingService)
        {
            return this.ExecuteControllerAction(
                "VoiceGreetingServicesController.Put",
                () =>
                {
                    // Updates only revalidate the identity and do not touch the voice policy.
                    return this.ValidateRgsIdentity(voiceGreetingService);
                },
                id,
                voiceGreetingService);
        }

        /// <summary>
        /// Deletes aps resource with specified id.
        /// </summary>
        /// <param name="id">The aps resource identifier.</param>
        /// <returns>Returns result of delete operation</returns>
        public HttpResponseMessage Delete(string id)
        {
            return this.ExecuteControllerAction(
                "VoiceGreetingServicesController.Delete",
                () => HttpStatusCode.OK,
                id);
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
                "VoiceGreetingServicesController.Post",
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
                "voiceGreetingServicesController.Delete",
                () => HttpStatusCode.OK,
                id,
                relation,
                linked_id);
        }

        /// <summary>
        /// Returns OK or throws. It never returns another status code.
        /// </summary>
        private HttpStatusCode ValidateRgsIdentity(VoiceGreetingService voiceGreetingService, ActionProcessor actionProcessor = null)
        {
            // Validate identity agains Lync Front-end
            if (!this.IsDemoMode)
            {
                var lyncIntegration = GetLyncIntegration(voiceGreetingService.LyncIntegration.APS.Href);

                // Callers such as Put pass no processor, so one is built from this integration's
                // global settings.
                if (actionProcessor == null)
                {
                    actionProcessor = new LyncActionProcessor(GlobalSettings.Get(lyncIntegration));
                }

                var validateRgsIdentityAction = new ValidateRgsIdentityAction(voiceGreetingService.Identity);
                actionProcessor.Add(validateRgsIdentityAction);

                // Execute runs every action queued on the processor so far.
                actionProcessor.Execute();

                // A null IsValid counts as invalid, just like false.
                if (validateRgsIdentityAction.IsValid.HasValue && validateRgsIdentityAction.IsValid.Value)
                {
                    return HttpStatusCode.OK;
                }

                // An invalid or undetermined identity surfaces as an ApplicationException with a
                // localized message.
                throw new ApplicationException(LocalizableMessages.CallGroupInvalidRgsIdentity);
            }

            // In demo mode every identity is accepted.
            return HttpStatusCode.OK;
        }

        private void CreateDefaultVoicePolicy(VoiceGreetingService voiceGreetingService, ActionProcessor actionProcessor)
        {
            // In demo mode DefaultVoicePolicyName is left as it was received.
            if (!this.IsDemoMode)
            {
                var voiceGreetingPolicy = VoicePolicy.VoiceGreetingPolicy;

                actionProcessor.Add(new ConfigureVoicePolicyAction(voiceGreetingPolicy));

                actionProcessor.Execute();
                // The name is set only after Execute returns, so a failed policy configuration
                // leaves it unchanged.
                voiceGreetingService.DefaultVoicePolicyName = voiceGreetingPolicy.Name;
            }
        }  
    }
}
