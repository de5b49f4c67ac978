/*
 * Asks a PowerShell script, run through the supplied runspace, whether a user has voice mail,
 * passing the login as the UPN parameter along with a preferred domain controller, and stores the
 * answer in HasVoiceMail. Both inputs are required at construction.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
  public sealed class ValidateUserVoiceMailExistenceAction : IAction
  {
    private readonly string _login;
    private readonly string _preferredDc;

    public ValidateUserVoiceMailExistenceAction(string login, string preferredDc)
    {
      if (string.IsNullOrEmpty(login))
      {
        throw new ArgumentNullException("login");
      }

      if (string.IsNullOrEmpty(preferredDc))
      {
        throw new ArgumentNullException("preferredDc");
      }

      _login = login;
      _preferredDc = preferredDc;
    }

    #region IValidationAction Members

    /// <summary>
    /// Null before Execute runs; afterwards true or false.
    /// </summary>
    public bool? HasVoiceMail
    {
      get;
      private set;
    }

    /// <summary>
    /// Validates existence of a voice mail for the user.
    /// </summary>
    /// <param name="runspace">The wrapped PowerShell runspace.</param>
    /// <param name="openApiTools">The OpenAPI tools object wrapping POA PublicAPI calls.</param>
    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      if (runspace == null)
      {
        throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
      }

      Script script = new Script(PSScriptNames.IsUserHasVoiceMail);
      script.RunspaceInput.Add(PSParamNames.Upn, _login);
      script.RunspaceInput.Add(PSParamNames.PreferredDomainController, _preferredDc);

      runspace.ExecuteScript(script);
      // A null, empty or non-boolean result is read as false, so an empty answer cannot be told
      // apart from a user without voice mail.
      HasVoiceMail = script.Result != null && script.Result.Count >= 1 && script.Result[0] is bool && (bool)script.Result[0];
    }

    #endregion
  }
}
