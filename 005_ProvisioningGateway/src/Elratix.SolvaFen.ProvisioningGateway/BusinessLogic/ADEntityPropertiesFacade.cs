/*
 * Resolves SAM account names for logins. Normally it runs a GetSamAccountNameAction through a
 * LyncActionProcessor against the preferred domain controller; in demo mode it takes the part of
 * each login before '@'. The single-login method wraps the batch method and throws when no
 * non-empty name comes back. The static helper builds a new facade for each call.
 */
using Elratix.Lync.Common.Actions;
using Elratix.Lync.Common.Interfaces;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Tools;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic
{
   public class ADEntityPropertiesFacade
   {
      private IBaseGlobalSettings settings;
      private LyncActionProcessor actionProcessor;
      private bool demoMode;

      public ADEntityPropertiesFacade(IBaseGlobalSettings settings, bool demoMode = false)
      {
         if (settings == null)
         {
            throw new ArgumentNullException("settings");
         }
         this.settings = settings;
         actionProcessor = new LyncActionProcessor(settings);
         this.demoMode = demoMode;
      }

      public ADEntityPropertiesFacade(LyncIntegration lyncIntegration, bool demoMode = false)
         : this(GlobalSettings.Get(lyncIntegration), demoMode)
      {
      }


      private string GetSamFromLogin(string login)
      {
         var index = login.IndexOf('@');
         if (index <= 0)
         {
            return login;
         }
         return login.Substring(0, index);
      }

      /// <summary>
      /// Gets the SAM account name for the provided login
      /// </summary>
      /// <param name="login"></param>
      /// <returns></returns>
      public string GetSamAccountName(string login)
      {
         // The batch result must hold this login as a key with a non-empty value; a missing key or
         // an empty name both end in ApplicationException.
         var result = GetSamAccountNames(new List<string> { login });
         if (!result.ContainsKey(login) || string.IsNullOrEmpty(result[login]))
         {
            throw new ApplicationException("Can't find SAM Account Name for " + login);
         }
         return result[login];
      }

      /// <summary>
      /// Gets the SAM account names per provided logins
      /// </summary>
      /// <param name="logins"></param>
      /// <returns></returns>
      public IDictionary<string, string> GetSamAccountNames(IEnumerable<string> logins)
      {
         if (demoMode)
         {
            // ToDictionary throws ArgumentException if the same login appears twice.
            return logins.ToDictionary(login => login, login => GetSamFromLogin(login));
         }
         
         // The action is queued and executed before its Result is read, so Result is only filled
         // once Execute has run.
         var action = new GetSamAccountNameAction(logins, settings.PreferredDomainController);
         actionProcessor.Add(action);
         actionProcessor.Execute();
         return action.Result;
      }

      /// <summary>
      /// Creates a fresh facade, and with it a fresh action processor, on every call.
      /// </summary>
      public static string GetSamAccountName(string login, GlobalSettings settings, bool demoMode = false)
      {
         var facade = new ADEntityPropertiesFacade(settings, demoMode);
         return facade.GetSamAccountName(login);
      }
   }
}
