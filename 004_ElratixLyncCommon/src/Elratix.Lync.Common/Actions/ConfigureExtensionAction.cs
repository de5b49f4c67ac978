/*
 * Runs the extension configuration script for one user, identifying them as organization id and
 * user id joined by a slash, and passing a plus-prefixed phone number along with the user's
 * extension.
 */
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using System.Collections.Generic;

namespace Elratix.Lync.Common.Actions
{
    public class ConfigureExtensionAction : IAction
    {
        IUser _user;
        IOrganization _organization;
        IPhoneNumber _phoneNumber;
        IGlobalSettings _globals;

        public ConfigureExtensionAction(IGlobalSettings globals, IOrganization organization, IUser user, IPhoneNumber phoneNumber)
        {
            _organization = organization;
            _user = user;
            _phoneNumber = phoneNumber;
            _globals = globals;
        }

        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            // For example, organization 12 and user 34 with normalized number 4951234567 give
            // identity "12/34" and phone number "+4951234567".
            var rInput = new Dictionary<string, object> {
					{PSParamNames.Identity, string.Format("{0}/{1}", _organization.Id, _user.Id)},
          {PSParamNames.PhoneNumber, string.Format("+{0}", _phoneNumber.NormalizedPhoneNumber)},
					{PSParamNames.Extension, _user.Extension}
				};

            var script = new Script(PSScriptNames.ConfigureExtension, rInput);
            script.ImportModules.Add(PSModuleNames.LyncUtils);

            runspace.ExecuteScript(script);
        }
    }
}
