/*
 * Checks each response group name against a response group service identity by running one
 * PowerShell validation script per name through the supplied runspace. The names the script
 * accepts are exposed as ValidNames. Inputs are fixed by the constructor, ValidNames stays null
 * until Execute runs, and each call replaces the list.
 */
using System;
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
  public class ValidateRgNamesAction : IAction
  {
    private readonly string _rgsIdentity;
    private readonly string[] _rgNames;

    public ValidateRgNamesAction(string[] rgNames, string rgsIdentity)
    {
      if (rgNames == null)
      {
        throw new ArgumentNullException("rgNames", "The response group names are not specified");
      }

      if (string.IsNullOrEmpty(rgsIdentity))
      {
        throw new ArgumentNullException("rgsIdentity", "The response group service identity is not specified");
      }

      _rgNames = rgNames;
      _rgsIdentity = rgsIdentity;
    }

    public ICollection<string> ValidNames { get; private set; }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      if (runspace == null)
      {
        throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
      }

      // The constructor already rejects null, so only an empty array reaches this branch, and
      // ValidNames becomes an empty list rather than staying null.
      if (_rgNames == null || _rgNames.Length < 1)
      {
        ValidNames = new List<string>();
        return;
      }

      ValidNames = new List<string>(_rgNames.Length);
      Script script;
      foreach (var name in _rgNames)
      {
        // A fresh Script for each name keeps each run's parameters and Result apart.
        script = new Script(PSScriptNames.ValidateRgName);
        script.RunspaceInput.Add(PSParamNames.RgsIdentity, _rgsIdentity);
        script.RunspaceInput.Add(PSParamNames.Name, name);

        runspace.ExecuteScript(script);
        // A name counts only when the first result item is the boolean true; for example, names
        // {a, b} where b returns false leave ValidNames = {a}.
        if (script.Result != null && script.Result.Count >= 1 && script.Result[0] is bool && (bool) script.Result[0])
        {
          ValidNames.Add(name);
        }
      }
    }
  }
}
