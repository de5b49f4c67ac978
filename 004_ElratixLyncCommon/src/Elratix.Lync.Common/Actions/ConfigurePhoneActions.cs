/*
 * Assigns or clears a user's line URI through one phone-number script, with subclasses supplying
 * only the line URI and whether a number is present. The base picks the telephony type from the
 * user's voice setting and the global phone-number requirement, and sets the OK-if-not-exists flag
 * whenever the line URI is empty.
 */
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions
{
  public abstract class PhoneNumberActionBase : IAction
  {
    private const string EnterpriseVoiceTelephonyType = "EnterpriseVoice";
    private const string DisabledTelephonyType = "Disabled";
    readonly IGlobalSettings _global;
    readonly IUser _user;

    protected PhoneNumberActionBase(IGlobalSettings global, IUser user)
    {
      _global = global;
      _user = user;
    }

    public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
    {
      var rInput = new Dictionary<string, object>
			{
				{PSParamNames.User, _user.Login},
				{PSParamNames.LineURI, LineUri},
        {PSParamNames.OkIfNotExists, string.IsNullOrEmpty(LineUri)},
        {PSParamNames.PreferredDomainController, _global.PreferredDomainController},
			};

      // The condition reduces to voice-enabled and either no number required or a number present.
      // Example: a voice-enabled user being removed gets EnterpriseVoice when RequirePhoneNumber
      // is false, but Disabled when it is true.
      if (_user.VoiceEnabled && (!_global.RequirePhoneNumber || (_global.RequirePhoneNumber && PhoneNumberNotEmpty)))
      {
        rInput.Add(PSParamNames.TelephonyType, EnterpriseVoiceTelephonyType);
      }
      else
      {
        rInput.Add(PSParamNames.TelephonyType, DisabledTelephonyType);
      }

      // The voice policy is sent only when the user has one; null leaves it out of the input.
      if (_user.VoicePolicyName != null)
      {
        rInput.Add(PSParamNames.VoicePolicyName, _user.VoicePolicyName);
      }

      var script = new Script(PSScriptNames.AssignPhoneNumber, rInput);
      script.ImportModules.Add(PSModuleNames.LyncADUtils);

      runspace.ExecuteScript(script);
    }

    protected abstract bool PhoneNumberNotEmpty { get; }

    protected abstract string LineUri { get; }
  }

  public class ConfigurePhoneNumberAction : PhoneNumberActionBase
  {
    readonly IPhoneNumber _phoneNumber;

    public ConfigurePhoneNumberAction(IGlobalSettings global, IUser user, IPhoneNumber phoneNumber)
      : base(global, user)
    {
      _phoneNumber = phoneNumber;
    }

    protected override bool PhoneNumberNotEmpty
    {
      get { return _phoneNumber.IsNotEmpty; }
    }

    protected override string LineUri
    {
      // An empty number yields an empty line URI, which the base turns into OkIfNotExists true.
      get { return PhoneNumberNotEmpty ? _phoneNumber.LineUri : string.Empty; }
    }
  }

  public class RemovePhoneNumberAction : PhoneNumberActionBase
  {
    public RemovePhoneNumberAction(IGlobalSettings global, IUser user)
      : base(global, user)
    {
    }

    protected override bool PhoneNumberNotEmpty
    {
      // Removal never counts as having a number, so with RequirePhoneNumber set the user always
      // ends up Disabled.
      get { return false; }
    }

    protected override string LineUri
    {
      get { return string.Empty; }
    }
  }
}
