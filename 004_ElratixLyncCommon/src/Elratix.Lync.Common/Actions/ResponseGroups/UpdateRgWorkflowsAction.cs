namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    using System.Collections.Generic;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.PowerShell;

    /// <summary>
    /// The update rg workflows action.
    /// </summary>
    public class UpdateRgWorkflowsAction : IAction
    {
        #region Fields

        /// <summary>
        /// The _active.
        /// </summary>
        private readonly bool _active;

        /// <summary>
        /// The _workflows.
        /// </summary>
        private readonly IEnumerable<string> _workflows;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateRgWorkflowsAction"/> class.
        /// </summary>
        /// <param name="workflows">
        /// The workflows.
        /// </param>
        /// <param name="active">
        /// The active.
        /// </param>
        public UpdateRgWorkflowsAction(IEnumerable<string> workflows, bool active)
        {
            // A null workflow list is accepted here, and Execute then does nothing.
            this._workflows = workflows;
            this._active = active;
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
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            // With no workflow list, no script runs. An empty list is not caught here and still
            // runs the script.
            if (this._workflows == null)
            {
                return;
            }

            // The values go in as script parameters, with one active flag sent for the whole list.
            var parameters = new Dictionary<string, object> { { PSParamNames.Workflows, this._workflows }, { PSParamNames.Active, this._active } };

            var script = new Script(PSScriptNames.UpdateRgWorkflows, parameters);

            runspace.ExecuteScript(script);
        }

        #endregion
    }
}
