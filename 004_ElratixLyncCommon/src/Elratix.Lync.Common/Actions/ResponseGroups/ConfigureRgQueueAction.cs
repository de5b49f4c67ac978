/*
 * Creates or updates a response group queue through the ConfigureQueue script. A new queue is tied
 * to a response group service identity, while an existing one is addressed by its queue id and
 * agent group id. Both modes send the same name, description, alert time, participation policy,
 * routing method, overflow and timeout. When creating, the script must return at least two values,
 * which become the new queue id and agent group id in Result.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;
using Elratix.Lync.Common.Services.ResponseGroups;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    /// <summary>
    /// The configure response group queue action.
    /// </summary>
    public class ConfigureRgQueueAction : IAction
    {
        private readonly string _rgsIdentity;
        private readonly IRgQueue _queue;
        private readonly bool _isNew;

        /// <summary>
        /// Passing isNew true to this constructor sends a null RgsIdentity, since only the other
        /// constructor sets that field.
        /// </summary>
        public ConfigureRgQueueAction(IRgQueue queue, bool isNew = false)
        {
            if (queue == null)
            {
                throw new ArgumentNullException("queue");
            }
            _queue = queue;
            _isNew = isNew;
        }

        /// <summary>
        /// Chains to the first constructor with isNew true, so the queue is null-checked before the
        /// identity is.
        /// </summary>
        public ConfigureRgQueueAction(IRgQueue queue, string rgsIdentity)
            : this(queue, true)
        {
            if (string.IsNullOrEmpty(rgsIdentity))
            {
                throw new ArgumentNullException("rgsIdentity", "The response group service identity is not specified");
            }

            _rgsIdentity = rgsIdentity;
        }

        /// <summary>
        /// Stays null for updates and is set only after a queue is created.
        /// </summary>
        public CreateQueueResult Result { get; private set; }

        /// <summary>
        /// Joins the queue name and subscription id; for example, queue "Support" in subscription
        /// 12 becomes "Support (12)".
        /// </summary>
        private string ConfiguredQueueName
        {
            get { return string.Format("{0} ({1})", _queue.Name, _queue.SubscriptionId); }
        }
        /// <summary>
        /// Executes the action.
        /// </summary>
        /// <param name="runspace">The PowerShell instance the script is perfomed with</param>
        /// <param name="openApiTools">The openApi instance the script is perfomed with</param>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            Script script = new Script(PSScriptNames.ConfigureQueue);

            script.RunspaceInput.Add(PSParamNames.IsNew, _isNew);

            if (_isNew)
            {
                script.RunspaceInput.Add(PSParamNames.RgsIdentity, _rgsIdentity);
            }
            else
            {
                script.RunspaceInput.Add(PSParamNames.RgsQueueId, _queue.QueueId);
                script.RunspaceInput.Add(PSParamNames.RgsAgentGroupId, _queue.AgentGroupId);
            }

            script.RunspaceInput.Add(PSParamNames.Name, ConfiguredQueueName);
            script.RunspaceInput.Add(PSParamNames.Description, _queue.Description);
            script.RunspaceInput.Add(PSParamNames.RgsAgentAlertTime, _queue.AgentAlertTime);
            // Both enum values are passed to the script by name as strings.
            script.RunspaceInput.Add(PSParamNames.RgsAgentParticipationPolicy, _queue.AgentParticipationPolicy.ToString());
            script.RunspaceInput.Add(PSParamNames.RgsRoutingMethod, _queue.RoutingMethod.ToString());
            script.RunspaceInput.Add(PSParamNames.RgsOverflow, _queue.Overflow);
            script.RunspaceInput.Add(PSParamNames.RgsTimeout, _queue.Timeout);

            runspace.ExecuteScript(script);

            if (_isNew)
            {
                // For a new queue, fewer than two outputs throws ApplicationException. The order
                // matters: the queue id comes first, then the agent group id.
                if (script.Result == null || script.Result.Count < 2)
                {
                    throw new ApplicationException(LocalizableMessages.UserGroupUnknownId);
                }

                Result = new CreateQueueResult(script.Result[0].ToString(), script.Result[1].ToString());
            }
        }

        public class CreateQueueResult
        {
            public CreateQueueResult(string queueId, string agentGroupId)
            {
                QueueId = queueId;
                AgentGroupId = agentGroupId;
            }

            public string QueueId { get; private set; }

            public string AgentGroupId { get; private set; }
        }
    }
}
