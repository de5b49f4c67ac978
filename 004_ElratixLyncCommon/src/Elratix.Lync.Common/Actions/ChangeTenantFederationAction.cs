/*
 * Runs the tenant federation script for a set of users, switching federation on or off, and
 * reports whether the script confirmed success.
 */
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using System;
using System.Collections.Generic;

namespace Elratix.Lync.Common.Actions
{
  public class ChangeTenantFederationAction : IAction
  {
    private readonly string _preferredDomainController;
    private readonly IEnumerable<string> _users;
    private readonly bool _enableFederation;
    private readonly IFederatedDomains _federatedDomains;

    public ChangeTenantFederationAction(string preferredDomainController, IEnumerable<string> users, bool enableFederation, IFederatedDomains federatedDomains)
    {
      // Federated domains are required only when federation is being enabled; disabling accepts
      // null.
      if (enableFederation && federatedDomains == null)
      {
        throw new ArgumentNullException("federatedDomains");
      }

      _preferredDomainController = preferredDomainController;
      _users = users;
      _enableFederation = enableFederation;
      _federatedDomains = federatedDomains;
    }

    public bool Result { get; private set; }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      if (runspace == null)
      {
        throw new ArgumentNullException("runspace");
      }

      // A null user list skips the script and leaves Result false.
      if (_users == null)
      {
        return;
      }

      var rInput = new Dictionary<string, object> {
        {PSParamNames.Users, _users},
        {PSParamNames.EnableFederation, _enableFederation},
        {PSParamNames.PreferredDomainController, _preferredDomainController},
      };

      // The federated domains parameter is sent only when enabling, so a disable call never
      // carries a domain list.
      if (_enableFederation)
      {
        rInput.Add(PSParamNames.FederatedDomains, _federatedDomains);
      }

      var script = new Script(PSScriptNames.ChangeTenantFederation, rInput);
      script.ImportModules.Add(PSModuleNames.LyncUtils);
      runspace.ExecuteScript(script);

      // Result is true only when the first output item is the boolean true; empty output, a string
      // "True" or false all give false.
      Result = script.Result != null && script.Result.Count >= 1 && script.Result[0] is bool && (bool)script.Result[0];
    }
  }
}
