namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    using System;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.Interfaces.ResponseGroups;
    using Elratix.Lync.Common.PowerShell;

    /// <summary>
    ///     The configure rg timeout action.
    /// </summary>
    public sealed class ConfigureRgTimeoutAction : IAction
    {
        #region Fields

        /// <summary>
        ///     The _queue id.
        /// </summary>
        private readonly string _queueId;

        /// <summary>
        ///     The _timeout.
        /// </summary>
        private readonly IRgTimeout _timeout;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ConfigureRgTimeoutAction" /> class.
        /// </summary>
        /// <param name="timeout">
        ///     The timeout.
        /// </param>
        /// <param name="queueId">
        ///     The queue id.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="queueId" /> is not specified
        /// </exception>
        public ConfigureRgTimeoutAction(IRgTimeout timeout, string queueId)
        {
            // An empty queue id is rejected just like null, and both raise ArgumentNullException,
            // so callers cannot tell the two cases apart by exception type.
            if (string.IsNullOrEmpty(queueId))
            {
                throw new ArgumentNullException("queueId", "The response group queue identity is not specified");
            }

            // The values are only stored here. The script is built anew on each Execute call, so
            // one instance can be executed more than once.
            this._queueId = queueId;
            this._timeout = timeout;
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
                throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            // The queue id and timeout go in as runspace input rather than as script parameters.
            var script = new Script(PSScriptNames.ConfigureQueueTimeout);
            script.RunspaceInput.Add(PSParamNames.RgsQueueId, this._queueId);
            // The timeout object is handed over as it is, and the script decides how to read it.
            script.RunspaceInput.Add(PSParamNames.RgsTimeout, this._timeout);

            runspace.ExecuteScript(script);
        }

        #endregion
    }
}
