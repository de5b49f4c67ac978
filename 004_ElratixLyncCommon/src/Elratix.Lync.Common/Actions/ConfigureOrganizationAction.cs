/*
 * Runs the organization configuration script for one organization, passing its id, a user list,
 * the preferred domain controller, the photos-from-AD-only flag and whether the organization is
 * being created.
 */
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
    public class ConfigureOrganizationAction : IAction
    {
        IOrganization _organization;
        IGlobalSettings _globals;
        IEnumerable<string> _users;
        bool _create;

        public ConfigureOrganizationAction(IGlobalSettings globals, IOrganization org, bool create, IEnumerable<string> users = null)
        {
            _create = create;
            _globals = globals;
            _organization = org;
            // A missing user list becomes an empty list, so the script always receives a
            // collection rather than null.
            _users = users ?? new List<string>();
        }

        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            // The same script is called whether or not the organization is being created; only
            // CreateFlag differs.
            var rInput = new Dictionary<string, object> {
					{PSParamNames.Identity, _organization.Id},
					{PSParamNames.Users, _users},
          {PSParamNames.PreferredDomainController, _globals.PreferredDomainController},
          {PSParamNames.EnablePhotosFromADOnly, _organization.EnablePhotosFromADOnly},
                    {PSParamNames.CreateFlag, _create}
				};
            var script = new Script(PSScriptNames.ConfigureOrganization, rInput);
            script.ImportModules.Add(PSModuleNames.LyncUtils);

            runspace.ExecuteScript(script);
        }

    }
}
