using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    /// <summary>
    /// The configure response group overflow action
    /// this actions performs only for existing RG queues
    /// </summary>
    public sealed class ConfigureRgOverflowAction : IAction
    {
        private readonly string _queueId;
        private readonly IRgOverflow _overflow;

        /// <summary>
        /// Only the queue id is required. The overflow is not checked and goes to the script as
        /// given, null included.
        /// </summary>
        public ConfigureRgOverflowAction(IRgOverflow overflow, string queueId)
        {
            if (string.IsNullOrEmpty(queueId))
            {
                throw new System.ArgumentNullException("queueId", "The response group queue identity is not specified");
            }

            _queueId = queueId;
            _overflow = overflow;
        }

        /// <summary>
        /// Executes the action
        /// </summary>
        /// <param name="runspace">The PowerShell instance the script is perfomed with</param>
        /// <param name="openApiTools">The openApi instance the script is perfomed with</param>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (runspace == null)
            {
                throw new System.ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            Script script = new Script(PSScriptNames.ConfigureQueueOverflow);

            // The queue must already exist; this action never creates one.
            script.RunspaceInput.Add(PSParamNames.RgsQueueId, _queueId);
            // The overflow object is passed whole rather than field by field.
            script.RunspaceInput.Add(PSParamNames.RgsOverflow, _overflow);

            runspace.ExecuteScript(script);
        }
    }
}
