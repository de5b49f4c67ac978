/*
 * Sets a response group workflow's line URI, and its display name when a number is present,
 * through the ConfigureRgPhoneNumber script keyed by the workflow settings identity. With an empty
 * phone number only an empty LineURI is sent, and no Name is added.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    /// <summary>
    /// The conigure response group name and phone number action.
    /// </summary>
    public class ConfigureRgNameAndPhoneNumberAction : IAction
    {
        private readonly IRgWorkflow _workflow;
        private readonly IPhoneNumber _phoneNumber;

        public ConfigureRgNameAndPhoneNumberAction(IRgWorkflow workflow, IPhoneNumber phoneNumber)
        {
            if (workflow == null)
            {
                throw new ArgumentNullException("workflow");
            }

            if (phoneNumber == null)
            {
                throw new ArgumentNullException("phoneNumber");
            }

            _workflow = workflow;
            _phoneNumber = phoneNumber;
        }

        /// <summary>
        /// Appends the number to the name. For workflow "Sales" and line URI "TEL:+15551234",
        /// ToLower gives "tel:+15551234", the prefix is stripped, and the result is "Sales
        /// (+15551234)". An empty number leaves just the workflow name.
        /// </summary>
        private string ConfiguredWorkflowName
        {
            get { return _phoneNumber.IsNotEmpty ? string.Format("{0} ({1})", _workflow.Name, _phoneNumber.LineUri.ToLower().Replace("tel:", string.Empty)) : _workflow.Name; }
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

            Script script = new Script(PSScriptNames.ConfigureRgPhoneNumber);

            script.RunspaceInput.Add(PSParamNames.Identity, _workflow.WorkflowSettings.Identity);

            if (_phoneNumber != null && _phoneNumber.IsNotEmpty)
            {
                script.RunspaceInput.Add(PSParamNames.Name, ConfiguredWorkflowName);
                script.RunspaceInput.Add(PSParamNames.LineURI, _phoneNumber.LineUri);
            }
            else
            {
                // An explicit empty string is sent for LineURI instead of leaving the parameter
                // out.
                script.RunspaceInput.Add(PSParamNames.LineURI, string.Empty);
            }

            runspace.ExecuteScript(script);
        }
    }
}
