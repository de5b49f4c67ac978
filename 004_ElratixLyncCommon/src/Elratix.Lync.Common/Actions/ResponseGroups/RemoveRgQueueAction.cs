namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    using System;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.PowerShell;

    /// <summary>
    ///     The remove rg queue action.
    /// </summary>
    public class RemoveRgQueueAction : IAction
    {
        #region Fields

        /// <summary>
        ///     The _queue id.
        /// </summary>
        private readonly string _queueId;

        /// <summary>
        /// The _agent group id.
        /// </summary>
        private readonly string _agentGroupId;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoveRgQueueAction"/> class.
        /// </summary>
        /// <param name="queueId">
        /// The queue id.
        /// </param>
        /// <param name="agentGroupId">
        /// The agent group id.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="queueId" /> is not specified
        /// </exception>
        public RemoveRgQueueAction(string queueId, string agentGroupId)
        {
            // Both the queue id and the agent group id are required. Empty strings are rejected
            // just like null.
            if (string.IsNullOrEmpty(queueId))
            {
                throw new ArgumentNullException("queueId", "The queue identity is not specified");
            }

            if (string.IsNullOrEmpty(agentGroupId))
            {
                throw new ArgumentNullException("agentGroupId", "The agent group identity is not specified");
            }

            this._queueId = queueId;
            this._agentGroupId = agentGroupId;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Executes the action.
        /// </summary>
        /// <param name="runspace">
        /// The runspace.
        /// </param>
        /// <param name="openApiTools">
        /// ISP tools.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="runspace"/> is not specified.
        /// </exception>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            // openApiTools is not used by this action, so only the runspace is checked.
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            // One script run receives both the queue identity and the agent group identity.
            var script = new Script(PSScriptNames.RemoveQueue);
            script.RunspaceInput.Add(PSParamNames.RgsQueueId, this._queueId);
            script.RunspaceInput.Add(PSParamNames.RgsAgentGroupId, this._agentGroupId);

            // Nothing is read back from the script. A failure shows up only as whatever
            // ExecuteScript throws.
            runspace.ExecuteScript(script);
        }

        #endregion
    }
}
