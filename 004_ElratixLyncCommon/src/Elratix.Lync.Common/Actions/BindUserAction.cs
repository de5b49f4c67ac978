/*
 * Adds a binding between a user login and a named service in a subscription through the OpenAPI
 * client, using the Windows domain from the global settings; the runspace is not used.
 */
using Elratix.Lync.Common.Interfaces;
using System;

namespace Elratix.Lync.Common.Actions
{
  public sealed class BindUserAction : IAction
  {
    private readonly IGlobalSettings _global;
    private readonly string _userLogin;
    private readonly string _serviceName;
    private readonly int _subscriptionId;

    public BindUserAction(IGlobalSettings global, string login, string serviceName, int subscriptionId)
    {
      _global = global;
      _userLogin = login;
      _serviceName = serviceName;
      _subscriptionId = subscriptionId;
    }

    /// <summary>
    /// Holds the boolean returned by AddUserBinding; false until Execute has run.
    /// </summary>
    public bool Result { get; private set; }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      if (openApiTools == null)
      {
        throw new System.ArgumentNullException("openApiTools");
      }

      Result = openApiTools.AddUserBinding(_userLogin, _serviceName, _global.WindowsDomain, _subscriptionId);
    }
  }
}
