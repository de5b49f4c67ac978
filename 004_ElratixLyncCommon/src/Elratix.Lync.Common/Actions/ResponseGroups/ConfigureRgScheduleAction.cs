/*
 * Creates or updates a response group business-hours schedule through the ConfigureSchedule
 * script. A new schedule passes the response group service identity, and an existing one passes
 * its own identity. Both send a name built from the schedule name and subscription id, along with
 * the description and business days. When creating, the script's first output, as a string,
 * becomes Result.
 */
using System;
using System.Linq;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;
using Elratix.Lync.Common.Services.ResponseGroups;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    /// <summary>
    /// The configure response group business hours action.
    /// </summary>
    public sealed class ConfigureRgScheduleAction : IAction
    {
        private readonly string _rgsIdentity;
        private readonly IRgSchedule _schedule;
        private readonly bool _isNew;

        /// <summary>
        /// Passing isNew true here sends a null RgsIdentity, because only the other constructor
        /// fills it.
        /// </summary>
        public ConfigureRgScheduleAction(IRgSchedule schedule, bool isNew = false)
        {
            if (schedule == null)
            {
                throw new ArgumentNullException("schedule");
            }

            _schedule = schedule;
            _isNew = isNew;
        }

        /// <summary>
        /// Sets isNew to true through the first constructor, then requires a non-empty service
        /// identity.
        /// </summary>
        public ConfigureRgScheduleAction(IRgSchedule schedule, string rgsIdentity)
            : this(schedule, true)
        {
            if (string.IsNullOrEmpty(rgsIdentity))
            {
                throw new ArgumentNullException("rgsIdentity", "The response group service identity is not specified");
            }

            _rgsIdentity = rgsIdentity;
        }

        /// <summary>
        /// Gets the result of action execution.
        /// </summary>
        public string Result
        {
            // Remains null for updates and until a create succeeds.
            get; private set;
        }

        private string ConfiguredScheduleName
        {
            // For schedule "Office" in subscription 5 this gives "Office (5)", the same format the
            // queue action uses for its name.
            get
            {
                return string.Format("{0} ({1})", _schedule.Name, _schedule.SubscriptionId);
            }
        }

        /// <summary>
        /// Executes the action.
        /// </summary>
        /// <param name="runspace">The PowerShell instance the script is perfomed with</param>
        /// <param name="openApiTools">The openApi instance the script is perfomed with</param>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            Script script = new Script(PSScriptNames.ConfigureSchedule);

            script.RunspaceInput.Add(PSParamNames.IsNew, _isNew);

            if (_isNew)
            {
                script.RunspaceInput.Add(PSParamNames.RgsIdentity, _rgsIdentity);
            }
            else
            {
                script.RunspaceInput.Add(PSParamNames.RgsScheduleId, _schedule.Identity);
            }

            script.RunspaceInput.Add(PSParamNames.Name, ConfiguredScheduleName);
            script.RunspaceInput.Add(PSParamNames.Description, _schedule.Description);
            script.RunspaceInput.Add(PSParamNames.RgsBusinessDays, _schedule.Days);

            runspace.ExecuteScript(script);

            if (_isNew)
            {
                // A create with no output throws ApplicationException; updates never inspect the
                // script result.
                if (script.Result == null || script.Result.Count < 1)
                {
                    throw new ApplicationException(LocalizableMessages.CallGroupBhUnknownId);
                }

                // Only the first output item is kept; any further items are ignored.
                Result = script.Result[0].ToString();
            }
        }
    }
}
