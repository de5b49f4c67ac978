/*
 * Serves the platform's create, update, delete, link, unlink, event and custom PUT requests for
 * voice greeting resources and turns them into response group changes. Each public handler passes
 * a label, a lambda and its arguments to ExecuteControllerAction. Most lambdas follow the same
 * path. They load the greeting, follow its VoiceGreetingService href and then its LyncIntegration
 * href to get the global settings, and build a LyncActionProcessor from those settings. They then
 * add one or more actions, call Execute, read each action's Result, and write the updated greeting
 * back under ServiceName. When IsDemoMode is set, several paths skip the processor calls but still
 * save resource data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.Lync.Common.Actions;
using Elratix.Lync.Common.Actions.ResponseGroups;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups;
using Elratix.SolvaFen.ProvisioningGateway.Resources;
using Elratix.SolvaFen.ProvisioningGateway.Tools;

using ApsApi = Elratix.APSCommon.WebApi.ApsApi;

namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
    /// <summary>
    /// Relies on the base class for ApsContext, ApsController, RequestType, IsDemoMode,
    /// NotImplemented, CheckActionRetryCounter and ExecuteControllerAction, which every handler
    /// here uses.
    /// </summary>
    public class VoiceGreetingsController : LyncApsControllerBase
    {
        public VoiceGreetingsController() { }

        /// <summary>
        /// Names the application resource collection passed to GetApplicationResources whenever an
        /// updated greeting is written back with Put.
        /// </summary>
        internal static readonly string ServiceName = "voiceGreetings";

        /// <summary>
        /// Used in three places that must stay equal: the subscription made when an out-of-hours
        /// user is linked, the unsubscribe on unlink, and the ActionName that routes the
        /// notification to OnUserLicenseChanged.
        /// </summary>
        internal const string UserLicenseChangedEventName = "onUserLicenseChanged";

        /// <summary>
        /// Reading a single greeting through this controller is not supported, so any id gets the
        /// not-implemented response.
        /// </summary>
        public HttpResponseMessage Get(string id)
        {
            return this.NotImplemented("VoiceGreetingsController.Get", id);
        }

        /// <summary>
        /// Creates a greeting by running Configure with createNew set to true. Configure's
        /// ControllerActionResult supplies the status code, body and any retry headers.
        /// </summary>
        public HttpResponseMessage Post(VoiceGreeting voiceGreeting)
        {
            return this.ExecuteControllerAction("VoiceGreetingsController.Post", () => Configure(voiceGreeting, true), voiceGreeting);
        }

        [AcceptVerbs("PUT")]
        public HttpResponseMessage Put(string id, VoiceGreeting voiceGreeting)
        {
            // Updates a greeting by running Configure with createNew set to false. This skips the
            // subscription lookup, the primary URI check and the capture of a new workflow
            // identity. The id is only passed on for logging.
            return this.ExecuteControllerAction("VoiceGreetingsController.Put", () => Configure(voiceGreeting, false), id, voiceGreeting);
        }

        public HttpResponseMessage Delete(string id)
        {
            // In demo mode nothing is removed from the response group side, but the handler still
            // answers OK.
            return this.ExecuteControllerAction("VoiceGreetingsController.Delete", () =>
                {
                    if (!IsDemoMode)
                    {
                        var controllerService = new ApsApi.ApsControllerService(this.ApsContext);

                        // The stored greeting is read first because the workflow and schedule
                        // identities to remove are taken from it.
                        var voiceGreeting = controllerService.Resources[id].Get<VoiceGreeting>();

                        LogHelper.Debug("retrieveing global settings for voice greeting.");
                        // Global settings come from a chain of two hrefs, greeting to
                        // VoiceGreetingService to LyncIntegration. A missing link anywhere in that
                        // chain stops the handler before any action runs.
                        var voiceGreetingService = controllerService.GetResourceByHref<VoiceGreetingService>(voiceGreeting.VoiceGreetingService.APS.Href).Get();
                        var lyncIntegration = controllerService.GetResourceByHref<LyncIntegration>(voiceGreetingService.LyncIntegration.APS.Href).Get();

                        var baseGlobalSettings = lyncIntegration.Get();
                        LogHelper.Debug("Global settings are received.");

                        var actionProcessor = new LyncActionProcessor(baseGlobalSettings);
                        // Workflow removal is queued first, and both removals are sent by the
                        // single Execute below.
                        actionProcessor.Add(new RemoveRgWorkflowAction(voiceGreeting.Workflow.Identity));

                        if (voiceGreeting.Schedule != null)
                        {
                            // Only a custom schedule belongs to this greeting and is deleted. A
                            // schedule with IsCustom false or null is left in place.
                            if (voiceGreeting.Schedule.IsCustom == true)
                            {
                                actionProcessor.Add(new RemoveScheduleAction(voiceGreeting.Schedule.Identity));
                            }
                        }

                        actionProcessor.Execute();
                    }

                    return HttpStatusCode.OK;
                }, id);
        }

        public HttpResponseMessage Post(string id, string relation, APSResource resource)
        {
            // Link handler. The relation name picks the work to do, and any other relation falls
            // through to OK with no change.
            return this.ExecuteControllerAction(
                "VoiceGreetingsController.Post",
                () =>
                {
                    switch (relation)
                    {
                        case "phoneNumber":
                            // The linked resource's APS id is taken as the phone number id, and
                            // ConfigurePhoneNumber applies it and returns its own status.
                            return this.ConfigurePhoneNumber(id, resource.APS.Id);
                        case "outOfHoursUser":
                            {
                                // Passing true makes ConfigureOutOfHoursUser check that the user
                                // has a voicemail box. If the check fails it throws before the
                                // subscription below is made, so a rejected link leaves no
                                // subscription.
                                this.ConfigureOutOfHoursUser(
                                    this.ApsController.Resources[id].Get<VoiceGreeting>(),
                                    this.ApsController.Resources[resource.APS.Id].Get<UserLicense>(), true);
                                // Subscribes the greeting to changes of this user license so that
                                // later edits reach OnUserLicenseChanged.
                                this.ApsController.Resources[id].Subscribe(new ResourceChangedEvent(resource.APS.Id, UserLicenseChangedEventName));
                                return HttpStatusCode.OK;
                            }
                    }

                    return HttpStatusCode.OK;
                }, id, relation);
        }

        public HttpResponseMessage Delete(string id, string relation, string linked_id)
        {
            // The relation is appended to the log label, for example
            // "VoiceGreetingsController.Delete.phoneNumber".
            return this.ExecuteControllerAction(
                "VoiceGreetingsController.Delete." + relation,
                () =>
                {
                    switch (relation)
                    {
                        case "phoneNumber":
                            // A null phone number id makes ConfigurePhoneNumber send the greeting
                            // with an empty number and skip saving the resource.
                            return this.ConfigurePhoneNumber(id, null);
                        case "outOfHoursUser":
                            {
                                // A null license makes ConfigureOutOfHoursUser switch a User or
                                // Voicemail out-of-hours action to Disconnect and clear its
                                // target. The voicemail check is off here.
                                this.ConfigureOutOfHoursUser(this.ApsController.Resources[id].Get<VoiceGreeting>(), null, false);
                                // Removes the subscription that was made on link, matched by event
                                // name and the unlinked resource's id.
                                this.ApsController.Resources[id].UnsubscribeById<ResourceChangedEvent>(UserLicenseChangedEventName, linked_id);
                                return HttpStatusCode.OK;
                            }
                    }

                    return HttpStatusCode.OK;
                }, id, relation, linked_id);
        }

        [ActionName(UserLicenseChangedEventName)]
        public HttpResponseMessage OnUserLicenseChanged(string id, EventNotification notification)
        {
            // Reacts to a change of the linked out-of-hours user license. It returns OK without
            // change in four cases: the notice comes from another license, the license is being
            // unprovisioned, there is no schedule action, or the target is already correct.
            return this.ExecuteControllerAction(
                "VoiceGreetingsController.OnUserLicenseChanged",
                () =>
                {
                    VoiceGreeting voiceGreeting = this.ApsController.Resources[id].Get<VoiceGreeting>();
                    // Notices from a license that is no longer the greeting's out-of-hours user
                    // are ignored.
                    if (voiceGreeting.OutOfHoursUser.APS.Id != notification.Source.Id)
                    {
                        return HttpStatusCode.OK;
                    }

                    var userLicense = this.ApsController.Resources[notification.Source.Id].Get<UserLicense>();
                    // A license that is being unprovisioned is not reapplied here, and the handler
                    // returns OK without change.
                    if (userLicense.APS.Status == "aps:unprovisioning")
                    {
                        return HttpStatusCode.OK;
                    }

                    if (!userLicense.EnterpriseVoiceEnabled)
                    {
                        // means Out Of Business Hours Action will be empty
                        LogHelper.Info("Change Out Of Business Hours action to terminated for user license was changed.");
                        // When enterprise voice is turned off, the handler removes the link
                        // instead of editing the schedule itself.
                        this.ApsController.Resources[id].GetRelation("outOfHoursUser").Unlink(notification.Source.Id);
                        return HttpStatusCode.OK;
                    }

                    // The target is built from the login. For example, a Login value L gives the
                    // target "sip:L", and that value is compared with the stored target.
                    var targetUri = "sip:" + userLicense.Login;
                    // If the greeting has no schedule or no out-of-hours action, or the target
                    // already matches, nothing is sent. This avoids a pointless workflow update.
                    if (voiceGreeting.Schedule == null || voiceGreeting.Schedule.OutOfBusinessHoursAction == null
                        || targetUri == voiceGreeting.Schedule.OutOfBusinessHoursAction.TargetUri)
                    {
                        return HttpStatusCode.OK;
                    }

                    // No voicemail check on this path, because validateVoiceMail keeps its default
                    // of false.
                    this.ConfigureOutOfHoursUser(voiceGreeting, userLicense);
                    return HttpStatusCode.OK;
                }, id, notification);
        }

        [AcceptVerbs("PUT")]
        [ActionName("configureMusicOnHold")]
        public HttpResponseMessage ConfigureMusicOnHold(string id, RgAudioFile customMusicOnHold)
        {
            // Sets or clears custom music on hold for the greeting's workflow and stores the
            // returned audio file identity.
            return this.ExecuteControllerAction(
                "VoiceGreetingController.PostConfigureMusicOnHold",
                () =>
                    {
                        // An RgAudioFile with an empty Identity counts as no custom file, so the
                        // request goes down the clearing path.
                        if (customMusicOnHold != null &&
                            string.IsNullOrEmpty(customMusicOnHold.Identity))
                        {
                            customMusicOnHold = null;
                        }

                        var controllerService = new ApsApi.ApsControllerService(this.ApsContext);

                        var voiceGreeting = controllerService.Resources[id].Get<VoiceGreeting>();

                        LogHelper.Debug("retrieveing global settings for voice greeting.");
                        var voiceGreetingService = controllerService.GetResourceByHref<VoiceGreetingService>(voiceGreeting.VoiceGreetingService.APS.Href).Get();
                        var lyncIntegration = controllerService.GetResourceByHref<LyncIntegration>(voiceGreetingService.LyncIntegration.APS.Href).Get();

                        var baseGlobalSettings = lyncIntegration.Get();
                        LogHelper.Debug("Global settings are received.");
                        voiceGreeting.RemoveEmptyProperties();

                        var actionProcessor = new LyncActionProcessor(baseGlobalSettings);
                        // The file's XmlElement is sent when there is a custom file, and null asks
                        // the action to clear the music on hold.
                        var action = new ConfigureRgMusicOnHoldAction(voiceGreeting.Workflow.Identity, customMusicOnHold == null ? null : customMusicOnHold.XmlElement);
                        actionProcessor.Add(action);
                        actionProcessor.Execute();

                        if (customMusicOnHold != null)
                        {
                            // For a custom file, Result must hold the identity assigned on the
                            // response group side. If it is empty, the handler throws before
                            // anything is saved.
                            if (string.IsNullOrEmpty(action.Result))
                            {
                                throw new ApplicationException(LocalizableMessages.CallGroupUnknownMusicOnHoldId);
                            }

                            customMusicOnHold.Identity = action.Result;
                        }

                        // The stored workflow gets an empty RgAudioFile rather than null when the
                        // default music is in use.
                        voiceGreeting.Workflow.MusicOnHold = customMusicOnHold ?? new RgAudioFile();

                        var resourceContainer = controllerService.GetApplicationResources(ServiceName)[voiceGreeting.APS.Id];
                        resourceContainer.Put(voiceGreeting);

                        return HttpStatusCode.OK;
                    }, id, customMusicOnHold);
        }

        [ActionName("configureSchedule")]
        [AcceptVerbs("PUT")]
        public HttpResponseMessage ConfigureSchedule(string id, string timeZone, RgSchedule schedule)
        {
            // Replaces the greeting's business-hours schedule and out-of-hours handling, then
            // saves the greeting with the time zone and the resolved identities.
            return this.ExecuteControllerAction(
                "VoiceGreetingController.ConfigureSchedule",
                () =>
                    {
                        // The time zone arrives URL-encoded. It is decoded once, and the decoded
                        // value is both sent in the workflow action and stored.
                        timeZone = HttpUtility.UrlDecode(timeZone);

                        var controllerService = new ApsApi.ApsControllerService(this.ApsContext);

                        var voiceGreeting = controllerService.Resources[id].Get<VoiceGreeting>();

                        LogHelper.Debug("retrieveing global settings for voice greeting.");
                        var voiceGreetingService = controllerService.GetResourceByHref<VoiceGreetingService>(voiceGreeting.VoiceGreetingService.APS.Href).Get();
                        var lyncIntegration = controllerService.GetResourceByHref<LyncIntegration>(voiceGreetingService.LyncIntegration.APS.Href).Get();

                        var baseGlobalSettings = lyncIntegration.Get();
                        LogHelper.Debug("Global settings are received.");

                        // A User or Voicemail action that arrives with no target uses the first
                        // linked out-of-hours user. If no user is linked, a ParametrizedException
                        // names the action, for example "Voicemail".
                        if (schedule.OutOfBusinessHoursAction != null
                            && (schedule.OutOfBusinessHoursAction.Action == RgActionType.User || schedule.OutOfBusinessHoursAction.Action == RgActionType.Voicemail)
                            && string.IsNullOrEmpty(schedule.OutOfBusinessHoursAction.TargetUri))
                        {
                            var firstUserLicense = controllerService.Resources[id].GetRelation<UserLicense>("outOfHoursUser").List().FirstOrDefault();
                            if (firstUserLicense == null)
                            {
                                throw new ParametrizedException(
                                    LocalizableMessages.CallGroupBhActionNoTarget, new Dictionary<string, string>() { { "action", schedule.OutOfBusinessHoursAction.Action.Value.ToString() } });
                            }
                            // A Login value L becomes the target "sip:L", which is the same form
                            // that OnUserLicenseChanged compares against.
                            schedule.OutOfBusinessHoursAction.TargetUri = "sip:" + firstUserLicense.Login;
                        }

                        // Called while the greeting still holds its stored schedule, before the
                        // incoming schedule replaces it.
                        voiceGreeting.RemoveEmptyProperties();
                        voiceGreeting.Schedule = schedule;
                        var actionProcessor = new LyncActionProcessor(baseGlobalSettings);

                        // A custom schedule is created when the greeting has no ScheduleId and
                        // updated otherwise. A shared schedule keeps the Identity sent in the
                        // request.
                        if (schedule.IsCustom == true)
                        {
                            var mustCreateSchedule = string.IsNullOrEmpty(voiceGreeting.ScheduleId);
                            var action = mustCreateSchedule
                                             ? new ConfigureRgScheduleAction(new LyncSchedule(voiceGreeting), voiceGreetingService.Identity)
                                             : new ConfigureRgScheduleAction(new LyncSchedule(voiceGreeting), false);
                            actionProcessor.Add(action);
                            // Run before the workflow action is built, because a newly created
                            // schedule's identity comes from this Result and
                            // SetWorkflowScheduleAction reads Schedule.Identity.
                            actionProcessor.Execute();
                            if (mustCreateSchedule)
                            {
                                voiceGreeting.Schedule.Identity = action.Result;
                            }
                        }

                        // No prompt is sent only when both the out-of-hours message and the action
                        // are missing.
                        var prompt = schedule.OutOfBusinessHoursMessage == null && schedule.OutOfBusinessHoursAction == null
                                         ? null
                                         : new LyncPromptAction(schedule.OutOfBusinessHoursAction, schedule.OutOfBusinessHoursMessage);
                        var wfAction = new SetWorkflowScheduleAction(
                            voiceGreeting.Workflow.Identity, voiceGreeting.Schedule.Identity, timeZone, prompt);
                        actionProcessor.Add(wfAction);
                        actionProcessor.Execute();

                        // For a file message, the workflow action's Result carries the identity of
                        // the stored audio file. If it is empty, the handler throws before saving.
                        if (schedule.OutOfBusinessHoursMessage != null &&
                            schedule.OutOfBusinessHoursMessage.MessageType == RgMessageType.File)
                        {
                            if (string.IsNullOrEmpty(wfAction.Result))
                            {
                                throw new ApplicationException(LocalizableMessages.CallGroupBhUnknownAudioFile);
                            }

                            voiceGreeting.Schedule.OutOfBusinessHoursMessage.AudioFile.Identity = wfAction.Result;
                        }

                        // The missing action, message and audio file are filled with empty
                        // objects, so the saved greeting carries them instead of nulls.
                        voiceGreeting.Workflow.TimeZone = timeZone;
                        if (voiceGreeting.Schedule.OutOfBusinessHoursAction == null)
                        {
                            voiceGreeting.Schedule.OutOfBusinessHoursAction = new RgBaseAction();
                        }

                        if (voiceGreeting.Schedule.OutOfBusinessHoursMessage == null)
                        {
                            voiceGreeting.Schedule.OutOfBusinessHoursMessage = new RgMessage { AudioFile = new RgAudioFile() };
                        }
                        else if (voiceGreeting.Schedule.OutOfBusinessHoursMessage.AudioFile == null)
                        {
                            voiceGreeting.Schedule.OutOfBusinessHoursMessage.AudioFile = new RgAudioFile();
                        }

                        var resourceContainer = controllerService.GetApplicationResources(ServiceName)[voiceGreeting.APS.Id];
                        resourceContainer.Put(voiceGreeting);

                        return HttpStatusCode.OK;
                    }, id, timeZone, schedule);
        }

        [ActionName("rename")]
        [AcceptVerbs("PUT")]
        public HttpResponseMessage Rename(string id, string newName)
        {
            // Renames the greeting on the response group side together with its phone number, then
            // stores only the new name.
            return this.ExecuteControllerAction(
                "VoiceGreetingController.PutRename",
                () =>
                {
                    // The new name arrives URL-encoded and is decoded before use.
                    newName = HttpUtility.UrlDecode(newName);

                    var controllerService = new ApsApi.ApsControllerService(this.ApsContext);

                    var voiceGreeting = controllerService.Resources[id].Get<VoiceGreeting>();
                    
                    LogHelper.Debug("retrieveing global settings for voice greeting.");
                    var voiceGreetingService = controllerService.GetResourceByHref<VoiceGreetingService>(voiceGreeting.VoiceGreetingService.APS.Href).Get();
                    var lyncIntegration = controllerService.GetResourceByHref<LyncIntegration>(voiceGreetingService.LyncIntegration.APS.Href).Get();

                    var baseGlobalSettings = lyncIntegration.Get();
                    LogHelper.Debug("Global settings are received.");
                    
                    voiceGreeting.RemoveEmptyProperties();
                    voiceGreeting.Name = newName;

                    LogHelper.Debug("retrieveing phone number assigned to voice greeting.");
                    // The name and number are sent together by one action, so the currently linked
                    // phone number is loaded to go with the new name.
                    var phoneNumber = controllerService.Resources[voiceGreeting.PhoneNumber.APS.Id].Get<PhoneNumber>();
                    var lyncPhoneNumber = new LyncPhoneNumber(phoneNumber);
                    // In demo mode the response group is not touched, but the new name below is
                    // still saved.
                    if (!IsDemoMode)
                    {
                        var actionProcessor = new LyncActionProcessor(baseGlobalSettings);
                        actionProcessor.Add(new ConfigureRgNameAndPhoneNumberAction(voiceGreeting, lyncPhoneNumber));
                        actionProcessor.Execute();
                    }

                    var resourceContainer = controllerService.GetApplicationResources(ServiceName)[voiceGreeting.APS.Id];
                    // Only the name field is sent to the resource, unlike the other handlers,
                    // which put back the whole greeting.
                    resourceContainer.Put(new { name = newName });

                    return HttpStatusCode.OK;
                }, id, newName);
        }

        /// <summary>
        /// Shared by the link and unlink paths for phone numbers. An empty phoneNumberId means the
        /// number is being removed.
        /// </summary>
        private HttpStatusCode ConfigurePhoneNumber(string voiceGreetingId, string phoneNumberId)
        {
            // An empty greeting id is rejected before any lookup.
            if (string.IsNullOrEmpty(voiceGreetingId))
            {
                throw new ArgumentNullException("voiceGreetingId");
            }

            LogHelper.Debug("retrieveing global settings for voice greeting.");
            var controllerService = new ApsApi.ApsControllerService(this.ApsContext);
            var voiceGreeting = controllerService.Resources[voiceGreetingId].Get<VoiceGreeting>();
            voiceGreeting.RemoveEmptyProperties();

            var voiceGreetingService = controllerService.GetResourceByHref<VoiceGreetingService>(voiceGreeting.VoiceGreetingService.APS.Href).Get();
            var lyncIntegration = controllerService.GetResourceByHref<LyncIntegration>(voiceGreetingService.LyncIntegration.APS.Href).Get();

            var baseGlobalSettings = lyncIntegration.Get();
            LogHelper.Debug("Global settings are received.");

            LogHelper.Debug("retrieveing phone number assigned to voice greeting.");
            // With no phone number id, no resource is read and LyncPhoneNumber is built from null.
            var phoneNumber = string.IsNullOrEmpty(phoneNumberId) ? null : controllerService.Resources[phoneNumberId].Get<PhoneNumber>();
            var lyncPhoneNumber = new LyncPhoneNumber(phoneNumber);
            if (!IsDemoMode)
            {
                var actionProcessor = new LyncActionProcessor(baseGlobalSettings);
                var configureAction = new ConfigureRgNameAndPhoneNumberAction(voiceGreeting, lyncPhoneNumber);
                actionProcessor.Add(configureAction);
                actionProcessor.Execute();
            }

            // The stored greeting is updated only when a number is linked. On unlink, the stored
            // Workflow.PhoneNumber is not rewritten by this method.
            if (phoneNumber != null)
            {
                voiceGreeting.Workflow.PhoneNumber = phoneNumber.DisplayNumber;
                var resourceContainer = controllerService.GetApplicationResources(ServiceName)[voiceGreeting.APS.Id];
                resourceContainer.Put(voiceGreeting);
            }

            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Does the create and update work behind Post and Put. It returns a result object instead
        /// of throwing for the first creation request and for retryable creation failures.
        /// </summary>
        private ControllerActionResult Configure(VoiceGreeting voiceGreeting, bool createNew)
        {
            // The first creation request is not processed. The reply is 202 Accepted with the
            // greeting as body and an APS-Retry-Timeout header of 15, and the real work happens on
            // a later provider request.
            if (this.RequestType == ApsRequestType.ApsProviderInitial && createNew)
            {
                return new ControllerActionResult()
                {
                    Code = HttpStatusCode.Accepted,
                    ResponseContent = voiceGreeting,
                    ResponseHeaders = new Dictionary<string, string>()
                    {
                        { "APS-Info", string.Format("{0} Lync call group '{1}'", createNew ? "Creating" : "Updating", voiceGreeting.Name) },
                        { "APS-Retry-Timeout", "15" }
                    }
                };
            }

            try
            {
                LogHelper.Debug("retrieving global settings for voice greeting.");
                var controllerService = new ApsApi.ApsControllerService(this.ApsContext);
                var voiceGreetingService = controllerService.GetResourceByHref<VoiceGreetingService>(voiceGreeting.VoiceGreetingService.APS.Href).Get();
                var lyncIntegration = controllerService.GetResourceByHref<LyncIntegration>(voiceGreetingService.LyncIntegration.APS.Href).Get();

                var baseGlobalSettings = lyncIntegration.Get();
                LogHelper.Debug("Global settings are received.");

                LogHelper.Debug("retrieving phone number assigned to voice greeting.");
                // A greeting without a linked phone number, or whose number cannot be read, is
                // rejected with CallGroupAbsentPhone.
                var phoneNumberResource = voiceGreeting.PhoneNumber == null ? null : controllerService.GetResourceByHref<PhoneNumber>(voiceGreeting.PhoneNumber.APS.Href);
                var voiceGreetingPhoneNumber = phoneNumberResource == null ? null : phoneNumberResource.Get();
                if (voiceGreetingPhoneNumber == null)
                {
                    throw new ApplicationException(LocalizableMessages.CallGroupAbsentPhone);
                }
                var lyncPhoneNumber = new LyncPhoneNumber(voiceGreetingPhoneNumber);

                // Agent queues are keyed by APS id, and that map is later passed to
                // Menu.UpdateQueueId. At least one queue is required.
                var assignedUserGroups = controllerService
                    .GetResourcesByHref<AgentQueue>(voiceGreeting.AgentQueues.APS.Href, AgentQueue.ApsType)
                    .List()
                    .ToDictionary(item => item.APS.Id);

                if (assignedUserGroups.Count < 1)
                {
                    throw new ApplicationException(LocalizableMessages.CallGroupNoUsersGroup);
                }

                var mainActionProcessor = new LyncActionProcessor(baseGlobalSettings);

                if (createNew)
                {
                    // When a new greeting arrives with no SubscriptionId, it is filled from the
                    // organization's subscription.
                    if (string.IsNullOrEmpty(voiceGreeting.SubscriptionId))
                    {
                        var organization = controllerService.Resources[voiceGreeting.Organization.APS.Id].Get<Organization>();
                        voiceGreeting.SubscriptionId = controllerService.Resources[organization.Subscription.APS.Id].Get<APSSubscription>().SubscriptionId.ToString();
                    }

                    IEnumerable<UserLicense> userLicenses;

                    UserLicense mainUserLicense = null;
                    // Each queue is asked for at most one agent, using the range 0 to 1, and the
                    // loop stops at the first queue that has one. That agent's login gives the SIP
                    // domain.
                    foreach (var userGroup in assignedUserGroups)
                    {
                        userLicenses = controllerService
                            .Resources[userGroup.Key]
                            .GetRelation<UserLicense>("agents")
                            .Filter(new ApsApi.ApsResourceFilter(ApsApi.ApsResourceFilter.ByRange(0, 1)))
                            .List();

                        mainUserLicense = userLicenses.FirstOrDefault();
                        if (mainUserLicense != null)
                        {
                            break;
                        }
                    }

                    if (mainUserLicense == null)
                    {
                        // If every queue is empty, the error lists the queue names joined by " ,",
                        // for example "Sales ,Support".
                        throw new ParametrizedException(
                            LocalizableMessages.CallGroupEmptyUserGroups, new Dictionary<string, string>() { { "groups", string.Join(" ,", assignedUserGroups.Select(queue => queue.Value.Name)) } });
                    }

                    voiceGreeting.Workflow.Language = voiceGreetingService.Language;
                    // The domain is the text after the last '@' in the login. For Login name@dom
                    // and normalized number N, PrimaryUri becomes "sip:N@dom". A login without '@'
                    // gives an index of -1, so the whole login is used as the domain.
                    var uriSuffixIndex = mainUserLicense.Login.LastIndexOf('@');
                    voiceGreeting.Workflow.PrimaryUri = string.Format("sip:{0}@{1}", lyncPhoneNumber.NormalizedPhoneNumber, mainUserLicense.Login.Substring(uriSuffixIndex + 1));

                    // The primary URI is checked against a unique workflow name built from the
                    // greeting name and number. An empty Result means the name is not unique, and
                    // any other Result replaces the URI built above.
                    var checkNameAction = new CheckRgPrimaryUriAction(
                        baseGlobalSettings,
                        ConfigureRgWorkflowAction.GetUniqueName(voiceGreeting.Name, lyncPhoneNumber.NormalizedPhoneNumber), 
                        voiceGreeting.Workflow.PrimaryUri);

                    // Skipping CheckRgPrimaryUriAction in demo mode to avoid unnecessary scheduling
                    if (!IsDemoMode)
                    {
                        mainActionProcessor.Add(checkNameAction);
                        mainActionProcessor.Execute();
                        if (string.IsNullOrEmpty(checkNameAction.Result))
                        {
                            throw new ApplicationException(Resources.LocalizableMessages.CallGroupNonUniqueName);
                        }

                        voiceGreeting.Workflow.PrimaryUri = checkNameAction.Result;
                    }

                    // The phone number's OwnerSip is pointed at the final primary URI, and it is
                    // saved only if it changed. In demo mode this is the unchecked URI built
                    // above.
                    if (voiceGreetingPhoneNumber.OwnerSip != voiceGreeting.Workflow.PrimaryUri)
                    {
                        voiceGreetingPhoneNumber.OwnerSip = voiceGreeting.Workflow.PrimaryUri;
                        phoneNumberResource.Put(voiceGreetingPhoneNumber);
                    }
                }

                // Skipping Lync call in demo mode
                if (!IsDemoMode)
                {
                    voiceGreeting.RemoveEmptyProperties();
                    // A QueueCall workflow takes the QueueId of the first queue in the map, and
                    // other workflow types update their menu from the whole map.
                    if (voiceGreeting.WorkflowType == RgWorkflowType.QueueCall)
                    {
                        voiceGreeting.QueueId = assignedUserGroups.First().Value.QueueId;
                    }
                    else
                    {
                        voiceGreeting.Menu.UpdateQueueId(assignedUserGroups);
                    }

                    if (voiceGreeting.Schedule != null)
                    {
                        if (voiceGreeting.Schedule.IsCustom != null)
                        {
                            // Same create-or-update rule as ConfigureSchedule. It is executed
                            // before the workflow action is built, so a new schedule identity is
                            // already in place.
                            if (voiceGreeting.Schedule.IsCustom == true)
                            {
                                var mustCreateSchedule = string.IsNullOrEmpty(voiceGreeting.ScheduleId);
                                var action = mustCreateSchedule
                                                 ? new ConfigureRgScheduleAction(new LyncSchedule(voiceGreeting), voiceGreetingService.Identity)
                                                 : new ConfigureRgScheduleAction(new LyncSchedule(voiceGreeting), false);
                                mainActionProcessor.Add(action);
                                mainActionProcessor.Execute();
                                if (mustCreateSchedule)
                                {
                                    voiceGreeting.Schedule.Identity = action.Result;
                                }
                            }
                        }
                    }

                    // Creating passes the service identity, and updating uses the other
                    // constructor. The voice policy grant for the primary URI is sent in the same
                    // Execute.
                    var workflowAction = createNew
                                           ? new ConfigureRgWorkflowAction(voiceGreeting, lyncPhoneNumber, voiceGreetingService.Identity)
                                           : new ConfigureRgWorkflowAction(voiceGreeting, lyncPhoneNumber, false);
                    mainActionProcessor.Add(workflowAction);
                    mainActionProcessor.Add(new GrantRgVoicePolicyAction(voiceGreetingService.DefaultVoicePolicyName, voiceGreeting.Workflow.PrimaryUri, baseGlobalSettings));
                    mainActionProcessor.Execute();

                    if (createNew)
                    {
                        // On creation the workflow identity must come back. If it does not, the
                        // handler throws, and the catch below may turn that into a retry.
                        if (workflowAction.Result == null || string.IsNullOrEmpty(workflowAction.Result.WorkflowIdentity))
                        {
                            throw new ApplicationException(LocalizableMessages.CallGroupUnknownWorkflow);
                        }

                        voiceGreeting.Workflow.Identity = workflowAction.Result.WorkflowIdentity;
                    }

                    // Audio file identities assigned on the response group side are copied back
                    // into the greeting when the map has entries.
                    if (workflowAction.Result.AudioFileIdMap != null && workflowAction.Result.AudioFileIdMap.Count > 0)
                    {
                        voiceGreeting.UpdateAudioFileIds(workflowAction.Result.AudioFileIdMap);
                    }
                }

                // The display number is set on the returned greeting on every successful path,
                // including demo mode.
                voiceGreeting.Workflow.PhoneNumber = voiceGreetingPhoneNumber.DisplayNumber;
                return new ControllerActionResult()
                {
                    Code = HttpStatusCode.OK, 
                    ResponseContent = voiceGreeting 
                };
            }
            catch (Exception exception)
            {
                // On a later provider request, a creation failure becomes 202 Accepted with a
                // 15-second retry and the error message, as long as CheckActionRetryCounter allows
                // another try for this greeting id. Updates, and creation once retries are
                // refused, rethrow.
                if (this.RequestType == ApsRequestType.ApsProvider && this.CheckActionRetryCounter("VoiceGreeting.Configure", voiceGreeting.APS.Id))
                {
                    if (createNew)
                    {
                        return new ControllerActionResult()
                               {
                                   Code = HttpStatusCode.Accepted,
                                   ResponseContent = voiceGreeting,
                                   ResponseHeaders = new Dictionary<string, string>()
                                   {
                                       { "APS-Retry-Timeout", "15" }, 
                                       { "APS-Info", string.Format("One more try of creating Lync call group '{0}' after '{1}' error", voiceGreeting.Name, exception.Message) }
                                   }
                               };
                    }
                }

                // Rethrows the original exception with its stack so ExecuteControllerAction sees
                // the real failure.
                throw;
            }
        }

        /// <summary>
        /// Points the out-of-hours User or Voicemail action at the given license, or at Disconnect
        /// when the license is null. It then resends the workflow schedule and saves the greeting.
        /// It uses ApsController rather than a new ApsControllerService.
        /// </summary>
        private void ConfigureOutOfHoursUser(VoiceGreeting voiceGreeting, UserLicense userLicense, bool validateVoiceMail = false)
        {
            voiceGreeting.RemoveEmptyProperties();
            LogHelper.Debug("retrieveing global settings for voice greeting.");
            var voiceGreetingService = ApsController.GetResourceByHref<VoiceGreetingService>(voiceGreeting.VoiceGreetingService.APS.Href).Get();
            var lyncIntegration = ApsController.GetResourceByHref<LyncIntegration>(voiceGreetingService.LyncIntegration.APS.Href).Get();

            var baseGlobalSettings = lyncIntegration.Get();
            LogHelper.Debug("Global settings are received.");
            var actionProcessor = new LyncActionProcessor(baseGlobalSettings);
            if (userLicense != null)
            {
                // The mailbox check runs only for a non-null license with validateVoiceMail set.
                // Its result must be true, so false or null both throw.
                if (validateVoiceMail)
                {
                    // checks user mailbox.
                    var validateVoicemail = new ValidateUserVoiceMailExistenceAction(userLicense.Login, baseGlobalSettings.PreferredDomainController);
                    actionProcessor.Add(validateVoicemail);
                    actionProcessor.Execute();
                    if (validateVoicemail.HasVoiceMail != true)
                    {
                        throw new ApplicationException(LocalizableMessages.CallGroupUserHasNoVoicemail);
                    }
                }
            }

            // Without a schedule id, or with an action that is neither User nor Voicemail, nothing
            // is sent or saved. The voicemail check above has still run by then.
            if (string.IsNullOrEmpty(voiceGreeting.ScheduleId)
                || voiceGreeting.Schedule.OutOfBusinessHoursAction == null
                || (voiceGreeting.Schedule.OutOfBusinessHoursAction.Action != RgActionType.User && voiceGreeting.Schedule.OutOfBusinessHoursAction.Action != RgActionType.Voicemail))
            {
                return;
            }

            // A Login value L gives the target "sip:L". Without a license the action becomes
            // Disconnect with no target.
            if (userLicense != null)
            {
                voiceGreeting.Schedule.OutOfBusinessHoursAction.TargetUri = "sip:" + userLicense.Login;
            }
            else
            {
                voiceGreeting.Schedule.OutOfBusinessHoursAction.Action = RgActionType.Disconnect;
                voiceGreeting.Schedule.OutOfBusinessHoursAction.TargetUri = null;
            }

            var prompt = voiceGreeting.Schedule.OutOfBusinessHoursMessage == null && voiceGreeting.Schedule.OutOfBusinessHoursAction == null
                             ? null
                             : new LyncPromptAction(voiceGreeting.Schedule.OutOfBusinessHoursAction, voiceGreeting.Schedule.OutOfBusinessHoursMessage);
            // Reuses the stored time zone and schedule identity, so only the out-of-hours action
            // and prompt change.
            var wfAction = new SetWorkflowScheduleAction(
                voiceGreeting.Workflow.Identity, voiceGreeting.Schedule.Identity, voiceGreeting.Workflow.TimeZone, prompt);
            actionProcessor.Add(wfAction);
            actionProcessor.Execute();

            // The whole greeting, with the new target or Disconnect action, is written back under
            // ServiceName.
            var resourceContainer = ApsController.GetApplicationResources(ServiceName)[voiceGreeting.APS.Id];
            resourceContainer.Put(voiceGreeting);
        }
    }
}
