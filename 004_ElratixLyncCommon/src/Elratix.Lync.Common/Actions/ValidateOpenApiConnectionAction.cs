/*
 * Tests the XML-RPC connection to the POA Public API through the supplied tools and reports any
 * exception as a validation error; the runspace argument is not used.
 */
using System;
using Elratix.Lync.Common.Interfaces;

namespace Elratix.Lync.Common.Actions
{
  public class ValidateOpenApiConnectionAction : IValidationAction
  {
    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools, CollectedValidationResult collectedResult)
    {
      if (openApiTools == null)
      {
        throw new ArgumentNullException("openApiTools");
      }

      try
      {
        openApiTools.TestXmlRpc();
      }
      catch (Exception ex)
      {
        Logger.Instance.Error(string.Format("Cannot connect to POA Public API. Reason: {0}", ex.Message), ex);
        // Every failure is logged with its exception. It then goes into the collected result if
        // one is given; otherwise it is rethrown as an ApplicationException that carries only the
        // original message text.
        if (collectedResult != null)
        {
          collectedResult.AddError(string.Format("Cannot connect to POA Public API. Reason: {0}", ex.Message));
        }
        else
        {
          throw new ApplicationException(string.Format("Cannot connect to POA Public API. Reason: {0}", ex.Message));
        }
      }
    }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      Execute(runspace, openApiTools, null);
    }
  }
}
