using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
    /// <summary>
    /// The configure voice policy action
    /// </summary>
    public sealed class ConfigureVoicePolicyAction : IAction
    {
        private readonly IVoicePolicy _voicePolicy;

        /// <summary>
        /// A null policy is rejected here, so Execute can read it without checking.
        /// </summary>
        public ConfigureVoicePolicyAction(IVoicePolicy voicePolicy)
        {
            if (voicePolicy == null)
            {
                throw new ArgumentNullException("voicePolicy");
            }

            _voicePolicy = voicePolicy;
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

            var script = new Script(PSScriptNames.ConfigureVoicePolicy);

            // The policy Name goes in as Identity. Description and PstnUsages are passed exactly
            // as given.
            script.RunspaceInput.Add(PSParamNames.Identity, _voicePolicy.Name);
            script.RunspaceInput.Add(PSParamNames.Description, _voicePolicy.Description);
            script.RunspaceInput.Add(PSParamNames.PstnUsages, _voicePolicy.PstnUsages);
            
            runspace.ExecuteScript(script);
        }
    }
}
