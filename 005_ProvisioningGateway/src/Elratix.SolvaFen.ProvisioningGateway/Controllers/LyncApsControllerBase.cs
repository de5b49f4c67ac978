/*
 * Abstract base for the APS controllers that talk to Lync. It lazily creates, once per controller
 * instance, a file-based certificate store and two ApsControllerService wrappers: one over
 * ApsContext and one over its non-transactional context. Two app settings, DemoMode and
 * UseHttpContextRequestHost, are read on every access and default to false. It also keeps a
 * per-action, per-resource retry counter in the ASP.NET cache. GetPOAVersion runs a single action
 * through LyncActionProcessor and returns that action's result.
 */
using System;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using System.Threading;
using System.Configuration;
using Elratix.SolvaFen.ProvisioningGateway.Tools;
using Elratix.Lync.Common.Actions;
using Elratix.Lync.Common.Interfaces;
using System.Web;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public abstract class LyncApsControllerBase : ApsApiController
      {
            #region Constructors

            protected LyncApsControllerBase()
                  : base()
            {
            }

            #endregion

            #region Properties

            /// <summary>
            /// Created on first access to Store through LazyInitializer; under a race the factory
            /// can run more than once, but only one instance is kept.
            /// </summary>
            CertificatesStore _store;
            protected override CertificatesStore Store
            {
                  get { return LazyInitializer.EnsureInitialized(ref _store, GetStore); }
            }

            /// <summary>
            /// Returns the certificates store
            /// </summary>
            /// <returns></returns>
            protected static CertificatesStore GetStore()
            {
                  return new FileCertificatesStore();
            }

            ApsControllerService _apsController;
            protected ApsControllerService ApsController
            {
                  get
                  {
                        return LazyInitializer.EnsureInitialized(ref _apsController, () => new ApsControllerService(ApsContext));
                  }
            }

            /// <summary>
            /// Wraps ApsContext.NonTransactionalContext, so calls made through it go outside the
            /// transactional context that ApsController uses.
            /// </summary>
            ApsControllerService _nonTransactionalApsController;
            protected ApsControllerService NonTransactionalApsController
            {
                  get
                  {
                        return LazyInitializer.EnsureInitialized(ref _nonTransactionalApsController, () => new ApsControllerService(ApsContext.NonTransactionalContext));
                  }
            }

            /// <summary>
            /// Returns the LyncIntegration resource with the specified href.
            /// </summary>
            /// <param name="href">The resource href.</param>
            /// <returns>The LyncIntegration resource.</returns>
            protected LyncIntegration GetLyncIntegration(string href)
            {
                  return ApsController.GetResourceByHref<LyncIntegration>(href).Get();
            }

            /// <summary>
            /// Reread from configuration each time; bool.TryParse ignores case, so "True" gives
            /// true, while a missing key or a value such as "yes" fails to parse and gives false.
            /// </summary>
            protected bool IsDemoMode
            {
                  get
                  {
                        var isDemoMode = ConfigurationManager.AppSettings["DemoMode"];
                        bool value;
                        if (bool.TryParse(isDemoMode, out value))
                        {
                              return value;
                        }
                        return false;
                  }
            }

            protected override bool UseHttpContextRequestHost
            {
                  get { return UseHttpContextRequestHostInternal; }
            }

            /// <summary>
            /// Static so it can be read without an instance; parsed the same way as IsDemoMode,
            /// with false as the fallback.
            /// </summary>
            protected static bool UseHttpContextRequestHostInternal
            {
                  get
                  {
                        var useHttpContextRequestHost = ConfigurationManager.AppSettings["UseHttpContextRequestHost"];
                        bool value;
                        if (bool.TryParse(useHttpContextRequestHost, out value))
                        {
                              return value;
                        }
                        return false;
                  }
            }
            #endregion

            #region Methods
            /// <summary>
            /// The counter is stored under a key built from action and resourceId, and each call
            /// increments it. Calls one to four return true (iCount 1–4 &lt; 5), and the fifth and
            /// later calls return false. Each Insert restarts the 10-minute sliding expiration, so
            /// the counter resets only after 10 minutes with no calls for that key.
            /// </summary>
            protected bool CheckActionRetryCounter(string action, string resourceId)
            {
                  var cacheKey = string.Format("CheckActionRetryCounter_{0}_{1}", action, resourceId);
                  var count = HttpRuntime.Cache[cacheKey];
                  var iCount = count == null ? 0 : (int)count;
                  iCount++;
                  HttpRuntime.Cache.Insert(cacheKey, iCount, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(10));
                  return iCount < 5;
            }

            /// <summary>
            /// Builds a processor from the given settings, queues one GetPOAVersionAction, executes
            /// it, and reads the action's Result after execution.
            /// </summary>
            protected string GetPOAVersion(IBaseGlobalSettings global)
            {
                  var processor = new LyncActionProcessor(global);
                  var action = new GetPOAVersionAction();
                  processor.Add(action);
                  processor.Execute();

                  return action.Result;
            }
            #endregion
      }
}
