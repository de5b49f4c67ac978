/*
 * Looks up account names for a set of logins in one script run against the given preferred domain
 * controller, and exposes the answer as a dictionary.
 */
using System;
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
  public class GetSamAccountNameAction : IAction
  {
    /// <summary>
    /// Both arguments are checked up front: a null login list or a null or empty controller name
    /// throws ArgumentNullException.
    /// </summary>
    public GetSamAccountNameAction(IEnumerable<string> logins, string preferredDC)
    {
      if (logins == null)
      {
        throw new ArgumentNullException("logins");
      }
      if (string.IsNullOrEmpty(preferredDC))
      {
        throw new ArgumentNullException("preferredDC", "Preferred domain controller can't be null");
      }
      Logins = logins;
      PreferredDomainController = preferredDC;
    }

    public IEnumerable<string> Logins { get; private set; }

    public string PreferredDomainController { get; private set; }
    public IDictionary<string, string> Result { get; private set; }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      if (runspace == null)
      {
        throw new ArgumentNullException("runspace");
      }

      var rInput = new Dictionary<string, object> {
        {PSParamNames.Users, Logins},
        {PSParamNames.PreferredDomainController, PreferredDomainController},
       };

      var script = new Script(PSScriptNames.GetSamAccountName, rInput);

      runspace.ExecuteScript(script);

      // Only the first output item is used; if it is not a string-to-string dictionary, Result
      // becomes an empty dictionary instead of null.
      Result = script.Result[0] as IDictionary<string, string> ?? new Dictionary<string, string>();
    }
  }
}
