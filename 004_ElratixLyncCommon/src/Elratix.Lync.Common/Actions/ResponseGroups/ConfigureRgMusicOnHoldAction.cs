using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    /// <summary>
    /// The configure response group music on hold action.
    /// </summary>
    public sealed class ConfigureRgMusicOnHoldAction : IAction
    {
        private string _workflowId;
        private string _musicOnHold;

        /// <summary>
        /// The workflow id is required. The music on hold file may be null or empty.
        /// </summary>
        public ConfigureRgMusicOnHoldAction(string workflowId, string musicOnHold)
        {
            if (string.IsNullOrEmpty(workflowId))
            {
                throw new ArgumentNullException("workflowId");
            }

            _workflowId = workflowId;
            _musicOnHold = musicOnHold;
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

            Script script = new Script(PSScriptNames.ConfigureRgMusicOnHold);

            script.RunspaceInput.Add(PSParamNames.Identity, _workflowId);
            // An empty or null file name is passed through unchanged.
            script.RunspaceInput.Add(PSParamNames.RgAudioFile, _musicOnHold);

            runspace.ExecuteScript(script);

            // With no audio file, getting no output is an accepted outcome and Result stays null.
            // With a file, no output means the id was not recognised.
            if (script.Result == null || script.Result.Count < 1)
            {
                if (string.IsNullOrEmpty(_musicOnHold))
                {
                    return;
                }

                throw new ApplicationException(LocalizableMessages.CallGroupMusicOnHoldUnknownId);
            }

            // Result is the first output item as text.
            Result = script.Result[0].ToString();
        }
    }
}
