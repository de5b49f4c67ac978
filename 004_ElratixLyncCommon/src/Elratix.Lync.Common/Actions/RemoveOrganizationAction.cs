/*
 * Removes an organization by running the RemoveOrganization script with the organization's Id as
 * the Identity parameter, after importing the LyncUtils module. Unlike most actions here, the
 * parameters go through the Script constructor rather than RunspaceInput.
 */
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;

namespace Elratix.Lync.Common.Actions
{
    public class RemoveOrganizationAction : IAction
    {
        private IOrganization _organization;

        public RemoveOrganizationAction(IOrganization org)
        {
            _organization = org;
        }

        #region IAction Members

        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            var parameters = new Dictionary<string, object>()
            {
                {PSParamNames.Identity, _organization.Id},
            };

            Script script = new Script(PSScriptNames.RemoveOrganization, parameters);
            script.ImportModules.Add(PSModuleNames.LyncUtils);

            runspace.ExecuteScript(script);
        }

        #endregion
    }
}
