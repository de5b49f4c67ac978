namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    using System;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.Interfaces.ResponseGroups;
    using Elratix.Lync.Common.PowerShell;
    using Elratix.Lync.Common.Resources;

    /// <summary>
    ///     The set response group workflow schedule action.
    /// </summary>
    public class SetWorkflowScheduleAction : IAction
    {
        #region Fields

        /// <summary>
        ///     The _non business hours action.
        /// </summary>
        private readonly IRgPromptAction _nonBusinessHoursAction;

        /// <summary>
        ///     The _schedule id.
        /// </summary>
        private readonly string _scheduleId;

        /// <summary>
        ///     The _time zone.
        /// </summary>
        private readonly string _timeZone;

        /// <summary>
        ///     The _workflow id.
        /// </summary>
        private readonly string _workflowId;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SetWorkflowScheduleAction"/> class.
        /// </summary>
        /// <param name="workflowId">
        /// The workflow id.
        /// </param>
        /// <param name="scheduleId">
        /// The schedule id.
        /// </param>
        /// <param name="timeZone">
        /// The time zone.
        /// </param>
        /// <param name="nonBusinessHoursAction">
        /// The non business hours action.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Parameter is empty
        /// </exception>
        public SetWorkflowScheduleAction(
            string workflowId, string scheduleId, string timeZone, IRgPromptAction nonBusinessHoursAction)
        {
            if (string.IsNullOrEmpty(workflowId))
            {
                throw new ArgumentNullException("workflowId");
            }

            if (string.IsNullOrEmpty(scheduleId))
            {
                throw new ArgumentNullException("scheduleId");
            }

            if (string.IsNullOrEmpty(timeZone))
            {
                throw new ArgumentNullException("timeZone");
            }

            this._workflowId = workflowId;
            this._scheduleId = scheduleId;
            this._timeZone = timeZone;
            // nonBusinessHoursAction is not checked; null is passed to the script as it is.
            this._nonBusinessHoursAction = nonBusinessHoursAction;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets the result.
        /// </summary>
        public string Result { get; private set; }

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
        /// <exception cref="ApplicationException">
        /// Audio file is not found, and could not set schedule for workflow
        /// </exception>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            var script = new Script(PSScriptNames.SetWorkflowSchedule);
            script.RunspaceInput.Add(PSParamNames.Identity, this._workflowId);
            script.RunspaceInput.Add(PSParamNames.RgsScheduleId, this._scheduleId);
            script.RunspaceInput.Add(PSParamNames.TimeZone, this._timeZone);
            script.RunspaceInput.Add(PSParamNames.RgsNonBusinessHoursAction, this._nonBusinessHoursAction);

            runspace.ExecuteScript(script);

            // An empty result counts as a failure only when the non-business-hours message is an
            // audio file. Otherwise the method returns and Result stays null.
            if (script.Result == null || script.Result.Count < 1)
            {
                if (this._nonBusinessHoursAction != null && this._nonBusinessHoursAction.Message != null
                    && (this._nonBusinessHoursAction.Message.MessageType == RgMessageType.File))
                {
                    throw new ApplicationException(LocalizableMessages.CallGroupBhUknownAudioFile);
                }

                return;
            }

            // Only the first result item's string form is kept.
            this.Result = script.Result[0].ToString();
        }

        #endregion
    }
}
