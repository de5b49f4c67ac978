namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    using System;
    using System.Collections;
    using System.Text.RegularExpressions;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.Interfaces.ResponseGroups;
    using Elratix.Lync.Common.PowerShell;
    using Elratix.Lync.Common.Resources;

    /// <summary>
    ///     The configure rg workflow action.
    /// </summary>
    public sealed class ConfigureRgWorkflowAction : IAction
    {
        #region Fields

        /// <summary>
        ///     The _rgs identity.
        /// </summary>
        private readonly string _rgsIdentity;

        /// <summary>
        ///     The _workflow.
        /// </summary>
        private readonly IRgWorkflow _workflow;

        /// <summary>
        ///     The _is new.
        /// </summary>
        private readonly bool _isNew;

        /// <summary>
        ///     The _phone number.
        /// </summary>
        private readonly IPhoneNumber _phoneNumber;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ConfigureRgWorkflowAction" /> class.
        ///     Used to create/update a workflow action.
        /// </summary>
        /// <param name="workflow">
        ///     The workflow.
        /// </param>
        /// <param name="phoneNumber">
        ///     The phone number.
        /// </param>
        /// <param name="isNew">
        ///     The is new.
        /// </param>
        public ConfigureRgWorkflowAction(IRgWorkflow workflow, IPhoneNumber phoneNumber, bool isNew = false)
        {
            if (workflow == null)
            {
                throw new ArgumentNullException("workflow");
            }

            if (phoneNumber == null)
            {
                throw new ArgumentNullException("phoneNumber");
            }

            this._workflow = workflow;
            this._isNew = isNew;
            this._phoneNumber = phoneNumber;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ConfigureRgWorkflowAction" /> class.
        ///     Used to create a workflow action.
        /// </summary>
        /// <param name="workflow">
        ///     The workflow.
        /// </param>
        /// <param name="phoneNumber">
        ///     The phone Number.
        /// </param>
        /// <param name="rgsIdentity">
        ///     The rgs identity.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="rgsIdentity" /> is not specified.
        /// </exception>
        public ConfigureRgWorkflowAction(IRgWorkflow workflow, IPhoneNumber phoneNumber, string rgsIdentity)
            : this(workflow, phoneNumber, true)
        {
            // The chained constructor has already checked workflow and phoneNumber and set _isNew
            // to true before this check runs.
            if (string.IsNullOrEmpty(rgsIdentity))
            {
                throw new ArgumentNullException("rgsIdentity", "The response group service identity is not specified");
            }

            this._rgsIdentity = rgsIdentity;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets the result.
        /// </summary>
        public ConfigureWorkflowResult Result { get; private set; }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets the configured workflow name.
        /// </summary>
        private string ConfiguredWorkflowName
        {
            get
            {
                // With a phone number, only its digits are appended. Example: name "Sales" and
                // LineUri "tel:+15551234" give "Sales (+15551234)". With an empty number the plain
                // workflow name is used.
                return this._phoneNumber.IsNotEmpty
                           ? GetUniqueName(
                               this._workflow.Name, 
                               Regex.Replace(this._phoneNumber.LineUri, @"[^\d]", string.Empty))
                           : this._workflow.Name;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The get unique name.
        /// </summary>
        /// <param name="rgName">
        /// The rg name.
        /// </param>
        /// <param name="phoneNumber">
        /// The phone number.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string GetUniqueName(string rgName, string phoneNumber)
        {
            // Inputs are not checked, and a null argument formats as an empty string. Example:
            // ("Sales", "15551234") gives "Sales (+15551234)".
            return string.Format("{0} (+{1})", rgName, phoneNumber);
        }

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
        /// <exception cref="ApplicationException">
        /// Can not retrieve identity of created workflow.
        /// </exception>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            var script = new Script(PSScriptNames.ConfigureWorkflow);
            script.RunspaceInput.Add(PSParamNames.IsNew, this._isNew);

            // A new workflow is created under the service identity, while an existing one is
            // addressed by its own workflow identity.
            if (this._isNew)
            {
                script.RunspaceInput.Add(PSParamNames.RgsIdentity, this._rgsIdentity);
            }
            else
            {
                script.RunspaceInput.Add(PSParamNames.Identity, this._workflow.WorkflowSettings.Identity);
            }

            script.RunspaceInput.Add(PSParamNames.Name, this.ConfiguredWorkflowName);
            script.RunspaceInput.Add(PSParamNames.Description, this._workflow.Description);
            script.RunspaceInput.Add(PSParamNames.PrimaryURI, this._workflow.WorkflowSettings.PrimaryUri);
            script.RunspaceInput.Add(PSParamNames.RgsAgentAnonymity, this._workflow.WorkflowSettings.AgentAnonymity);
            // The line URI is sent even when the phone number is empty; only the name depends on
            // IsNotEmpty.
            script.RunspaceInput.Add(PSParamNames.LineURI, this._phoneNumber.LineUri);
            script.RunspaceInput.Add(PSParamNames.Language, this._workflow.WorkflowSettings.Language);
            script.RunspaceInput.Add(PSParamNames.TimeZone, this._workflow.WorkflowSettings.TimeZone);

            // Optional inputs are added only when set. An empty music-on-hold or schedule id
            // counts as absent, while the welcome message is checked only for null.
            if (!string.IsNullOrEmpty(this._workflow.WorkflowSettings.MusicOnHoldXmlElement))
            {
                script.RunspaceInput.Add(PSParamNames.RgsMusicOnHold, this._workflow.WorkflowSettings.MusicOnHoldXmlElement);
            }

            if (this._workflow.WorkflowSettings.WelcomeMessage != null)
            {
                script.RunspaceInput.Add(PSParamNames.RgsWelcomeMessage, this._workflow.WorkflowSettings.WelcomeMessage);
            }

            if (!string.IsNullOrEmpty(this._workflow.ScheduleId))
            {
                script.RunspaceInput.Add(PSParamNames.RgsScheduleId, this._workflow.ScheduleId);
            }

            // The type is sent by its enum name, such as "QueueCall" or "Ivr".
            script.RunspaceInput.Add(PSParamNames.RgsWorkflowType, this._workflow.WorkflowType.ToString());

            switch (this._workflow.WorkflowType)
            {
                case RgWorkflowType.QueueCall:
                    script.RunspaceInput.Add(PSParamNames.RgsQueueId, this._workflow.QueueId);
                    break;
                case RgWorkflowType.Ivr:
                    script.RunspaceInput.Add(PSParamNames.RgsMenu, this._workflow.Menu);
                    break;
                default:
                    // Any other workflow type throws here, before the script is run.
                    throw new ArgumentOutOfRangeException();
            }

            runspace.ExecuteScript(script);

            // The first result item must be the workflow identity. If there is no result, this
            // throws and Result is left unset.
            if (script.Result == null || script.Result.Count < 1)
            {
                throw new ApplicationException(LocalizableMessages.CallGroupUnknownWorkflowId);
            }

            // A second item, when it is a dictionary, is the audio file name to id map. Otherwise
            // the map is null, and items after the second are ignored.
            this.Result = new ConfigureWorkflowResult(
                script.Result[0].ToString(), script.Result.Count > 1 ? script.Result[1] as IDictionary : null);
        }

        #endregion
    }

    /// <summary>
    /// The config workflow result.
    /// </summary>
    public class ConfigureWorkflowResult
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigureWorkflowResult"/> class.
        /// </summary>
        /// <param name="workflowIdentity">
        /// The workflow identity.
        /// </param>
        /// <param name="idMap">
        /// The audio file id map.
        /// </param>
        public ConfigureWorkflowResult(string workflowIdentity, IDictionary idMap)
        {
            // idMap may be null when the script returned no map.
            this.WorkflowIdentity = workflowIdentity;
            this.AudioFileIdMap = idMap;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the workflow identity.
        /// </summary>
        public string WorkflowIdentity { get; private set; }

        /// <summary>
        /// Gets the file name => file id mapping.
        /// </summary>
        public IDictionary AudioFileIdMap { get; private set; }

        #endregion
    }
}
