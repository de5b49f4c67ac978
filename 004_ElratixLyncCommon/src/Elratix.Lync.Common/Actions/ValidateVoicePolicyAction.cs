/*
 * Checks that a named voice policy is registered by running a PowerShell script with the LyncUtils
 * module imported. A false or missing answer is reported as a validation error through
 * BoolScript.ValidateResult. A null or empty policy name means there is nothing to check.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
  public class ValidateVoicePolicyAction : IValidationAction
  {
    private readonly string _policyName;

    public ValidateVoicePolicyAction(string policyName)
    {
      _policyName = policyName;
    }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools, CollectedValidationResult collectedResult)
    {
      if (runspace == null)
      {
        throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
      }

      // This return comes after the runspace check, so a null runspace still throws even when
      // there is no policy name.
      if (string.IsNullOrEmpty(_policyName))
      {
        return;
      }

      BoolScript script = new BoolScript(PSScriptNames.ValidateVoicePolicyName)
      {
        ErrorId = "LYNC_ERROR_COMMON_VOICEPOLICYDOESNOTEXIST",
        SettingName = PSParamNames.VoicePolicyName,
        ErrorMessage = "The voice policy \"{0}\" specified for the user profile is not registered in the system. Contact your provider for details."
      };

      script.RunspaceInput.Add(PSParamNames.VoicePolicyName, _policyName);
      script.ImportModules.Add(PSModuleNames.LyncUtils);
      // If validation fails, the policy name fills the {0} placeholder in ErrorMessage.
      script.ErrorContext.Add(_policyName);

      runspace.ExecuteScript(script);

      script.ValidateResult(collectedResult);
    }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      Execute(runspace, openApiTools, null);
    }
  }
}
