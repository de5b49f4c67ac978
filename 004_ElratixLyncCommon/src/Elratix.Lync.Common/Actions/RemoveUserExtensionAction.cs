/*
 * Removes a user's extension by running the RemoveExtension script with LyncUtils imported. The
 * Identity parameter is the organization Id and the user Id joined by a slash.
 */
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;

namespace Elratix.Lync.Common.Actions
{
    public class RemoveUserExtensionAction : IAction
    {
        private IOrganization _organization;
        private IUser _user;

        public RemoveUserExtensionAction(IOrganization organization, IUser user)
        {
            _organization = organization;
            _user = user;
        }

        #region IAction Members

        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            // For example, organization Id "42" and user Id "7" give the Identity "42/7". A null
            // organization or user fails here, because neither is checked in the constructor.
            var parameters = new Dictionary<string, object>()
            {
                {PSParamNames.Identity, string.Format("{0}/{1}", _organization.Id, _user.Id)},
            };

            Script script = new Script(PSScriptNames.RemoveExtension, parameters);
            script.ImportModules.Add(PSModuleNames.LyncUtils);

            runspace.ExecuteScript(script);
        }

        #endregion
    }
}
