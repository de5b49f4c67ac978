/*
 * Asks a PowerShell validation script, run through the supplied runspace, whether a response group
 * service identity is valid, and stores the answer in IsValid.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
  public class ValidateRgsIdentityAction : IAction
  {
    private readonly string _rgsIdentity;

    public ValidateRgsIdentityAction(string rgsIdentity)
    {
      if (string.IsNullOrEmpty(rgsIdentity))
      {
        throw new ArgumentNullException("rgsIdentity", "The response group service identity is not specified");
      }

      _rgsIdentity = rgsIdentity;
    }

    /// <summary>
    /// Null until Execute runs; afterwards true or false.
    /// </summary>
    public bool? IsValid { get; private set; }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      if (runspace == null)
      {
        throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
      }

      Script script = new Script(PSScriptNames.ValidateRgsIdentity);
      script.RunspaceInput.Add(PSParamNames.RgsIdentity, _rgsIdentity);
      runspace.ExecuteScript(script);
      // Only a first result item that is the boolean true counts as valid; a null, empty or
      // non-boolean result yields false rather than an error.
      IsValid = script.Result != null && script.Result.Count >= 1 && script.Result[0] is bool && (bool) script.Result[0];
    }
  }
}
