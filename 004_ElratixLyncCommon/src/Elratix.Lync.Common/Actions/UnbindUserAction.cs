namespace Elratix.Lync.Common.Actions
{
    using System;

    using Elratix.Lync.Common.Interfaces;

    /// <summary>
    ///     The unbind user action.
    /// </summary>
    public sealed class UnbindUserAction : IAction
    {
        #region Fields

        /// <summary>
        ///     The _global.
        /// </summary>
        private readonly IGlobalSettings _global;

        /// <summary>
        ///     The _user login.
        /// </summary>
        private readonly string _userLogin;

        /// <summary>
        ///     The _service name.
        /// </summary>
        private readonly string _serviceName;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="UnbindUserAction" /> class.
        /// </summary>
        /// <param name="global">The global environment settings.</param>
        /// <param name="login">
        ///     User login (User Principal Name) to be unbound from the service instance.
        /// </param>
        /// <param name="serviceName">
        ///     The service name. 
        /// </param>
        public UnbindUserAction(IGlobalSettings global, string login, string serviceName)
        {
            // Nothing is checked here. The login, service name and settings are used only when
            // Execute runs.
            this._global = global;
            this._userLogin = login;
            this._serviceName = serviceName;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets the result.
        /// </summary>
        public bool Result { get; private set; }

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
        ///     <paramref name="openApiTools" /> is not specified.
        /// </exception>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            // This action works only through openApiTools. The runspace is never used and may be
            // null.
            if (openApiTools == null)
            {
                throw new ArgumentNullException("openApiTools");
            }

            // Result holds the bool returned by RemoveUserBinding. The Windows domain is read from
            // the settings at execution time, not at construction.
            this.Result = openApiTools.RemoveUserBinding(this._userLogin, this._serviceName, this._global.WindowsDomain);
        }

        #endregion
    }
}
