/*
 * Runs the dial-plan synchronization script once for the given organization ids, loading the
 * LyncUtils module; the OpenAPI client is not used and nothing is returned.
 */
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
    public class SyncDialPlansAction : IAction
    {
        private IEnumerable<string> _orgIdsList;

        public SyncDialPlansAction(IEnumerable<string> orgIdsList)
        {
            // The list is stored as given and passed to the script without a null check.
            _orgIdsList = orgIdsList;
        }

        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            var rInput = new Dictionary<string, object> {
                {PSParamNames.OrganizationsList, _orgIdsList}};

            var script = new Script(PSScriptNames.SyncDialPlans, rInput);
            script.ImportModules.Add(PSModuleNames.LyncUtils);

            runspace.ExecuteScript(script);
        }
    }
}
