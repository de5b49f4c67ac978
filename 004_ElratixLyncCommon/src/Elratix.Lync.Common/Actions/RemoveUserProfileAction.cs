namespace Elratix.Lync.Common.Actions
{
    using System.Collections.Generic;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.PowerShell;

    /// <summary>
    /// The remove user profile action.
    /// </summary>
    public class RemoveUserProfileAction : UserProfileActionBase
    {
        #region Fields

        /// <summary>
        /// The _global.
        /// </summary>
        private readonly IGlobalSettings _global;

        /// <summary>
        /// The _organization.
        /// </summary>
        private readonly IOrganization _organization;

        /// <summary>
        /// The _user.
        /// </summary>
        private readonly IUser _user;

        /// <summary>
        /// The _domains.
        /// </summary>
        private readonly string[] _userDomains;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoveUserProfileAction"/> class.
        /// </summary>
        /// <param name="global">The global environment settings.</param>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <param name="organization">
        /// The organization.
        /// </param>
        /// <param name="userDomains">
        /// The domains.
        /// </param>
        public RemoveUserProfileAction(IGlobalSettings global, IUser user, IOrganization organization, string[] userDomains = null)
            : base(global, user, null, organization, userDomains)
        {
            // These are kept locally although the base also receives them. enabled is always null
            // for removal.
            this._global = global;
            this._user = user;
            this._organization = organization;
            this._userDomains = userDomains;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets a value indicating whether is created.
        /// </summary>
        public override bool IsCreated
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        ///     Gets the action type.
        /// </summary>
        public override string ActionType
        {
            get
            {
                return "Remove";
            }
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
        public override void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            Logger.Instance.Info("RemoveLyncUser");

            // This must run before the parameters are built, because the User parameter reads
            // DistinguishedName.
            this.UpdateUserDistinguishedName(this._user, openApiTools);

            // Domains passed explicitly win. Otherwise they are looked up by login through
            // openApiTools.
            var domains = this._userDomains ?? openApiTools.GetServiceUserDomains(this._user.Login);

            // PrimaryURI is "sip:" plus the login, so login user@domain gives sip:user@domain.
            // OkIfNotExists is true, so the script accepts an already missing user and a repeated
            // removal can pass. The administrator credentials are passed as plain script
            // parameters.
            var parameters = new Dictionary<string, object>
                                 {
                                     { PSParamNames.PrimaryURI, "sip:" + this._user.Login }, 
                                     { PSParamNames.SipDomain, this._user.UserDomain }, 
                                     { PSParamNames.Upn, this._user.Login }, { PSParamNames.User, this._user.DistinguishedName }, 
                                     { PSParamNames.BaseMeetDomain, this._global.BaseMeetDomain }, 
                                     { PSParamNames.WindowsDomain, this._global.WindowsDomain }, 
                                     { PSParamNames.Login, this._global.LyncSystemAdministratorUserName }, 
                                     { PSParamNames.Password, this._global.LyncSystemAdministratorPassword }, 
                                     { PSParamNames.PreferredDomainController, this._global.PreferredDomainController }, 
                                     { PSParamNames.OkIfNotExists, true }, 
                                     { PSParamNames.Domains, domains }
                                 };

            var script = new Script(PSScriptNames.RemoveUser, parameters);
            // Both modules are imported before the script runs.
            script.ImportModules.AddRange(new[] { PSModuleNames.LyncUtils, PSModuleNames.LyncADUtils });

            runspace.ExecuteScript(script);

            // Checked after removal, so the removed user no longer counts as using the domain. The
            // check is skipped when RemoveSipDomain is null.
            if (this.RemoveSipDomain != null && !this.CheckSipDomainUsed(runspace, this._user.UserDomain))
            {
                this.RemoveSipDomain(this._organization.Id, this._user.UserDomain);
            }
        }

        #endregion
    }
}
