namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    using System;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.PowerShell;

    /// <summary>
    ///     The remove rg workflow action.
    /// </summary>
    public class RemoveRgWorkflowAction : IAction
    {
        #region Fields

        /// <summary>
        ///     The _workflow id.
        /// </summary>
        private readonly string _workflowId;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoveRgWorkflowAction"/> class.
        /// </summary>
        /// <param name="workflowId">
        /// The workflow id.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="workflowId" /> is not specified
        /// </exception>
        public RemoveRgWorkflowAction(string workflowId)
        {
            // An empty workflow id is rejected just like null, with ArgumentNullException in both
            // cases.
            if (string.IsNullOrEmpty(workflowId))
            {
                throw new ArgumentNullException("workflowId", "The workflow identity is not specified");
            }

            this._workflowId = workflowId;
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
            // openApiTools is not used here. Only the runspace must be given.
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            var script = new Script(PSScriptNames.RemoveRgWorkflow);
            // The workflow id goes under the generic Identity key, the same key the schedule
            // removal uses.
            script.RunspaceInput.Add(PSParamNames.Identity, this._workflowId);

            // No result is read back from the script.
            runspace.ExecuteScript(script);
        }

        #endregion
    }
}
