namespace Elratix.Lync.Common.Actions
{
    using System;
    using System.Collections.Generic;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.PowerShell;

    /// <summary>
    /// The update tenant simple urls action.
    /// </summary>
    public class UpdateTenantSimpleUrlsAction : IAction
    {
        #region Fields

        /// <summary>
        /// The _global settings.
        /// </summary>
        private readonly IGlobalSettings _globalSettings;

        /// <summary>
        /// The _users.
        /// </summary>
        private readonly IEnumerable<string> _users;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateTenantSimpleUrlsAction"/> class.
        /// </summary>
        /// <param name="globalSettings">
        /// The global settings.
        /// </param>
        /// <param name="users">
        /// The users.
        /// </param>
        public UpdateTenantSimpleUrlsAction(IGlobalSettings globalSettings, IEnumerable<string> users)
        {
            // The settings are required up front because Execute reads the domain controller and
            // dial-in URL from them.
            if (globalSettings == null)
            {
                throw new ArgumentNullException("globalSettings");
            }

            this._globalSettings = globalSettings;
            // A null user list is allowed, and Execute then returns without running a script.
            this._users = users;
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
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace");
            }

            // This check comes after the runspace check, so a null runspace throws even when there
            // are no users.
            if (this._users == null)
            {
                return;
            }

            var script = new Script(PSScriptNames.UpdateTenantSimpleUrls);
            script.RunspaceInput.Add(PSParamNames.Users, this._users);
            // The settings values are read when Execute runs, not when the action is built.
            script.RunspaceInput.Add(PSParamNames.PreferredDomainController, this._globalSettings.PreferredDomainController);
            script.RunspaceInput.Add(PSParamNames.DialinUrl, this._globalSettings.DialinUrl);
            // The script is set to import the LyncUtils module, alongside its runspace input.
            script.ImportModules.Add(PSModuleNames.LyncUtils);

            runspace.ExecuteScript(script);
        }

        #endregion
    }
}
