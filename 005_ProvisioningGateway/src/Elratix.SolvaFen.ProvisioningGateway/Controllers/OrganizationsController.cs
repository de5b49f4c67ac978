/*
 * Web API controller that turns APS organization requests into Lync back-end work and answers the
 * APS connector and UI. Post, Put and Delete build GlobalSettings from the organization's
 * LyncIntegration and, where present, its OrganizationProfile, then queue actions on a
 * LyncActionProcessor and execute them. Named actions serve photos, user and limit listings, audio
 * uploads, enable/disable and license-change notifications. Most reads go through
 * ApsControllerService over the request's ApsContext or its non-transactional variant. Some work
 * continues on background tasks after the response, and Delete shares OrganizationDeleteRequests
 * with UserLicensesController under a lock.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Http;

    using Elratix.APSCommon.OpenAPI;
    using Elratix.APSCommon.WebApi;
    using Elratix.APSCommon.WebApi.Models;
    using Elratix.APSCommon.WebApi.ApsApi;
    using Elratix.Lync.Common;
    using Elratix.Lync.Common.Actions;
    using Elratix.Lync.Common.Actions.ResponseGroups;
    using Elratix.Lync.Common.Interfaces;
    using Elratix.SolvaFen.ProvisioningGateway.Models;
    using Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups;
    using Elratix.SolvaFen.ProvisioningGateway.Tools;

    /// <summary>
    /// When IsDemoMode is set, the handlers skip Lync-side actions but still change APS-side state,
    /// such as pending delete requests, delayed initialization and AD bindings.
    /// </summary>
    public class OrganizationsController : LyncApsControllerBase
    {
        #region Constants

        /// <summary>
        /// Name of the application service whose resources Put looks up to find the organization
        /// resource it writes back after a federation change.
        /// </summary>
        internal const string ServiceName = "organizations";
        /// <summary>
        /// Used as the action name of OnUserLicenseChanged, so notifications sent under this event
        /// name are routed to that handler.
        /// </summary>
        internal const string UserLicenseChangedEventName = "onUserLicenseChanged";

        #endregion

        #region Public API for NOC, APS Connector, APS UI

        //---------------------------------------------------------------------
        public HttpResponseMessage Get(string id)
        {
            // Reading a single organization is not served here; the request gets the base class's
            // NotImplemented response.
            return NotImplemented("OrganizationsController.Get", id);
        }

        //---------------------------------------------------------------------
        public HttpResponseMessage Post(Organization organization)
        {
            return ExecuteControllerAction("OrganizationsController.Post", () =>
            {
            	// The integration supplies the default extension and, together with the
            	// organization profile, the global settings used below.
            	var lyncIntegration = GetLyncIntegration(organization.LyncIntegration.APS.Href);

                // Stamps the current model version on the organization that is returned to APS.
                organization.OrganizationVersion = Organization.Version;

				// An InitialExtension sent by the caller is kept; only a missing one takes the
				// integration default.
				if (!organization.InitialExtension.HasValue)
				{
					organization.InitialExtension = lyncIntegration.DefaultInitialExtension;
				}

            	var globals = GlobalSettings.GetInstance(
            		lyncIntegration,
            		GetOrganizationProfileFromResources(ApsContext, organization.APS.Id));

				// Federation is taken from the global settings, not from the request. When it is
				// enabled, the domain list is reset to FederatedDomains.Default even if the caller
				// sent one. When it is disabled, the sent list is kept unless it is null.
				organization.EnableFederation = globals.EnableFederation;
				if (organization.EnableFederation || organization.FederatedDomains == null)
				{
					organization.FederatedDomains = FederatedDomains.Default;
				}

				// In demo mode no Lync configuration runs, but initialization is still scheduled
				// below.
				if (!this.IsDemoMode)
				{
					var actionProcessor = new LyncActionProcessor(globals);
					actionProcessor.Add(new ConfigureOrganizationAction(globals, organization, true));
					actionProcessor.Execute();
				}

				// Initialization runs on a background task after a ten-second delay and is not
				// awaited. The profile relation and status change therefore happen after Post has
				// answered.
				ScheduleOrganizationInitialization(ApsContext, organization);

				return new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = organization
				};
			}, organization);
        }

        //---------------------------------------------------------------------
        public HttpResponseMessage Put(string id, Organization organization)
        {
            return ExecuteControllerAction("OrganizationsController.Put", () =>
			{
				// Demo mode echoes the request unchanged, without validating domains or comparing
				// against the stored organization.
				if (this.IsDemoMode)
				{
					return new ControllerActionResult
					{
						ResponseContent = organization,
						Code = HttpStatusCode.OK
					};
				}

				// A sent domain list is validated and deduplicated, and a missing one is defaulted
				// only when federation is on. Either way, FederatedDomains is non-null whenever
				// EnableFederation is true, which the CheckOnChanges call further down relies on.
				if (organization.FederatedDomains != null)
				{
					organization.FederatedDomains.Validate();
					organization.FederatedDomains.RemoveDuplicates();
				}
				else if (organization.EnableFederation)
				{
					organization.FederatedDomains = FederatedDomains.Default;
				}

				var lyncIntegration = GetLyncIntegration(organization.LyncIntegration.APS.Href);
				// The stored organization, read outside the request transaction, is the baseline
				// for every change check below.
				var @old = this.GetOldOrganization(id);

				// Only a change in this flag triggers Lync configuration. The settings are built
				// with a null profile, and false is passed to ConfigureOrganizationAction where
				// Post passes true.
				if (organization.EnablePhotosFromADOnly != @old.EnablePhotosFromADOnly)
				{
					// Take into account that this setting is a global one: so, a new state is applied to all organizations.
					var globals = GlobalSettings.GetInstance(lyncIntegration, null);
					var actionProcessor = new LyncActionProcessor(globals);
					actionProcessor.Add(new ConfigureOrganizationAction(globals, organization, false));
					actionProcessor.Execute();
				}

				// A federation toggle is handled on a background task and the request returns at
				// once with status LyncConfiguring. The domain-only branch further down is then
				// skipped, even if the domains changed too.
				if (organization.EnableFederation != @old.EnableFederation)
	            {
					organization.LyncStatus = new ExtendedLyncStatus { Status = LyncConfigurationStatus.LyncConfiguring };

		            Task.Factory.StartNew(() =>
		            {
			            // Works through the non-transactional context, so the task's reads and
			            // writes are not part of the request's transaction.
			            var targetContext = ApsContext.NonTransactionalContext;
			            var appController = new ApsControllerService(targetContext).GetApplicationResources(ServiceName);
			            // Handle to the organization among the application's resources, used at
			            // the end to write back the final status.
			            var resource = appController[organization.APS.Id];

			            ApsControllerService organizationController;
			            try
			            {
				            organizationController = new ApsControllerService(targetContext.GetResourceContext(id));
				            ChangeFederationSettings(organization, lyncIntegration, organizationController);
				            // On success the status becomes LyncReady. On failure EnableFederation
				            // is reverted to the stored value and LyncFailed carries the exception
				            // message, and that state is what gets written back.
				            organization.LyncStatus = new ExtendedLyncStatus { Status = LyncConfigurationStatus.LyncReady };
			            }
			            catch (Exception exc)
			            {
				            organization.EnableFederation = @old.EnableFederation;
				            organization.LyncStatus = new ExtendedLyncStatus
				            {
					            Status = LyncConfigurationStatus.LyncFailed,
					            Message = exc.Message
				            };
			            }

			            // It may happen that Lync Server won't process properly bulk federation settings update because some concurrency problems.
			            // To avoid exception while setting federationEnabled to true, within this exception handler do several retries with some period
			            var retryDelaySeconds = 5;
			            // Ten attempts with the delay doubling after each failure give waits of 5,
			            // 10, 20 and so on up to 1280 seconds. That is at most nine sleeps, 2555
			            // seconds in total, and the tenth failure is rethrown.
			            var retryCount = 10;
			            for (var i = 0; i < retryCount; i++)
			            {
				            try
				            {
					            resource.Put(organization);
				            }
				            catch
				            {
					            if (i < retryCount - 1)
					            {
						            Thread.Sleep(TimeSpan.FromSeconds(retryDelaySeconds));
						            retryDelaySeconds *= 2;
						            continue;
					            }
					            throw;
				            }
				            // A successful Put leaves the loop at once.
				            break;
			            }
		            }).ContinueWith(t =>
		            {
			            // Runs only when the background task faults, for example after the last
			            // retry. Each inner exception is logged and marked handled so the fault
			            // does not stay unobserved.
			            if (t.Exception != null)
			            {
				            t.Exception.Handle(e => { LogHelper.Error("Failed to update organization resource. " + e.Message); return true; });
			            }
		            }, TaskContinuationOptions.OnlyOnFaulted);

		            return new ControllerActionResult
		            {
							ResponseContent = organization,
							Code = HttpStatusCode.OK
		            };
	            }

				// Same federation state but a changed domain list pushes the domains synchronously
				// through the request's own ApsController. When federation is off, the && skips
				// CheckOnChanges, so a null list is never dereferenced.
				if (organization.EnableFederation && organization.FederatedDomains.CheckOnChanges(@old.FederatedDomains))
				{
					ChangeFederationSettings(organization, lyncIntegration, ApsController);
				}

	            return new ControllerActionResult
	            {
		            ResponseContent = organization,
		            Code = HttpStatusCode.OK
	            };
            }, organization);
        }

        //---------------------------------------------------------------------
        public HttpResponseMessage Delete(string id)
        {
            return ExecuteControllerAction("OrganizationsController.Delete", () =>
            {
				// The stored organization identifies which Lync tenant to remove; in demo mode
				// this lookup is skipped entirely.
				if (!this.IsDemoMode)
				{
					var organization = this.GetOldOrganization(id);
					var lyncIntegration = this.GetLyncIntegration(organization.LyncIntegration.APS.Href);
					var actionProcessor = new LyncActionProcessor(GlobalSettings.GetInstance(lyncIntegration, null));
					actionProcessor.Add(new RemoveOrganizationAction(organization));
					actionProcessor.Execute();
				}

				// The pending-delete set is shared with UserLicensesController, so it is changed
				// only while holding its lock. The id is cleared in demo mode too, but only after
				// a removal that did not throw.
				lock (UserLicensesController.OrganizationDeleteRequests)
				{
					UserLicensesController.OrganizationDeleteRequests.Remove(id);
				}

                return new ControllerActionResult
                {
                    Code = HttpStatusCode.OK
                };
			}, id);
        }

        #endregion

        #region APS Connection APIs

        //---------------------------------------------------------------------
        public HttpResponseMessage Post(string id, string relation)
        {
            // Linking a relation is acknowledged with OK and has no other effect; the Delete
            // overload below does the same for unlinking.
            return ExecuteControllerAction("OrganizationsController.Post", () => HttpStatusCode.OK, id, relation);
        }

        //---------------------------------------------------------------------
        public HttpResponseMessage Delete(string id, string relation, string linked_id)
        {
            return ExecuteControllerAction("OrganizationsController.Delete", () => HttpStatusCode.OK, id, relation, linked_id);
        }

        #endregion

        #region Public API for APS Connector, APS UI

		//---------------------------------------------------------------------
		[ActionName("getServiceUserPhoto")]
		public HttpResponseMessage GetServiceUserPhoto(
			string id,
			string userId)
		{
			return ExecuteControllerAction("OrganizationsController.GetServiceUserPhoto", () =>
			{
				// The user id arrives URL-encoded and must be decoded before it is compared with
				// APS ids.
				userId = HttpUtility.UrlDecode(userId);

				// Getting all the needed resources from PA
				var paApsController = new ApsControllerService(ApsContext.GetResourceContext(id));
				var organization = paApsController.Resources[id].Get<Organization>();
				var paSubscription = paApsController.Resources[organization.Subscription.APS.Id].Get<APSSubscription>();

				// Searching the subscription-filtered Service Users for the one with the specified APS ID
				var serviceUserTask = paApsController
					.GetResources<APSServiceUser>(APSServiceUser.ApsType)
					.Filter(new ApsResourceFilter(
								ApsResourceFilter.ByAnyCondition(
									ApsResourceFilter.ByValue(APSServiceUser.AttributeSubscriptionId, paSubscription.SubscriptionId.ToString(), ApsResourceFilterConditionRelationalOperation.Equal),
									ApsResourceFilter.ByIsNullValue(APSServiceUser.AttributeSubscriptionId)
								),
								ApsResourceFilter.ByValue(APSComponent.AttributeApsId, userId, ApsResourceFilterConditionRelationalOperation.Equal)
				)).ListAsync();

				// The service-user listing already started as a task and is awaited only at Result
				// below, so it overlaps with reading the integration's XML-RPC endpoint and
				// credentials.
				var lyncIntegration = ApsController.Resources[id].GetRelation(OrganizationRelationNames.LyncIntegration).List<LyncIntegration>().First();
				var openApi = new OpenAPI(
					lyncIntegration.XmlRpcUrl,
					lyncIntegration.XmlRpcLogin,
					lyncIntegration.XmlRpcPassword,
					Lync.Common.Logger.Instance);

				string photo = null;
				try
				{
					// First throws InvalidOperationException when no service user matches the id
					// within the organization's subscription or among unassigned users. That case,
					// like any InvalidOperationException from the photo call, is reported as the
					// localized no-subscription error.
					var serviceUser = serviceUserTask.Result.First();
					photo = openApi.GetUserPhoto(serviceUser.Login).result;
				}
				catch (InvalidOperationException)
				{
					throw new ApplicationException(Resources.LocalizableMessages.ServiceUserNoSubscription);
				}

				return new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = photo
				};
			}, id, userId);
		}

		//---------------------------------------------------------------------
		[ActionName("setServiceUserPhoto")]
		public HttpResponseMessage SetServiceUserPhoto(
			string id,
			string userId,
			string x = null, string y = null,
			string width = null, string height = null)
		{
			return ExecuteControllerAction("OrganizationsController.SetServiceUserPhoto", () =>
			{
				userId = HttpUtility.UrlDecode(userId);

				// Zero crop values mean no cropping. The four values are parsed only when all four
				// query parameters are present, and a non-numeric one makes int.Parse throw a
				// FormatException.
				var cropX = 0;
				var cropY = 0;
				var cropWidth = 0;
				var cropHeight = 0;
				if (x != null && y != null && width != null && height != null)
				{
					cropX = int.Parse(x);
					cropY = int.Parse(y);
					cropWidth = int.Parse(width);
					cropHeight = int.Parse(height);
				}

				// Getting all the needed resources from PA
				var paApsController = new ApsControllerService(ApsContext.GetResourceContext(id));
				var organization = paApsController.Resources[id].Get<Organization>();
				var paSubscription = paApsController.Resources[organization.Subscription.APS.Id].Get<APSSubscription>();

				// Trigger synchronization before selecting service user to sure it is synchronized:
				NonTransactionalApsController.Resources[userId].GetAsync<APSServiceUser>().Wait();

				// Searching the subscription-filtered Service Users for the one with the specified APS ID
				var serviceUserTask = paApsController
					.GetResources<APSServiceUser>(APSServiceUser.ApsType)
					.Filter(new ApsResourceFilter(
								ApsResourceFilter.ByAnyCondition(
									ApsResourceFilter.ByValue(APSServiceUser.AttributeSubscriptionId, paSubscription.SubscriptionId.ToString(), ApsResourceFilterConditionRelationalOperation.Equal),
									ApsResourceFilter.ByIsNullValue(APSServiceUser.AttributeSubscriptionId)
								),
								ApsResourceFilter.ByValue(APSComponent.AttributeApsId, userId, ApsResourceFilterConditionRelationalOperation.Equal)
							)).ListAsync();

				var lyncIntegration = ApsController.Resources[id].GetRelation(OrganizationRelationNames.LyncIntegration).List<LyncIntegration>().First();

				APSServiceUser serviceUser = null;
				try
				{
					// A missing match raises the same localized error as GetServiceUserPhoto,
					// before the request body is read.
					serviceUser = serviceUserTask.Result.First();
				}
				catch (InvalidOperationException)
				{
					throw new ApplicationException(Resources.LocalizableMessages.ServiceUserNoSubscription);
				}

				var openApi = new OpenAPI(
					lyncIntegration.XmlRpcUrl,
					lyncIntegration.XmlRpcLogin,
					lyncIntegration.XmlRpcPassword,
					Lync.Common.Logger.Instance);

				// The body is the photo as base64 text. NotOnFaulted cancels the continuation when
				// reading fails, and Wait then throws, so the photo is only sent after a
				// successful read.
				Request.Content.ReadAsStringAsync().ContinueWith(
					task =>
					{
						var photo = task.Result;

						// Cropping needs a non-negative origin and a positive size, and happens
						// only when the image is larger than the crop in width or height. Example:
						// a 200×200 image with x=50, y=50, width=100, height=100 becomes a 100×100
						// JPEG. A 100×100 image with the same crop is sent as received.
						if (cropX >= 0 && cropY >= 0 && cropWidth > 0 && cropHeight > 0)
						{
							var origImage = Convert.FromBase64String(photo);
							using (var origBitmap = new Bitmap(new MemoryStream(origImage)))
							{
								if (origBitmap.Width > cropWidth || origBitmap.Height > cropHeight)
								{
									using (var newBitmap = origBitmap.Clone(
										new Rectangle(cropX, cropY, cropWidth, cropHeight),
										origBitmap.PixelFormat))
									using (var stream = new MemoryStream())
									{
										newBitmap.Save(stream, ImageFormat.Jpeg);
										// ToArray still returns the written bytes after the
										// MemoryStream has been closed.
										stream.Close();
										photo = Convert.ToBase64String(stream.ToArray());
									}
								}
							}
						}

						openApi.SetUserPhoto(serviceUser.Login, photo);
					},
					TaskContinuationOptions.NotOnFaulted).Wait();

				return new ControllerActionResult
				{
					Code = HttpStatusCode.OK
				};
			}, id, userId);
		}

		//---------------------------------------------------------------------
		[ActionName("allUsers")]
		public HttpResponseMessage GetAllUsers(string id)
		{
			return ExecuteControllerAction("OrganizationsController.GetAllUsers", () =>
			{
				var organizationController = new ApsControllerService(ApsContext.GetResourceContext(id));
				var organization = organizationController.Resources[id].Get<Organization>();
				var subscriptionController = new ApsControllerService(ApsContext);
				var apsSubscription = subscriptionController.Resources[organization.Subscription.APS.Id].Get<APSSubscription>();

				// GetServiceUsers pairs each service user of the subscription with its user
				// license, or with null when it has none.
				var users = organizationController.GetServiceUsers(
					organizationController.Resources[id].GetRelation<UserLicenseEx>(OrganizationRelationNames.UserLicenses),
					apsSubscription.SubscriptionId).Select(
						user =>
						{
							// Unlicensed users get a new UserLicenseEx built from the service
							// user. Licensed ones get the service user attached and a ServiceUser
							// relation pointing at its APS id. Select is deferred, so this runs
							// only when the response is enumerated.
							if (user.Value == null)
							{
								return new UserLicenseEx(user.Key);
							}
							user.Value.ServiceUserInfo = user.Key;
							user.Value.ServiceUser = new APSRelation
							{
								APS = new APSRelationStruct
								{
									Id = user.Key.APS.Id
								}
							};
							return user.Value;
						});

				return new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = users
				};
			}, id);
		}

		//---------------------------------------------------------------------
		[ActionName("availableServiceUsers")]
		public HttpResponseMessage GetAvailableServiceUsers(string id)
		{
			return ExecuteControllerAction("OrganizationsController.GetAavailableServiceUsers", () =>
			{
				var organizationController = new ApsControllerService(ApsContext.GetResourceContext(id));
				// Keeps only the service users that have no user license, so they can still be
				// assigned one.
				var users = organizationController.GetServiceUsers(
					organizationController.Resources[id].GetRelation<UserLicense>(OrganizationRelationNames.UserLicenses));

				return new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = users.Where(user => user.Value == null)
				};
			}, id);
		}

		//---------------------------------------------------------------------
		[ActionName("availableUserProfiles")]
		public HttpResponseMessage GetAvailableUserProfiles(
			string id,
			int? minAvailableLimit = null)
		{
			return ExecuteControllerAction("OrganizationsController.GetAvailableUserProfiles", () =>
				new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = GetAvailableOrganizationReferenceResources<UserProfile>(id, UserProfile.ApsType, minAvailableLimit).OrderBy(
						data => data.Service.Sku)
				}, id, minAvailableLimit);
		}

		//---------------------------------------------------------------------
		[ActionName("availablePhoneNumberBlockLimits")]
		public HttpResponseMessage GetAvailablePhoneNumberBlockLimits(
			string id,
			int? minAvailableLimit = null)
		{
			return ExecuteControllerAction("OrganizationsController.GetAvailablePhoneNumberBlockLimits", delegate
			{
				var organizationController = new ApsControllerService(ApsContext);
				var organization = organizationController.Resources[id].Get<Organization>();

				var phoneNumberBlockLimits = organizationController.GetServiceLimitsBySubscriptionId(
					PhoneNumberBlock.ApsType,
					organization.Subscription.APS.Id).Where(
						resource =>
						{
							// A resource passes unless a minimum is requested and it has a limit;
							// then limit minus usage must reach the minimum. Example: limit 10 and
							// usage 7 pass with minimum 3 but not with 4. A null usage makes the
							// difference null, and the HasValue check rejects it.
							if (minAvailableLimit.HasValue)
							{
								var limit = resource.Limit;
								if (limit.HasValue)
								{
									var usage = resource.Usage;
									var availableLimit = limit - usage;
									return availableLimit.GetValueOrDefault() >= minAvailableLimit.GetValueOrDefault()
										&& availableLimit.HasValue
											&& minAvailableLimit.HasValue;
								}
							}
							return true;
						});

				return new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = phoneNumberBlockLimits
				};
			}, id, minAvailableLimit);
		}

		//---------------------------------------------------------------------
		[ActionName("availablePhoneNumberBlockTypes")]
		public HttpResponseMessage GetAvailablePhoneNumberBlockTypes(
			string id,
			int? minAvailableLimit = null)
		{
			return ExecuteControllerAction("OrganizationsController.GetAvailablePhoneNumberBlockTypes", () =>
				new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = GetAvailableOrganizationReferenceResources<PhoneNumberBlockType>(id, PhoneNumberBlockType.ApsType, minAvailableLimit).OrderBy(
						data => data.Service,
						Comparer<PhoneNumberBlockType>.Create((a, b) =>
						{
							// Block types are ordered by block size, then by ordinal name. So
							// entries of size 10 "B", 5 "Z" and 10 "A" come out as 5 Z, 10 A, 10
							// B.
							var compareResult = a.BlockSize.CompareTo(b.BlockSize);
							if (compareResult == 0)
							{
								compareResult = String.Compare(a.Name, b.Name, StringComparison.Ordinal);
							}
							return compareResult;
						}))
				}, id, minAvailableLimit);
		}

		//---------------------------------------------------------------------
		[ActionName("actualLyncIntegrationSettings")]
		public HttpResponseMessage GetActualLyncIntegrationSettings(string id)
		{
			return ExecuteControllerAction("OrganizationsController.GetActualLyncIntegrationSettings", () =>
				new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = GetActualLyncIntegrationSettings(ApsContext, id)
				}, id);
		}

		internal static IGlobalSettings GetActualLyncIntegrationSettings(ApsApiContext apsContext, string organizationId)
		{
			var apsController = new ApsControllerService(apsContext.NonTransactionalContext);
			// Both relation lists are requested at once and awaited through Result. First requires
			// the organization to have a LyncIntegration, while a missing profile passes null to
			// GlobalSettings.Get.
			var lyncIntegrationTask = apsController.Resources[organizationId].GetRelation(OrganizationRelationNames.LyncIntegration).ListAsync<LyncIntegration>();
			var organizationProfileTask = apsController.Resources[organizationId].GetRelation(OrganizationRelationNames.OrganizationProfile).ListAsync<OrganizationProfile>();

			return GlobalSettings.Get(lyncIntegrationTask.Result.First(), organizationProfileTask.Result.FirstOrDefault());
		}

		//---------------------------------------------------------------------
		[ActionName("uploadAudioFile")]
		public HttpResponseMessage UploadAudioFile(
			string id,
			string name,
			string rgServiceIdentity)
		{
			return ExecuteControllerAction("OrganizationsController.UploadAudioFile", () =>
			{
				// Both values arrive URL-encoded in the query.
				rgServiceIdentity = HttpUtility.UrlDecode(rgServiceIdentity);
				name = HttpUtility.UrlDecode(name);

				// The body is the audio file as base64 text, and Result blocks until it has been
				// read.
				var body = Request.Content.ReadAsStringAsync().Result;
				var bodyBytes = Convert.FromBase64String(body);

				// The temporary file gets a new GUID name under App_Data/Files and keeps the
				// extension of the given name, so greeting.wav becomes a GUID followed by .wav.
				var fileName = Path.Combine(System.Web.HttpRuntime.AppDomainAppPath, "App_Data/Files/" + Guid.NewGuid() + Path.GetExtension(name));
				try
				{
					using (FileStream fs = File.Open(fileName, FileMode.Create))
					{
						fs.Write(bodyBytes, 0, bodyBytes.Length);
					}

					var apsController = new ApsControllerService(ApsContext);
					var organization = apsController.Resources[id].Get<Organization>();
					LogHelper.Debug("retrieveing global settings for voice greeting.");
					var lyncIntegration = apsController.GetResourceByHref<LyncIntegration>(organization.LyncIntegration.APS.Href).Get();
					var globals = GlobalSettings.Get(lyncIntegration);
					LogHelper.Debug("Global settings are received.");

					var actionProcessor = new LyncActionProcessor(globals);
					var importAudioFileAction = new ImportAudioFileAction(name, fileName, rgServiceIdentity);
					actionProcessor.Add(importAudioFileAction);
					actionProcessor.Execute();

					// An empty result from the import action is treated as failure, since there is
					// no id to return to the caller.
					if (string.IsNullOrEmpty(importAudioFileAction.Result))
					{
						throw new ApplicationException(Resources.LocalizableMessages.AudioFileUnknownImportedId);
					}

					return new ControllerActionResult
					{
						Code = HttpStatusCode.OK,
						ResponseContent = importAudioFileAction.Result
					};
				}
				catch
				{
					throw;
				}
				finally
				{
					// The temporary file is removed whether the import succeeds or throws,
					// including when writing it failed part way.
					if (File.Exists(fileName))
					{
						File.Delete(fileName);
					}
				}
			}, id);
		}

		//---------------------------------------------------------------------
		[ActionName("newUserLicense")]
		public HttpResponseMessage PostNewUserLicense(string id, UserLicense userLicense)
		{
			// Always fails with NotSupportedException; user licenses are created by POSTing to the
			// userLicenses service.
			return ExecuteControllerAction("OrganizationsController.PostNewUserLicense", (Func<HttpStatusCode>)(() => { throw new NotSupportedException("Use POST to /userLicenses/"); }), id, userLicense);
		}

		//---------------------------------------------------------------------
		[ActionName("enable"), AcceptVerbs("PUT")]
		public HttpResponseMessage Enable(string id)
		{
			return ExecuteControllerAction("OrganizationsController.Enable", () => this.UpdateOrganizationResources(id, true), id);
		}

		//---------------------------------------------------------------------
		[ActionName("disable"), AcceptVerbs("PUT")]
		public HttpResponseMessage Disable(string id)
		{
			return ExecuteControllerAction("OrganizationsController.Disable", () => this.UpdateOrganizationResources(id, false), id);
		}

		//---------------------------------------------------------------------
		[ActionName(UserLicenseChangedEventName)]
		public HttpResponseMessage OnUserLicenseChanged(string id, EventNotification notification)
		{
			return ExecuteControllerAction("OrganizationsController.OnUserLicenseChanged", () =>
			{
				UserLicense userLicense;
				PhoneNumber userPhoneNumber;
				ApsResourceContainer userResource;
				APSServiceUser user;

				try
				{
					// Loads the changed license, its optional phone number and the owning service
					// user. A NotFound from any of these reads answers the notification with OK
					// and changes nothing.
					userLicense = ApsController.Resources[notification.Source.Id].Get<UserLicense>();
					userPhoneNumber = userLicense.PhoneNumber == null
						? null
						: ApsController.Resources[userLicense.PhoneNumber.APS.Id].Get<PhoneNumber>();
					userResource = new ApsControllerService(ApsContext.GetResourceContext(userLicense.APS.Id))
						.Resources[userLicense.ServiceUserId];
					user = userResource.Get<APSServiceUser>();
				}
				catch (ApsException ex)
				{
					if (ex.Code == HttpStatusCode.NotFound)
					{
						// User license was removed: ignore this notification for now
						return HttpStatusCode.OK;
					}
					throw;
				}

				// A missing phone number, a missing system number and a missing extension all
				// become empty strings for the comparison below.
				var phoneNumber = userPhoneNumber == null || string.IsNullOrEmpty(userPhoneNumber.SystemNumber)
					? String.Empty
					: userPhoneNumber.SystemNumber;
				var extension = userLicense.Extension == null ? String.Empty : userLicense.Extension.ToString();

				// Skipped for users that are being unprovisioned or are deleted. Null fields
				// compare as empty, so a null TelWork against an empty system number counts as
				// equal and nothing is written. Only a real difference sends a partial update of
				// telWork and telVoice.
				if (user.APS.Status != APSResourceStatuses.Unprovisioning && user.APS.Status != "aps:deleted"
					&& ((user.TelWork ?? "") != phoneNumber || (user.TelVoice ?? "") != extension))
				{
					userResource.Put(new { telWork = phoneNumber, telVoice = extension });
				}

				return HttpStatusCode.OK;
			}, id, notification);
		}

		#endregion

		#region Utilities

		//---------------------------------------------------------------------
		private static void ScheduleOrganizationInitialization(ApsApiContext apsContext, Organization organization)
		{
			// The ten-second delay runs on a thread-pool task, so Post's response is not held, and
			// the caller never observes the outcome of the initialization.
			Task.Factory.StartNew(() =>
			{
				Thread.Sleep(TimeSpan.FromSeconds(10));
				OrganizationInitialization(apsContext, organization.APS.Id);
			});
		}

		//---------------------------------------------------------------------
		internal static bool CheckOrganizationsInitialization(HttpRequestMessage httpRequest)
		{
			// Returns true as soon as background initialization has been started, and false when
			// the request carries no valid APS context, in which case nothing is started.
			if (ApsApiContext.IsValid(httpRequest))
			{
				var store = GetStore();
				var apsContext = new ApsApiContext(store, httpRequest, LyncApsControllerBase.UseHttpContextRequestHostInternal).NonTransactionalContext;
	            var applicationApsController = new ApsControllerService(apsContext);

				// Do initialization asynchronously to avoid deadlocks
				Task.Factory.StartNew(
					() =>
					{
						// Each organization whose APS status is ready is initialized in turn on
						// the background task.
						foreach (var organization in applicationApsController
							.GetResources<Organization>(Organization.ApsType)
							.Filter(new ApsResourceFilter(
								ApsResourceFilter.ByValue(APSComponent.AttributeApsStatus, APSResourceStatuses.Ready, ApsResourceFilterConditionRelationalOperation.Equal)
							)).List())
						{
							OrganizationInitialization(apsContext, organization.APS.Id);
						}
					});
				return true;
			}
			return false;
		}

		//---------------------------------------------------------------------
		private static void OrganizationInitialization(ApsApiContext apsContext, string id)
		{
			// Avoid deadlocks while requesting the same Service Provider DB from the within the same thread
			apsContext = apsContext.NonTransactionalContext;

			// Uses the application context, where the profile relation and the status change are
			// made.
			var appController = new ApsControllerService(apsContext.ApplicationContext);
			var resource = appController.Resources[id];

			var profile = GetOrganizationProfileFromResources(apsContext, id);
			if (profile != null)
			{
				// Links the first profile found, if there is one. The status is set to lync:ready
				// whether or not a profile exists.
				resource.GetRelation(OrganizationRelationNames.OrganizationProfile).Create(profile);
			}
			resource.UpdateStatus("lync:ready");
		}

		//---------------------------------------------------------------------
		private static OrganizationProfile GetOrganizationProfileFromResources(ApsApiContext apsContext, string id)
		{
			// Avoid deadlocks while requesting the same Service Provider DB from the within the same thread
			apsContext = apsContext.NonTransactionalContext;

			// Returns the first OrganizationProfile visible in the organization's resource
			// context, or null when there is none.
			var organizationController = new ApsControllerService(apsContext.GetResourceContext(id));

			return organizationController
				.GetResources<OrganizationProfile>(OrganizationProfile.ApsType)
				.List()
				.FirstOrDefault();
		}

		//---------------------------------------------------------------------
		private Organization GetOldOrganization(string id)
		{
			// Read outside the request transaction, giving the stored values that Put compares
			// against and Delete acts on.
			var apsController = new ApsControllerService(this.ApsContext.NonTransactionalContext);
			return apsController.Resources[id].Get<Organization>();
		}

		//---------------------------------------------------------------------
		private IEnumerable<APSSubscriptionResourceData<T>> GetAvailableOrganizationReferenceResources<T>(
			string resourceId,
			string apsType,
			int? minAvailableLimit = null) where T : IAPSResource
		{
			var organizationController = new ApsControllerService(ApsContext);
			var organization = organizationController.Resources[resourceId].Get<Organization>();

			// Same availability rule as GetAvailablePhoneNumberBlockLimits, applied to each item's
			// Resource. The filter is deferred until the result is enumerated.
			var resources = organizationController
				.GetReferencesLimitsBySubscriptionId<T>(apsType, organization.Subscription.APS.Id).Where(item =>
				{
					if (minAvailableLimit.HasValue)
					{
						var limit = item.Resource.Limit;
						if (limit.HasValue)
						{
							var usage = item.Resource.Usage;
							var availableLimit = limit - usage;
							return availableLimit.GetValueOrDefault() >= minAvailableLimit.GetValueOrDefault() && availableLimit.HasValue && minAvailableLimit.HasValue;
						}
					}
					return true;
				});
			return resources;
		}

		//---------------------------------------------------------------------
		private HttpStatusCode UpdateOrganizationResources(string organizationId, bool enable)
		{
			var organization = this.ApsController.Resources[organizationId].Get<Organization>();

			if (!this.IsDemoMode)
			{
				var lyncIntegration = this.ApsController.Resources[organization.LyncIntegration.APS.Id].Get<LyncIntegration>();
				var globals = GlobalSettings.Get(lyncIntegration);
				var actionProcessor = new LyncActionProcessor(globals);

				// Both listings run concurrently, and each continuation adds its action to the
				// shared processor. WaitAll must finish before Execute so that both actions are
				// queued. A failed listing makes its continuation's Result throw, and WaitAll
				// rethrows that.
				var userLicensesTask = this.ApsController
					.GetResourcesByHref<UserLicense>(organization.UserLicenses.APS.Href, UserLicense.ApsType)
					.ListAsync()
					.ContinueWith(
						usersTask => actionProcessor.Add(
							new UpdateUsersAction(
								globals.PreferredDomainController,
								usersTask.Result.Select(
									user => user.Login),
								enable)));

				// Voice greeting workflows are switched on or off by the identity of each
				// greeting's workflow.
				var voiceAppTask = this.ApsController
					.GetResourcesByHref<VoiceGreeting>(organization.VoiceGreetings.APS.Href, VoiceGreeting.ApsType)
					.ListAsync()
					.ContinueWith(
						vgTask => actionProcessor.Add(
							new UpdateRgWorkflowsAction(
								vgTask.Result.Select(vg => vg.Workflow.Identity),
								enable)));

				Task.WaitAll(userLicensesTask, voiceAppTask);
				actionProcessor.Execute();
			}

			// AD bindings are created only on enable, in demo mode too, and the count is logged
			// only when at least one was made.
			if (enable)
			{
				// Only one way to create ADBinding: triggering organization enabling with all OK state of user licenses. 
				var createdAdBindings = LyncIntegrationController.CreateOrganizationADBindings(organization, this.ApsContext, this.ApsController);
				if (createdAdBindings > 0)
				{
					LogHelper.Info(String.Format("Created AD bindings for {0} user licenses.", createdAdBindings));
				}
			}

			return HttpStatusCode.OK;
		}

		//---------------------------------------------------------------------
		private static void ChangeFederationSettings(
			Organization organization,
			LyncIntegration lyncIntegration,
			ApsControllerService apsController)
		{
			int userCount;
			var usersDone = 0;
			// One settings object and one processor serve every page of users.
			var globals = GlobalSettings.Get(lyncIntegration);
			var actionProcessor = new LyncActionProcessor(globals);

			do
			{
				// Fetches ready user licenses in pages of 20, starting at usersDone; a full page
				// loops again and a shorter one ends the loop. Example: 45 users give pages of 20,
				// 20 and 5. Exactly 40 give 20, 20 and an empty page, which adds no action.
				var users = apsController.Resources[organization.APS.Id].GetRelation<UserLicense>(OrganizationRelationNames.UserLicenses).Filter(new ApsResourceFilter(
					ApsResourceFilter.ByValue(APSComponent.AttributeApsStatus, APSResourceStatuses.Ready, ApsResourceFilterConditionRelationalOperation.Equal),
					ApsResourceFilter.ByRange(usersDone, 20)
				)).List().Select(user => user.Login).ToArray();
				userCount = users.Length;
				usersDone += users.Length;

				if (users.Length > 0)
				{
					var changeFederationAction = new ChangeTenantFederationAction(
						globals.PreferredDomainController,
						users,
						organization.EnableFederation,
						organization.FederatedDomains);
					actionProcessor.Add(changeFederationAction);
					actionProcessor.Execute();

					// A true Result from the action returns early, and the remaining pages are not
					// processed.
					if (changeFederationAction.Result)
					{
						return;
					}
				}
			}
			while (userCount == 20);
		}

        #endregion
    }
}
