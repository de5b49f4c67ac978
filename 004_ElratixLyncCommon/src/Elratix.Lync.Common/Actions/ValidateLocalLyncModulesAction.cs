/*
 * Runs a PowerShell script through the supplied runspace that reports whether the Lync modules are
 * present, and turns a false or missing answer into a validation error through
 * BoolScript.ValidateResult.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
  public sealed class ValidateLocalLyncModulesAction : IValidationAction
  {
    #region IAction Members

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools, CollectedValidationResult collectedResult)
    {
      if (runspace == null)
      {
        throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
      }

      // No SettingName or ErrorContext is set, and the message has no placeholders, so it is
      // reported exactly as written.
      BoolScript script = new BoolScript(PSScriptNames.ValidateLyncModules)
      {
        ErrorId = "LYNC_ERROR_COMMON_LYNCMODULESABSENT",
        ErrorMessage = "Lync modules were not found. Make sure that the Lync Server 2013 Administrative Tool is properly deployed."
      };

      runspace.ExecuteScript(script);

      script.ValidateResult(collectedResult);
    }

    /// <summary>
    /// With no collected result, a failure throws an ApplicationException.
    /// </summary>
    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      Execute(runspace, openApiTools, null);
    }

    #endregion
  }
}
