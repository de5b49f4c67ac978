/*
 * Runs the default-policy initialization script once in the runspace, importing the LyncConst
 * module and passing the base meet domain as the only parameter.
 */
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
    /// <summary>
    /// Configures the polices with default values.
    /// </summary>
    public class InitializeDefaultPolicies : IAction
    {
        private readonly string _baseMeetDomain;

        /// <summary>
        /// The domain is stored without checks, so a null or empty value reaches the script
        /// unchanged.
        /// </summary>
        public InitializeDefaultPolicies(string baseMeetDomain)
        {
            _baseMeetDomain = baseMeetDomain;
        }

        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            Script script = new Script(PSScriptNames.InitializeDefaultPolicies);
            script.ImportModules.Add(PSModuleNames.LyncConst);

            script.RunspaceInput.Add(PSParamNames.BaseMeetDomain, _baseMeetDomain);

            runspace.ExecuteScript(script);
        }
    }
}
