/*
 * Holds the server, login and password used to open a Lync PowerShell connection.
 * ExtractConnectionInfo builds it from global settings, mapping the pool FQDN to Server and the
 * Lync system administrator credentials to Login and Password.
 */
using System;
using Elratix.Lync.Common.Interfaces;

namespace Elratix.Lync.Common.PowerShell
{
  internal class LyncPowerShellConnectionInfo
  {
    private string _server;
    private string _login;
    private string _password;

    public string Server
    {
      get { return _server; }
      set { _server = value; }
    }

    public string Login
    {
      get { return _login; }
      set { _login = value; }
    }

    public string Password
    {
      get { return _password; }
      set { _password = value; }
    }

    public static LyncPowerShellConnectionInfo ExtractConnectionInfo(IBaseGlobalSettings globalSettings)
    {
      // Only the settings object itself is checked; its values are copied as they are, even if
      // they are empty.
      if (globalSettings == null)
        throw new ArgumentNullException("globalSettings");

      return new LyncPowerShellConnectionInfo()
      {
        Server = globalSettings.PoolFqdn,
        Login = globalSettings.LyncSystemAdministratorUserName,
        Password = globalSettings.LyncSystemAdministratorPassword
      };
    }
  }
}
