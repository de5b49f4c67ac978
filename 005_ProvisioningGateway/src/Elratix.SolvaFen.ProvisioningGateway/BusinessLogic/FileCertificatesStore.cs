/*
 * Stores APS application certificates and controller URIs as text files under App_Data/certs, as
 * "<instanceId>.cert" and "<instanceId>.uri". Reads go through ReadValueFromFile, which checks the
 * ASP.NET cache before disk and falls back to a default when the file is missing: an exception for
 * certificates, or the APSControllerUri app setting for URIs. GetInstanceIds derives the known
 * instances from the certificate file names. CreateApsContext and FindSubscription query each
 * instance's APS controller to find the one that owns a given resource or subscription.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.SolvaFen.ProvisioningGateway.Resources;
using IO = System.IO;
using ApsModels = Elratix.APSCommon.WebApi.Models;

namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic
{
   public class FileCertificatesStore : CertificatesStore
   {
      /// <summary>
      /// Absolute path of App_Data/certs/ under the application root; every certificate and URI
      /// file name is built from it.
      /// </summary>
      readonly string _baseDir;

      public FileCertificatesStore()
      {
         _baseDir = IO.Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data/certs/");
         if (!IO.Directory.Exists(_baseDir))
         {
            IO.Directory.CreateDirectory(_baseDir);
         }
      }

      /// <summary>
      /// Writes only the certificate, so GetControllerUri for this name falls back to the
      /// APSControllerUri app setting unless a URI file already exists.
      /// </summary>
      public override void Set(string name, string cert)
      {
         IO.File.WriteAllText(GetCertFileName(name), cert);
      }

      public override void Set(ApsApiContext context, string cert)
      {
         Set(context.InstanceId, () => context.ApsControllerUri, cert);
      }

      /// <summary>
      /// The certificate file is written first and the URI getter is called afterwards; both files
      /// are overwritten if present.
      /// </summary>
      private void Set(string instanceId, Func<Uri> controllerUriGetter, string cert)
      {
         IO.File.WriteAllText(GetCertFileName(instanceId), cert);
         IO.File.WriteAllText(GetUriFileName(instanceId), controllerUriGetter().ToString());
      }

      public override string Get(string instanceId)
      {
         // The transform is null, so the identity string transform applies; a missing file raises
         // ApplicationException instead of returning null.
         return ReadValueFromFile<string>("CertCache_" + instanceId, GetCertFileName(instanceId), null,
             () => { throw new ApplicationException(LocalizableMessages.ApplicationCertificateFileNotFound); });
      }

      /// <summary>
      /// Deletes the certificate, "&lt;id&gt;.controller.cert" and URI files, skipping any that are
      /// absent. Cached copies are not evicted here, so reads may return old values until the cache
      /// entry expires.
      /// </summary>
      public override void Remove(string instanceId)
      {
         var filePath = GetCertFileName(instanceId);
         if (IO.File.Exists(filePath))
         {
            IO.File.Delete(filePath);
         }
         filePath = GetCertFileName(instanceId + ".controller");
         if (IO.File.Exists(filePath))
         {
            IO.File.Delete(filePath);
         }
         filePath = GetUriFileName(instanceId);
         if (IO.File.Exists(filePath))
         {
            IO.File.Delete(filePath);
         }
      }

      public override Uri GetControllerUri(string instanceId)
      {
         // File contents are parsed with new Uri; when there is no URI file, the app setting is
         // used, which may yield null.
         return ReadValueFromFile<Uri>("UriCache_" + instanceId, GetUriFileName(instanceId), uri => new Uri(uri), () => GetControllerUri());
      }



      static Uri GetControllerUri()
      {
         // Returns null when the setting is absent or empty.
         var uri = ConfigurationManager.AppSettings["APSControllerUri"];
         if (!String.IsNullOrEmpty(uri))
         {
            return new Uri(uri);
         }
         return null;
      }

      static T ReadValueFromFile<T>(string cacheKey, string fileName, Func<string, T> transform, Func<T> getDefaultValue) where T : class
      {
         // For string results the caller may pass no transform, and the text is used as read.
         if (transform == null && typeof(string) == typeof(T))
         {
            transform = s => s as T;
         }
         // The cache is only consulted on threads with an HttpContext; elsewhere every call reads
         // the file.
         var result = (HttpContext.Current != null ? HttpContext.Current.Cache[cacheKey] : null) as T;
         if (result == null)
         {
            if (IO.File.Exists(fileName))
            {
               result = transform(IO.File.ReadAllText(fileName));
               if (HttpContext.Current != null)
               {
                  // Values read from disk are cached with a five-minute sliding expiry and
                  // BelowNormal priority. Defaults are never cached, so a missing file is checked
                  // again on every call.
                  HttpContext.Current.Cache.Add(cacheKey, result, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(5),
                                                CacheItemPriority.BelowNormal,
                      // because we clear files, but has no chanse to determine that
                                                null);
               }
            }
            else
            {
               result = getDefaultValue();
            }
         }
         return result;
      }


      string GetCertFileName(string instanceId)
      {
         return IO.Path.Combine(_baseDir, instanceId + ".cert");
      }

      string GetUriFileName(string instanceId)
      {
         return IO.Path.Combine(_baseDir, instanceId + ".uri");
      }

      /// <summary>
      /// Adding subscription to application URI (https://docs.apsstandard.org/1.1/ref_api.html#post-subscriptions) requires certificate validation from APS.
      /// But the subscribing Application does not know APS Application's ID, only certificate (it was provided during adding URI validation process)
      /// So to find out which subscription was created we need to find application instance by certificate (SSL subject)
      /// </summary>
      public string[] GetInstanceIds()
      {
         // The pattern needs at least four hyphens, as in a GUID. "<id>.controller.cert" also
         // matches and leaves "<id>.controller" after the extension is stripped, so names ending
         // in "controller" are dropped.
         var certFiles = IO.Directory.GetFiles(_baseDir, "*-*-*-*-*.cert")
            .Select(IO.Path.GetFileNameWithoutExtension)
            .Where(name => !name.EndsWith("controller", StringComparison.InvariantCultureIgnoreCase))
            .ToList();
         return certFiles.ToArray();
      }

      public ApsApiContext CreateApsContext(string applicationResourceId, string transactionId)
      {
         if (String.IsNullOrEmpty(applicationResourceId))
         {
            throw new ArgumentNullException("applicationResourceId");
         }

         var instanceIds = GetInstanceIds();
         // With exactly one stored instance, it is returned without checking that the resource
         // exists there.
         if (instanceIds.Length == 1)
         {
            return new ApsApiContext(this, instanceIds[0], applicationResourceId, transactionId);
         }

         // ToDictionary starts one GetAsync per instance before any is awaited, so all requests
         // run together. Each task is then waited on through a no-op continuation, which does not
         // rethrow its exception, and the first entry whose request succeeded wins. A faulted
         // request means the resource is not in that instance. With no instances the result is
         // null.
         var foundContext = instanceIds
            .Select(instanceId => new ApsApiContext(this, instanceId, applicationResourceId, transactionId))
            .ToDictionary(instanceContext => instanceContext, resourceContext =>
            {
               var controller = new ApsControllerService(resourceContext.NonTransactionalContext.ApplicationContext);
               return controller.Resources[applicationResourceId].GetAsync<ApsModels.APSResource>();
            })
            .Where(item =>
            {
               item.Value.ContinueWith(task => { }).Wait();
               return item.Value.Status == TaskStatus.RanToCompletion;
            })
            .Select(item => item.Key)
            .FirstOrDefault();

         if (foundContext == null)
         {
            throw new ApplicationException(LocalizableMessages.ApplicationInstanceNotFound);
         }

         return foundContext;
      }

      /// <summary>
      /// Pairs the APS context of the instance where the subscription was found with the
      /// subscription resource itself.
      /// </summary>
      public class ApplicationInstanceBySubscriptionSearchResult
      {
         public ApplicationInstanceBySubscriptionSearchResult(ApsApiContext context, ApsModels.APSSubscription subscription)
         {
            Context = context;
            Subscription = subscription;
         }
         public ApsApiContext Context { get; private set; }
         public ApsModels.APSSubscription Subscription { get; private set; }
      }

      /// <summary>
      /// Use it when we want to find subscription founded by known subscription_id, but don't know instance_id, which uses by default for APS communication
      /// So we going to all known instances and find subscription across them.
      /// </summary>
      public ApplicationInstanceBySubscriptionSearchResult FindSubscription(int subscriptionId)
      {
         // Shared empty result substituted for any failed listing, so an instance that errors
         // counts as one without a match.
         var emptyResourcesArray = new ApsModels.APSSubscription[] {};

         // Lists subscription resources filtered by subscriptionId in every instance, with all
         // requests started by ToDictionary. The Where then blocks on each task's Result, and the
         // first entry with a match supplies its first resource. The returned context has no
         // resource or transaction ID.
         var search = GetInstanceIds()
            .ToDictionary(instanceId => instanceId, instanceId =>
            {
               var controller = new ApsControllerService(new ApsApiContext(this, instanceId, null, null));
               return controller
                  .GetResources<ApsModels.APSSubscription>("http://elratix.com/aps/types/pa/subscription/1.0")
                  .Filter(new ApsResourceFilter(ApsResourceFilter.ByValue("subscriptionId", subscriptionId.ToString(System.Globalization.CultureInfo.InvariantCulture))))
                  .ListAsync()
                  .ContinueWith(task => task.Status == TaskStatus.RanToCompletion ? task.Result.ToArray() : emptyResourcesArray);
            })
            .Where(item => item.Value.Result.Length > 0)
            .Select(item => new ApplicationInstanceBySubscriptionSearchResult(new ApsApiContext(this, item.Key, null, null), item.Value.Result[0]))
            .FirstOrDefault();

         if (search == null)
         {
            throw new ApplicationException(LocalizableMessages.ApplicationInstanceNotFound);
         }
         return search;
      }
   }
}
