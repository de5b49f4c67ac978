/*
 * Describes one PowerShell script run: its name, named input parameters, modules to import, and a
 * settable Result list that the actions read after running the script. BoolScript adds error
 * details for scripts that answer with a boolean. Its ValidateResult turns anything other than a
 * leading true into an error message, which is either collected or thrown. Callers fill the
 * inputs, hand the script to the runspace, then read Result or call ValidateResult.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;

namespace Elratix.Lync.Common.PowerShell
{
  internal class Script : IScript
  {
    private string _scriptName;
    private readonly Dictionary<string, object> _runspaceInput = new Dictionary<string, object>();
    private readonly List<string> _importModules = new List<string>();
    private ArrayList _result;

    public Script(string scriptName)
    {
      // The property setter rejects a null or empty name, so construction fails with
      // ArgumentException.
      ScriptName = scriptName;
    }

    public Script(string scriptName, Dictionary<string, object> input)
    {
      ScriptName = scriptName;
      // The name is checked first, so an empty name with null input reports the name problem.
      if (input == null)
      {
        throw new ArgumentNullException("input");
      }
      // The caller's dictionary is used directly, not copied, so later changes on either side are
      // shared.
      _runspaceInput = input;
    }

    public Dictionary<string, object> RunspaceInput
    {
      get { return _runspaceInput; }
    }

    public string ScriptName
    {
      get
      {
        return _scriptName;
      }
      set
      {
        if (string.IsNullOrEmpty(value))
        {
          throw new ArgumentException("ScriptName can't be null or empty string.");
        }
        _scriptName = value;
      }
    }

    public List<string> ImportModules
    {
      get { return _importModules; }
    }

    public ArrayList Result
    {
      get { return _result; }
      set { _result = value; }
    }
  }

  internal sealed class BoolScript : Script 
  {
    private string _settingName;
    private string _errorId;
    private ArrayList _errorContext = new ArrayList();

    public BoolScript(string scriptName) : base(scriptName)
    {
    }

    public string SettingName
    {
      get { return _settingName; }
      set { _settingName = value; }
    }

    public string ErrorId
    {
      get { return _errorId; }
      set { _errorId = value; }
    }

    public ArrayList ErrorContext
    {
      get { return _errorContext; }
    }

    public string ErrorMessage { get; set; }

    public bool ValidateResult(CollectedValidationResult collectedResult = null)
    {
      // Fails unless the first item is the boolean true; for example, [true, false] passes, while
      // [false] or ["true"] fails.
      if (Result == null || Result.Count < 1 || !(Result[0] is bool) || (bool) Result[0] == false)
      {
        if (String.IsNullOrEmpty(ErrorMessage))
        {
          // With no message, one is built from the ids, e.g. ErrorId X, SettingName Y and context
          // [a, b] give "ErrorId: X; SettingName: Y; ErrorContext: a;b".
          ErrorMessage = "ErrorId: " + ErrorId;
          if (!string.IsNullOrEmpty(SettingName))
          {
            ErrorMessage += "; SettingName: " + SettingName;
          }

          if (_errorContext.Count > 0)
          {
            // ToArray(typeof(string)) throws InvalidCastException if any context item is not a
            // string.
            ErrorMessage += "; ErrorContext: " + String.Join(";", (string[])ErrorContext.ToArray(typeof(string)));
          }
        }
        else if (ErrorContext.Count > 0)
        {
          // Context items fill the message placeholders. Overwriting ErrorMessage and clearing the
          // context means a second failing call reuses the already formatted text.
          ErrorMessage = String.Format(ErrorMessage, ErrorContext.ToArray());
          ErrorContext.Clear();
        }
        // Returns false only when the error was collected; without a collected result, the failure
        // throws.
        if (collectedResult != null)
        {
          collectedResult.AddError(ErrorMessage);
        }
        else
        {
          throw new ApplicationException(ErrorMessage);
        }
        return false;
      }
      return true;
    }
  }
}
