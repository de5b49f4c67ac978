/*
 * Gathers error messages from several checks so they can be reported together. ProcessResult
 * throws one ApplicationException that joins all messages with CRLF if any error was added.
 */
using System;
using System.Collections.Generic;

namespace Elratix.Lync.Common
{
  public sealed class CollectedValidationResult
  {
    /// <summary>
    /// Starts valid and only turns invalid; nothing resets it.
    /// </summary>
    private bool _isValid = true;
    private List<string> _foundErrors = new List<string>();

    public bool IsValid
    {
      get { return _isValid; }
    }

    public void AddError(string error)
    {
      _isValid = false;
      _foundErrors.Add(error);
    }

    public void ProcessResult()
    {
      if (!IsValid)
      {
        throw new ApplicationException(string.Join("\r\n", _foundErrors.ToArray()));
      }
    }
  }
}
