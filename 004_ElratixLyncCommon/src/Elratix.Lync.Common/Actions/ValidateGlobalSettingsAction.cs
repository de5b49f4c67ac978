/*
 * Checks the application's global settings by running one PowerShell validation script per
 * setting: pool FQDN, preferred domain controller, and uniqueness of the base meeting domain. Each
 * check builds a BoolScript with an error id and message, runs it, and lets ValidateResult either
 * add a failure to the collected result or throw. With checkOnlyBaseMeetDomain set, only the
 * meeting domain check runs. Checks run in sequence, so a thrown failure stops the later ones,
 * while a collected result lets every check report.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
  public class ValidateGlobalSettingsAction : IValidationAction
  {
    private readonly IGlobalSettings _global;
    private readonly bool _checkOnlyBaseMeetDomain;

    /// <summary>
    /// checkOnlyBaseMeetDomain defaults to false, so all three checks run unless the caller opts
    /// out.
    /// </summary>
    public ValidateGlobalSettingsAction(IGlobalSettings global, bool checkOnlyBaseMeetDomain = false)
    {
      _global = global;
      _checkOnlyBaseMeetDomain = checkOnlyBaseMeetDomain;
    }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools, CollectedValidationResult collectedResult)
    {
      if (runspace == null)
      {
        throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
      }

      if (!_checkOnlyBaseMeetDomain)
      {
        ValidatePoolFqdn(runspace, collectedResult);
        ValidatePreferredDc(runspace, collectedResult);
      }

      ValidateBaseMeetUrl(runspace, collectedResult);
    }

    /// <summary>
    /// Without a collected result, the first failing check throws an ApplicationException carrying
    /// its message.
    /// </summary>
    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      Execute(runspace, openApiTools, null);
    }

    private void ValidatePoolFqdn(IPowerShellRunspace runspace, CollectedValidationResult collectedResult)
    {
      BoolScript script = new BoolScript(PSScriptNames.ValidatePoolFqdn)
      {
        SettingName = PSParamNames.PoolFQDN,
        ErrorId = "LYNC_ERROR_COMMON_INVALIDPOOLFQDN",
        ErrorMessage = "Invalid pool FQDN in the global settings of application. Contact your provider for details."
      };

      script.RunspaceInput.Add(PSParamNames.PoolFQDN, _global.PoolFqdn);

      runspace.ExecuteScript(script);

      script.ValidateResult(collectedResult);
    }

    private void ValidatePreferredDc(IPowerShellRunspace runspace, CollectedValidationResult collectedResult)
    {
      BoolScript script = new BoolScript(PSScriptNames.ValidateDcName)
      {
        SettingName = PSParamNames.PreferredDomainController,
        ErrorId = "LYNC_ERROR_COMMON_INVALIDPREFDC",
        ErrorMessage = "Invalid preferred domain controller FQDN in the global settings of application. Contact your provider for details."
      };

      script.RunspaceInput.Add(PSParamNames.WindowsDomain, _global.WindowsDomain);
      script.RunspaceInput.Add(PSParamNames.Login, _global.LyncSystemAdministratorUserName);
      script.RunspaceInput.Add(PSParamNames.Password, _global.LyncSystemAdministratorPassword);
      // Besides the controller name, the script receives the Windows domain and the Lync
      // administrator credentials, and it runs with the LyncADUtils module imported.
      script.RunspaceInput.Add(PSParamNames.PreferredDomainController, _global.PreferredDomainController);

      script.ImportModules.Add(PSModuleNames.LyncADUtils);

      runspace.ExecuteScript(script);

      script.ValidateResult(collectedResult);
    }

    private void ValidateBaseMeetUrl(IPowerShellRunspace runspace, CollectedValidationResult collectedResult)
    {
      BoolScript script = new BoolScript(PSScriptNames.IsMeetDomainUnique)
      {
        SettingName = PSParamNames.BaseMeetDomain,
        ErrorId = "LYNC_ERROR_COMMON_MEETDOMAINISNOTUNIQUE",
        ErrorMessage = "Base conferencing domain is not configured properly. The simple URL \"https://{0}\" or \"https://{0}/Meet\" is already registered. Change this simple URL in the Lync topology or provide other conferencing domain name."
      };

      // On failure, ValidateResult formats the message with this context, so both {0} placeholders
      // are filled with the same domain name.
      script.ErrorContext.Add(_global.BaseMeetDomain);
      script.RunspaceInput.Add(PSParamNames.BaseMeetDomain, _global.BaseMeetDomain);

      runspace.ExecuteScript(script);

      script.ValidateResult(collectedResult);
    }
  }
}
