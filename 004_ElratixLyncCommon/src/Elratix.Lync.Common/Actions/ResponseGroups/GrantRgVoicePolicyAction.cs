/*
 * Assigns a voice policy to a response group SIP address by running the GrantRgVoicePolicy script.
 * The SIP address is sent as the primary URI, together with the pool FQDN, the preferred domain
 * controller and the policy name.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Services.ResponseGroups;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    /// <summary>
    /// The grant response group voice policy action
    /// </summary>
    public sealed class GrantRgVoicePolicyAction : IAction
    {
        private readonly IBaseGlobalSettings _globalSettings;
        private readonly string _sipAddress;
        private readonly string _voicePolicy;

        /// <summary>
        /// The SIP address and settings must be non-null. An empty SIP address and a null or empty
        /// policy name are still accepted and passed through.
        /// </summary>
        public GrantRgVoicePolicyAction(string voicePolicy, string sipAddress, IBaseGlobalSettings globalSettings)
        {
            if (sipAddress == null)
            {
                throw new ArgumentNullException("sipAddress");
            }

            if (globalSettings == null)
            {
                throw new ArgumentNullException("globalSettings");
            }

            _voicePolicy = voicePolicy;
            _globalSettings = globalSettings;
            _sipAddress = sipAddress;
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

            var script = new Script(PSScriptNames.GrantRgVoicePolicy);

            // The SIP address goes under the PrimaryURI parameter, the same parameter name the URI
            // check action uses.
            script.RunspaceInput.Add(PSParamNames.PrimaryURI, _sipAddress);
            // Pool and domain controller values are read from the settings each time Execute runs,
            // not captured in the constructor.
            script.RunspaceInput.Add(PSParamNames.PoolFQDN, _globalSettings.PoolFqdn);
            script.RunspaceInput.Add(PSParamNames.PreferredDomainController, _globalSettings.PreferredDomainController);
            script.RunspaceInput.Add(PSParamNames.VoicePolicyName, _voicePolicy);

            runspace.ExecuteScript(script);
        }
    }
}
