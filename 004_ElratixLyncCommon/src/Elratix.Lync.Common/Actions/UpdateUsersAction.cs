namespace Elratix.Lync.Common.Actions
{
    using System.Collections.Generic;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.PowerShell;

    /// <summary>
    ///     The update users action.
    /// </summary>
    public class UpdateUsersAction : IAction
    {
        #region Fields

        /// <summary>
        ///     The _preferred domain controller.
        /// </summary>
        private readonly string _preferredDomainController;

        /// <summary>
        ///     The _enabled.
        /// </summary>
        private readonly bool _enabled;

        /// <summary>
        ///     The _users.
        /// </summary>
        private readonly IEnumerable<string> _users;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateUsersAction"/> class.
        /// </summary>
        /// <param name="preferredDomainController">
        /// The preferred domain controller.
        /// </param>
        /// <param name="users">
        /// The users.
        /// </param>
        /// <param name="enabled">
        /// The enabled.
        /// </param>
        public UpdateUsersAction(string preferredDomainController, IEnumerable<string> users, bool enabled)
        {
            // None of the values are checked. The domain controller is passed on as given, even if
            // null.
            this._preferredDomainController = preferredDomainController;
            this._users = users;
            this._enabled = enabled;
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
            // Only a null list skips the work. An empty list still runs the script.
            if (this._users == null)
            {
                return;
            }

            // All three values are passed as script parameters, keyed by the names under which the
            // script receives them.
            var parameters = new Dictionary<string, object>
                             {
                                 { PSParamNames.Users, this._users }, 
                                 { PSParamNames.Enabled, this._enabled }, 
                                 { PSParamNames.PreferredDomainController, this._preferredDomainController }
                             };

            var script = new Script(PSScriptNames.UpdateUsers, parameters);

            // Nothing is read back from the script. A failure shows up only as whatever
            // ExecuteScript throws.
            runspace.ExecuteScript(script);
        }

        #endregion
    }
}
