namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    using System;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.PowerShell;

    /// <summary>
    ///     The remove schedule action.
    /// </summary>
    public class RemoveScheduleAction : IAction
    {
        #region Fields

        /// <summary>
        ///     The _schedule id.
        /// </summary>
        private readonly string _scheduleId;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoveScheduleAction"/> class.
        /// </summary>
        /// <param name="scheduleId">
        /// The schedule id.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="scheduleId" /> is not specified
        /// </exception>
        public RemoveScheduleAction(string scheduleId)
        {
            // An empty schedule id is rejected just like null, with ArgumentNullException in both
            // cases.
            if (string.IsNullOrEmpty(scheduleId))
            {
                throw new ArgumentNullException("scheduleId", "The schedule identity is not specified");
            }

            this._scheduleId = scheduleId;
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

            var script = new Script(PSScriptNames.RemoveRgSchedule);
            // The schedule id goes under the generic Identity key, the same key the workflow
            // removal uses.
            script.RunspaceInput.Add(PSParamNames.Identity, this._scheduleId);

            // No result is read back from the script.
            runspace.ExecuteScript(script);
        }

        #endregion
    }
}
