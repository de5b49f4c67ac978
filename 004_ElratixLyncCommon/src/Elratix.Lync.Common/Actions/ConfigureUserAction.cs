/*
 * Configures a user's Lync profile through a PowerShell script, first resolving the user's
 * directory distinguished name through the OpenAPI client. If the script fails with a runspace
 * error, the action asks the optional login getter for a current login; when the login has changed
 * it refreshes the distinguished name and retries once, otherwise the error is rethrown. The
 * script's output names helper programs and their arguments, which are then started from the bin
 * folder under the application base directory. The assign subclass first adds the user to the
 * tenant with the same retry rule and then runs the base configuration.
 */
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using System;
using System.Collections.Generic;
using System.IO;

namespace Elratix.Lync.Common.Actions
{
  public abstract class UserProfileActionBase : IAction
  {
    readonly IGlobalSettings _global;
    readonly IUser _user;
    /// <summary>
    /// Null leaves the Enabled parameter out of the script input; true or false is passed as given.
    /// </summary>
    readonly bool? _enabled;
    readonly IOrganization _organization;
    readonly string[] _userDomains;
    public abstract bool IsCreated { get; }
    public abstract string ActionType { get; }

    protected UserProfileActionBase(IGlobalSettings global, IUser user, bool? enabled, IOrganization organization, string[] userDomains)
    {
      _global = global;
      _user = user;
      _enabled = enabled;
      _organization = organization;
      _userDomains = userDomains;
    }

    public virtual void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      Logger.Instance.Info("ConfigureLyncUser: Enabled: {0}", _enabled.HasValue ? _enabled.ToString() : "null");

      UpdateUserDistinguishedName(_user, openApiTools);
      // Domains given to the constructor take precedence; only a null array triggers the OpenAPI
      // lookup by login.
      var domains = _userDomains ?? openApiTools.GetServiceUserDomains(_user.Login);

      try
      {
        ConfigureLyncUser(runspace, _enabled, _user, domains);
      }
      catch (PowerShell.RunspaceException)
      {
        var login = _user.Login;
        UpdateUser(_user, openApiTools);
        if (!login.Equals(_user.Login, StringComparison.OrdinalIgnoreCase))
        {
          ConfigureLyncUser(runspace, _enabled, _user, domains);
        }
        else
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Optional callback returning the user's current login; when null, UpdateUser changes nothing
    /// and a failing script is rethrown.
    /// </summary>
    public UserLoginGetterHandler UserLoginGetter { get; set; }

    public RemoveSipDomainHandler RemoveSipDomain { get; set; }

    void ConfigureLyncUser(IPowerShellRunspace runspace, bool? enabled, IUser user, string[] userDomains)
    {
      Logger.Instance.Info("Configuring lync user.");
      var script = new Script(PSScriptNames.ConfigureUser);
      script.RunspaceInput.Add(PSParamNames.IsCreated, this.IsCreated);
      script.RunspaceInput.Add(PSParamNames.User, user.DistinguishedName);
      script.RunspaceInput.Add(PSParamNames.Upn, user.Login);
      script.RunspaceInput.Add(PSParamNames.SipDomain, user.UserDomain);
      script.RunspaceInput.Add(PSParamNames.OldSipDomain, user.OldUserDomain);
      script.RunspaceInput.Add(PSParamNames.PrimaryURI, "sip:" + user.Login);
      script.RunspaceInput.Add(PSParamNames.EnableFederation, _organization.EnableFederation);
      script.RunspaceInput.Add(PSParamNames.ArchiveInternalCommunications, user.ArchiveMessages);
      script.RunspaceInput.Add(PSParamNames.ConferencingPolicy, user.ConferencingPolicyName);
      script.RunspaceInput.Add(PSParamNames.Login, _global.LyncSystemAdministratorUserName);
      script.RunspaceInput.Add(PSParamNames.Password, _global.LyncSystemAdministratorPassword);
      script.RunspaceInput.Add(PSParamNames.WindowsDomain, _global.WindowsDomain);
      script.RunspaceInput.Add(PSParamNames.BaseMeetDomain, _global.BaseMeetDomain);
      script.RunspaceInput.Add(PSParamNames.PreferredDomainController, _global.PreferredDomainController);
      script.RunspaceInput.Add(PSParamNames.PoolFQDN, _global.PoolFqdn);
      script.RunspaceInput.Add(PSParamNames.DialinUrl, _global.DialinUrl);
      script.RunspaceInput.Add(PSParamNames.ActionType, ActionType);
      script.RunspaceInput.Add(PSParamNames.Domains, userDomains);
      script.RunspaceInput.Add(PSParamNames.OkIfExists, true);
      script.RunspaceInput.Add(PSParamNames.OrganizationId, _organization.Id);
      if (enabled.HasValue)
      {
        script.RunspaceInput.Add(PSParamNames.Enabled, enabled);
      }
      script.ImportModules.Add(PSModuleNames.LyncConst);
      script.ImportModules.Add(PSModuleNames.LyncUtils);
      script.ImportModules.Add(PSModuleNames.LyncADUtils);

      runspace.ExecuteScript(script);

      // The output is read as pairs, a program name string followed by an object array of its
      // arguments, so it must hold an even number of items of those types or the casts fail.
      for (var i = 0; i < script.Result.Count; i += 2)
      {
        var programName = (string)script.Result[i];
        var parameters = (object[])script.Result[i+1];
        // The third argument is masked as *** wherever the command line is logged or put into an
        // exception message.
        var password = (string)parameters[2];
        // The array fills the five format placeholders, so each argument array needs at least five
        // items; any further items are dropped.
        var strParameters = string.Format("{0} {1} {2} {3} {4}", parameters);
        Logger.Instance.Info("Call of : {0} {1}", programName, strParameters.Replace(password, "***"));
        var strFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
        try
        {
          var p = new System.Diagnostics.Process();
          p.StartInfo.UseShellExecute = false;
          p.StartInfo.FileName = Path.Combine(strFolder, programName);
          p.StartInfo.Arguments = strParameters;
          // The process is started and not waited on, so its exit code and output are not checked
          // here.
          p.Start();
        }
        catch (Exception e)
        {
          Logger.Instance.Error("ConfigureLyncUser: Elratix.ServiceController.exe failed:", e);
          throw new Exception(string.Format("Call of : {0} {1}\r\n{2}", programName, strParameters.Replace(password, "***"), strFolder), e);
        }
      }
    }

    protected void UpdateUser(IUser user, IOpenApiTools openApiTools)
    {
      // The login changes only when the getter exists and returns a non-empty value that differs
      // ignoring case; the distinguished name is then looked up again for the new login.
      if (UserLoginGetter != null)
      {
        string upn = UserLoginGetter(user);
        if (!string.IsNullOrEmpty(upn))
        {
          if (!user.Login.Equals(upn, StringComparison.OrdinalIgnoreCase))
          {
            Logger.Instance.Info("User principal name of service user {0} was changed from {1} to {2}.", user.Id, user.Login, upn);
            user.Login = upn;
            UpdateUserDistinguishedName(user, openApiTools);
            Logger.Instance.Info("Couldn't find a service user with upn: " + user.Login);
          }
        }
      }
    }

    /// <summary>
    /// Returns whether the directory lookup found the login; the distinguished name is overwritten
    /// only on a hit and otherwise keeps its previous value.
    /// </summary>
    protected bool UpdateUserDistinguishedName(IUser user, IOpenApiTools openApiTools)
    {
      var userAdData = openApiTools.GetPOAUserDnByUpn(user.Login, _global.WindowsDomain);

      if (userAdData.UserExists)
      {
        user.DistinguishedName = userAdData.UserDistinguishedName;
      }

      return userAdData.UserExists;
    }

    protected bool CheckSipDomainUsed(IPowerShellRunspace runspace, string sipdomain)
    {
      var rInput = new Dictionary<string, object> {
					{PSParamNames.SipDomain, sipdomain},
          {PSParamNames.PreferredDomainController, _global.PreferredDomainController},
				};

      var script = new Script(PSScriptNames.IsSipDomainUsed, rInput);
      runspace.ExecuteScript(script);

      // True only when the first output item is the boolean true; empty output gives false.
      return script.Result.Count != 0 && script.Result[0] is bool && (bool)script.Result[0];
    }
  }

  /// <summary>
  /// Passes enabled true to the base, reports IsCreated false and action type Install, and keeps
  /// its own copies of the settings, user and organization because the base fields are private.
  /// </summary>
  public class AssignUserProfileAction : UserProfileActionBase
  {
    readonly IGlobalSettings _global;
    readonly IUser _user;
    readonly IOrganization _organization;

    public AssignUserProfileAction(IGlobalSettings global, IUser user, IOrganization organization, string[] userDomains = null)
      : base(global, user, true, organization, userDomains)
    {
      _global = global;
      _user = user;
      _organization = organization;
    }

    public override void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      Logger.Instance.Info("AssignLyncUser: Enabled: true");
      // A user not found in the directory ends the action silently, before any script runs; a
      // found user with an empty distinguished name throws with the no-binding message.
      if (!UpdateUserDistinguishedName(_user, openApiTools))
      {
        return;
      }

      if (string.IsNullOrEmpty(_user.DistinguishedName))
      {
        throw new ApplicationException(Resources.LocalizableMessages.UserNoBinding);
      }

      try
      {
        AddUserToTenant(runspace, _user);
      }
      catch (PowerShell.RunspaceException)
      {
        var login = _user.Login;
        UpdateUser(_user, openApiTools);
        if (!login.Equals(_user.Login, StringComparison.OrdinalIgnoreCase))
        {
          AddUserToTenant(runspace, _user);
        }
        else
        {
          throw;
        }
      }

      // The base run repeats the distinguished-name lookup, now with any login updated by the
      // retry, and then configures the profile.
      base.Execute(runspace, openApiTools);
    }

    void AddUserToTenant(IPowerShellRunspace runspace, IUser user)
    {
      Logger.Instance.Info("Adding user to tenant.");

      var script = new Script(PSScriptNames.AddUserToTenant);
      script.RunspaceInput.Add(PSParamNames.User, user.DistinguishedName);
      script.RunspaceInput.Add(PSParamNames.Upn, user.Login);
      script.RunspaceInput.Add(PSParamNames.EnableFederation, _organization.EnableFederation);

      // Federated domains accompany the flag only when federation is enabled for the organization.
      if (_organization.EnableFederation)
      {
        script.RunspaceInput.Add(PSParamNames.FederatedDomains, _organization.FederatedDomains);
      }

      script.RunspaceInput.Add(PSParamNames.PreferredDomainController, _global.PreferredDomainController);

      script.ImportModules.Add(PSModuleNames.LyncADUtils);
      script.ImportModules.Add(PSModuleNames.LyncUtils);

      runspace.ExecuteScript(script);
    }

    public override bool IsCreated
    {
      get { return false; }
    }

    public override string ActionType
    {
      get { return "Install"; }
    }
  }
}
