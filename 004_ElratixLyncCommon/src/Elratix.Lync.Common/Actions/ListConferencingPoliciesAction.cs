/*
 * Runs the list-conferencing-policies script and exposes its first output object as a list of
 * policy names in Result. The openApiTools argument is not used.
 */
using System;
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;

namespace Elratix.Lync.Common.Actions
{
    /// <summary>
    /// Retrieves the available conferencing policies in the system.
    /// </summary>
    public class ListConferencingPoliciesAction: IAction
    {
        public IList<string> Result
        {
            get; private set;
        }

        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace");
            }

            Script script = new Script(PSScriptNames.ListConferencingPolicies);

            runspace.ExecuteScript(script);

            // A null or empty script result is treated as a failed listing and raises
            // ApplicationException with a localized message.
            if (script.Result == null || script.Result.Count < 1)
            {
                throw new ApplicationException(LocalizableMessages.ConferencingPolicyCannotList);
            }

            // If the first output item is not an IList<string>, Result becomes an empty list
            // rather than null.
            Result = script.Result[0] as IList<string> ?? new List<string>();
        }
    }
}
