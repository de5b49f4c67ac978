/*
 * Checks a response group's primary URI by running the CheckRgPrimaryUri script with the pool
 * FQDN, the preferred domain controller, the name and the URI. The script's first output, as a
 * string, is exposed in Result. The constructor rejects null settings and a null or empty name or
 * URI, so Execute only needs to check the runspace.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;
using Elratix.Lync.Common.Services.ResponseGroups;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    /// <summary>
    /// The check response group primary uri action.
    /// </summary>
    public sealed class CheckRgPrimaryUriAction : IAction
    {
        /// <summary>
        /// Pool FQDN and preferred domain controller are read from these settings when Execute
        /// runs, not at construction.
        /// </summary>
        private readonly IBaseGlobalSettings _globalSettings;
        private readonly string _name;
        private readonly string _primaryUri;

        public CheckRgPrimaryUriAction(IBaseGlobalSettings globalSettings, string name, string primaryUri)
        {
            if (globalSettings == null)
            {
                throw new ArgumentNullException("globalSettings");
            }
            // An empty name or URI is reported as ArgumentNullException, the same as null, not as
            // ArgumentException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            if (string.IsNullOrEmpty(primaryUri))
            {
                throw new ArgumentNullException("primaryUri");
            }

            _globalSettings = globalSettings;
            _name = name;
            _primaryUri = primaryUri;
        }

        /// <summary>
        /// Gets the result of action execution.
        /// </summary>
        public string Result
        {
            get; private set;
        }

        /// <summary>
        /// Executes the action
        /// </summary>
        /// <param name="runspace">The PowerShell instance the script is perfomed with</param>
        /// <param name="openApiTools">The openApi instance the script is perfomed with</param>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (runspace == null)
            {
                throw new System.ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            Script script = new Script(PSScriptNames.CheckRgPrimaryUri);

            script.RunspaceInput.Add(PSParamNames.PoolFQDN, _globalSettings.PoolFqdn);
            script.RunspaceInput.Add(PSParamNames.PreferredDomainController, _globalSettings.PreferredDomainController);
            script.RunspaceInput.Add(PSParamNames.Name, _name);
            script.RunspaceInput.Add(PSParamNames.PrimaryURI, _primaryUri);

            runspace.ExecuteScript(script);

            // No output means the URI could not be checked. This throws ApplicationException
            // rather than leaving Result null.
            if (script.Result == null || script.Result.Count < 1)
            {
                throw new ApplicationException(LocalizableMessages.CallGroupUriCannotValidate);
            }

            // Only the first output object is used, converted with ToString; any further items are
            // ignored.
            Result = script.Result[0].ToString();
        }
    }
}
