/*
 * Turns APS operations on agent queue resources into Lync response group actions. Each handler
 * passes a name, a delegate and the request arguments to ExecuteControllerAction. Outside demo
 * mode the work follows hrefs from APS resources to a LyncIntegration resource and reads
 * GlobalSettings from it. It then queues actions on a LyncActionProcessor built from those
 * settings and calls Execute. On creation the queue is configured first and agents are added
 * afterwards, because adding agents needs the AgentGroupId that the create action returns.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.Lync.Common.Actions.ResponseGroups;
using Elratix.Lync.Common.Interfaces;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups;
using Elratix.SolvaFen.ProvisioningGateway.Resources;
using Elratix.SolvaFen.ProvisioningGateway.Tools;
using Elratix.APSCommon.WebApi.ApsApi;

namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
    public class AgentQueuesController : LyncApsControllerBase
    {
        public HttpResponseMessage Get(string id)
        {
            // Reading a single queue is not served here; the request is answered through
            // NotImplemented with the id.
            return NotImplemented("AgentQueuesController.Get", id);
        }

        public HttpResponseMessage Post(AgentQueue agentQueue)
        {
            // Post passes createNew as true, so Configure creates the queue and attaches its
            // agents. Put keeps the default of false and only reconfigures the existing queue.
            return ExecuteControllerAction("AgentQueuesController.Post", () => Configure(agentQueue, true), agentQueue);
        }

        public HttpResponseMessage Put(string id, AgentQueue agentQueue)
        {
            return ExecuteControllerAction("AgentQueuesController.Put", () => Configure(agentQueue), id, agentQueue);
        }

        public HttpResponseMessage Delete(string id)
        {
            return ExecuteControllerAction("AgentQueuesController.Delete", () =>
            {
                if (!IsDemoMode)
                {
                    var apsController = new ApsControllerService(ApsContext);
                    // The stored queue is loaded first because its QueueId and AgentGroupId
                    // identify what RemoveRgQueueAction removes, and its VoiceGreetingService href
                    // leads to the settings.
                    var existingQueue = apsController.Resources[id].Get<AgentQueue>();

                    LogHelper.Debug("retrieveing global settings for agent group.");
                    // Settings are reached by the chain queue, then voice greeting service, then
                    // Lync integration, then GlobalSettings.Get.
                    var voiceGreetingService = apsController.GetResourceByHref<VoiceGreetingService>(existingQueue.VoiceGreetingService.APS.Href).Get();
                    var lyncIntegration = apsController.GetResourceByHref<LyncIntegration>(voiceGreetingService.LyncIntegration.APS.Href).Get();
                    var globalSettings = GlobalSettings.Get(lyncIntegration);
                    LogHelper.Debug("Global settings are received.");

                    var lyncActionProcessor = new LyncActionProcessor(globalSettings);
                    lyncActionProcessor.Add(new RemoveRgQueueAction(existingQueue.QueueId, existingQueue.AgentGroupId));                   
                    lyncActionProcessor.Execute();
                }
                return HttpStatusCode.OK;
            }, id);
        }
    
        /// <summary>
        /// Only the "agents" relation triggers work, which adds the linked agent to the queue. Any
        /// other relation does nothing and still returns OK.
        /// </summary>
        public HttpResponseMessage Post(string id, string relation, APSResource resource)
        {
            return ExecuteControllerAction("AgentQueuesController.Post", () =>
            {
                switch (relation)
                {
                    case "agents":
                        UpdateAgents(id, resource.APS.Id, ConfigureRgAgentsAction.ConfiguationType.Add);
                        break;
                    default:
                        break;
                }

                return HttpStatusCode.OK;
            }, id, relation);
        }

        /// <summary>
        /// This mirrors the linking Post. linked_id is the agent resource id, and only "agents"
        /// removes that agent from the queue.
        /// </summary>
        public HttpResponseMessage Delete(string id, string relation, string linked_id)
        {
            return ExecuteControllerAction("AgentQueuesController.Delete", () =>
            {
                switch (relation)
                {
                    case "agents":
                        UpdateAgents(id, linked_id, ConfigureRgAgentsAction.ConfiguationType.Remove);
                        break;
                    default:
                        break;
                }

                return HttpStatusCode.OK;
            }, id, relation, linked_id);
        }

        /// <summary>
        /// Returns OK with the updated queue as content outside demo mode, and OK without content
        /// in demo mode. createNew picks between the create and update forms of
        /// ConfigureRgQueueAction.
        /// </summary>
        private ControllerActionResult Configure(AgentQueue agentQueue, bool createNew = false)
        {
            if (!IsDemoMode)
            {
                // Empty properties are stripped before the queue is handed to the Lync action and
                // before it is returned as the response content.
                agentQueue.RemoveEmptyProperties();
                LogHelper.Debug("retrieveing global settings for agent group.");
                var apsController = new ApsControllerService(ApsContext);
                var voiceGreetingService = apsController.GetResourceByHref<VoiceGreetingService>(agentQueue.VoiceGreetingService.APS.Href).Get();
                var lyncIntegration = apsController.GetResourceByHref<LyncIntegration>(voiceGreetingService.LyncIntegration.APS.Href).Get();
                var globalSettings = GlobalSettings.Get(lyncIntegration);
                LogHelper.Debug("Global settings are received.");

                // If the request has no SubscriptionId, it is taken from the organization's
                // subscription resource and stored as a string.
                if (string.IsNullOrEmpty(agentQueue.SubscriptionId))
                {
                    var org = apsController.Resources[agentQueue.Organization.APS.Id].Get<Organization>();
                    agentQueue.SubscriptionId = apsController.Resources[org.Subscription.APS.Id].Get<APSSubscription>().SubscriptionId.ToString();
                }

                var lyncActionProcessor = new LyncActionProcessor(globalSettings);

                // Creation passes the voice greeting service Identity to the action. An update
                // passes false instead.
                var configureAction = createNew
                    ? new ConfigureRgQueueAction(agentQueue, voiceGreetingService.Identity)
                    : new ConfigureRgQueueAction(agentQueue, false);
                lyncActionProcessor.Add(configureAction);
                lyncActionProcessor.Execute();

                if (createNew == true)
                {
                    // now queue have been created we need to add agents ro queue if any
                    if (configureAction.Result == null)
                    { 
                        // Without a result there are no QueueId or AgentGroupId to link agents to.
                        // The exception leaves Configure and reaches ExecuteControllerAction.
                        throw new ApplicationException(LocalizableMessages.UserGroupUnknownQueueIds);
                    }

                    // The new ids are written onto agentQueue, so the response content carries
                    // them and the agent step below can use AgentGroupId.
                    agentQueue.QueueId = configureAction.Result.QueueId;
                    agentQueue.AgentGroupId = configureAction.Result.AgentGroupId;

                    // This lists the UserLicense resources linked under the queue's Agents href.
                    var agents = apsController.GetResourcesByHref<UserLicense>(agentQueue.Agents.APS.Href, UserLicense.ApsType).List();

                    string[] logins = agents.Select(agent => string.Format("sip:{0}", agent.Login)).ToArray();

                    // When no agents are linked, no agent action is queued and Execute is not
                    // called a second time.
                    if (logins.Length > 0)
                    {
                        lyncActionProcessor.Add(new ConfigureRgAgentsAction(agentQueue.AgentGroupId, logins, ConfigureRgAgentsAction.ConfiguationType.Add));
                        lyncActionProcessor.Execute();
                    }
                }
                // return created resource
                return new ControllerActionResult
                {
                    Code = HttpStatusCode.OK, ResponseContent = agentQueue
                };
            }
            return new ControllerActionResult
            {
                Code = HttpStatusCode.OK
            };
        }

        /// <summary>
        /// Adds or removes a single agent, depending on configurationType. Unlike Configure and
        /// Delete, this method reaches the settings through the queue's organization and its
        /// LyncIntegration, not through the voice greeting service.
        /// </summary>
        private void UpdateAgents(string agentQueueId, string agentId, ConfigureRgAgentsAction.ConfiguationType configurationType)
        {
            if (IsDemoMode)
            {
                return;
            }
            LogHelper.Debug("retrieveing global settings for agent group.");
            var apsController = new ApsControllerService(ApsContext);
            var agent = apsController.Resources[agentId].Get<UserLicense>();
            var agentGroup = apsController.Resources[agentQueueId].Get<AgentQueue>();
            var org = apsController.GetResourceByHref<Organization>(agentGroup.Organization.APS.Href).Get();
            var lyncIntegration = apsController.GetResourceByHref<LyncIntegration>(org.LyncIntegration.APS.Href).Get();
            var globalSettings = GlobalSettings.Get(lyncIntegration);
            LogHelper.Debug("Global settings are received.");

            var lyncActionProcessor = new LyncActionProcessor(globalSettings);
            // The single login is wrapped in an array because ConfigureRgAgentsAction takes a list
            // of sip-prefixed logins.
            lyncActionProcessor.Add(new ConfigureRgAgentsAction(agentGroup.AgentGroupId, new[] {"sip:" + agent.Login}, configurationType));
            lyncActionProcessor.Execute();
           
        }
    }
}
