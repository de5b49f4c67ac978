namespace Elratix.Lync.Common.Actions
{
    using System;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.PowerShell;

    /// <summary>
    /// Validates presence of a conferencing policy. The policy should be specified in the constructor.
    /// </summary>
    public class ValidateConferencingPolicyAction : IValidationAction, IAction
    {
        #region Fields

        /// <summary>
        /// The _policy name.
        /// </summary>
        private readonly string _policyName;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidateConferencingPolicyAction"/> class.
        /// </summary>
        /// <param name="policyName">
        /// The policy name.
        /// </param>
        public ValidateConferencingPolicyAction(string policyName)
        {
            this._policyName = policyName;
        }

        /// <summary>
        /// Execute validation checks against a ISP setup.
        /// </summary>
        /// <param name="runspace">
        /// Runspace on the ISP where the script was run.
        /// </param>
        /// <param name="openApiTools">
        /// ISP tools.
        /// </param>
        /// <param name="collectedResult">
        /// Validation result representing current state of the system settings. If null - no exception is thrown from within the method.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="runspace"/> is not specified.
        /// </exception>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools, CollectedValidationResult collectedResult)
        {
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            // A null or empty policy name skips validation, so no script runs. The runspace is
            // still required.
            if (string.IsNullOrEmpty(this._policyName))
            {
                return;
            }

            var script = new BoolScript(PSScriptNames.IsConferencingPolicyExists)
                             {
                                 ErrorId = "LYNC_ERROR_COMMON_CONFPOLICYISNOTREGISTERED",
                                 SettingName = PSParamNames.ConferencingPolicy,
                                 ErrorMessage =
                                     "Specified conferencing policy \"{0}\" is not registered in the system.  Contact your provider for details."
                             };

            script.RunspaceInput.Add(PSParamNames.ConferencingPolicy, this._policyName);
            // The policy name is the only error context item, matching the single {0} placeholder
            // in ErrorMessage.
            script.ErrorContext.Add(this._policyName);
            
            runspace.ExecuteScript(script);
            // Validation runs only after the script has executed, so it sees this run's result.
            script.ValidateResult(collectedResult);
        }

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
            // The IAction entry point passes no collector, so failures are not gathered into a
            // CollectedValidationResult.
            this.Execute(runspace, openApiTools, null);
        }

        #endregion
    }
}
