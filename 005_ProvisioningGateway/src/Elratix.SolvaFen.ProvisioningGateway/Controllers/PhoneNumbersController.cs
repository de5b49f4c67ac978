/*
 * Serves the APS REST calls for phone number resources. Creating a number is refused, a plain put
 * or delete answers OK, and posting a relation links the number to a voice greeting or user
 * license by writing assignee fields onto the number. Uniqueness validation locks each number in
 * sorted order, queries APS in batches of ten and throws a localized error listing numbers that
 * already exist. Unlinking clears those fields, and outside demo mode a license unlink also
 * unassigns the number through the phone facade.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups;
using Elratix.SolvaFen.ProvisioningGateway.Resources;

namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
	public class PhoneNumbersController : LyncApsControllerBase
	{
		internal const string ServiceName = "phoneNumbers";

		/// <summary>
		/// Shared by all requests; lock objects are keyed by the number string, so concurrent
		/// validations of the same number run one at a time.
		/// </summary>
		private static readonly LockHelper<string> ValidationLockHelper = new LockHelper<string>();

		/// <summary>
		/// GET /phoneNumbers/{id}
		/// </summary>
		public HttpResponseMessage Get(string id)
		{
			return NotImplemented("PhoneNumbersController.Get", id);
		}

		internal static void ValidatePhoneNumbersUnique(ApsApiContext apsContext, params PhoneNumber[] phoneNumbers)
		{
			ValidatePhoneNumbersUnique(apsContext, (IEnumerable<PhoneNumber>)phoneNumbers);
		}

		internal static void ValidatePhoneNumbersUnique(ApsApiContext apsContext, IEnumerable<PhoneNumber> phoneNumbers)
		{
			// Locks are taken in sorted number order so two callers with overlapping sets acquire
			// them in the same sequence and cannot deadlock each other.
			var toLock = phoneNumbers.OrderBy(number => number.Number).Select(number => ValidationLockHelper.GetLockObject(number.Number)).ToArray();

			foreach (var lockObject in toLock)
			{
				Monitor.Enter(lockObject);
			}
			try
			{
				var apsService = new ApsControllerService(apsContext.NonTransactionalContext);

				// Numbers are grouped by index divided by ten, each group becoming one OR filter:
				// 25 numbers give queries of 10, 10 and 5, all started before any result is read.
				var tasks = phoneNumbers
					.Select((number, i) => new KeyValuePair<int, PhoneNumber>(i, number))
					.GroupBy(pair => pair.Key / 10)
					.Select(items => new ApsResourceFilter(ApsResourceFilter.ByAnyCondition(items
							.Select(item => ApsResourceFilter.ByValue("number", item.Value.Number))
							.ToArray())))
					.Select(filter => apsService.GetResources<PhoneNumber>("http://www.elratix.com/LyncHPv2/phoneNumber/1.0").Filter(filter).ListAsync())
					.ToArray();

				// Reading each Result blocks until every query finishes; any resource returned
				// means that number already exists.
				var invalidNumbers = (from task in tasks from number in task.Result select number).ToArray();

				if (invalidNumbers.Any())
				{
					// The message parameter is keyed by the service name and holds the display
					// numbers joined with commas.
					throw new ParametrizedException(LocalizableMessages.PhoneNumberDuplicated,
					                                new Dictionary<string, string> { { ServiceName, string.Join(", ", invalidNumbers.Select(number => number.DisplayNumber)) } });
				}
			}
			finally
			{
				foreach (var lockObject in toLock)
				{
					Monitor.Exit(lockObject);
					lockObject.Dispose();
				}
			}
		}

		public HttpResponseMessage Post(PhoneNumber number)
		{
			// Always answers 403 through the shared action wrapper.
			return ExecuteControllerAction("PhoneNumbersController.Post", () => new ControllerActionResult { Code = HttpStatusCode.Forbidden, ResponseContent = "Only application can create phone numbers" }, number);
		}

		public HttpResponseMessage Put(string id, PhoneNumber number)
		{
			return ExecuteControllerAction("PhoneNumbersController.Put", () => HttpStatusCode.OK, id, number);
		}

		public HttpResponseMessage Delete(string id)
		{
			return ExecuteControllerAction("PhoneNumbersController.Delete", () => HttpStatusCode.OK, id);
		}

		// POST /phoneNumbers/{id}/{relation}
		public HttpResponseMessage Post(string id, string relation, APSResource resource)
		{
			return ExecuteControllerAction("PhoneNumbersController.Post.Relation",()=>{
				switch (relation)
				{
					case "voiceGreeting":
						var voiceGreetingTask = ApsController.Resources[resource.APS.Id].GetAsync<VoiceGreeting>();
						// The greeting name becomes the assignee and its workflow's primary URI
						// the owner SIP; no license task is passed, so the facade is not called.
						return AssignTo(id, voiceGreetingTask.ContinueWith(task => task.Result.Name), voiceGreetingTask.ContinueWith(task => task.Result.Workflow.PrimaryUri), "greeting");
					case "userLicense":

						var userLicenseTask = ApsController.Resources[resource.APS.Id].GetAsync<UserLicense>();
						// The license display name becomes the assignee and "sip:" plus its login
						// the owner SIP; passing the license task also assigns the number through
						// the facade.
						return AssignTo(id, userLicenseTask.ContinueWith(task => task.Result.DisplayName), userLicenseTask.ContinueWith(task => "sip:" + task.Result.Login), "license", userLicenseTask);
				}
				// Any other relation name is accepted with OK and changes nothing.
				return HttpStatusCode.OK;
			}, id, relation);
		}



		// DELETE /phoneNumbers/{id}/{relation}/{ linked_id}
		public HttpResponseMessage Delete(string id, string relation, string linked_id)
		{

			return ExecuteControllerAction("PhoneNumbersController.Delete", () =>
			{
				if (relation == "userLicense" || relation == "voiceGreeting")
				{
					var apsService = new ApsControllerService(ApsContext);
					var container = apsService.Resources[id];
					var phoneNumber = container.Get<PhoneNumber>();
					// A number already unprovisioning or deleted is left as it is rather than
					// written back.
					if (phoneNumber.APS.Status != APSResourceStatuses.Unprovisioning && phoneNumber.APS.Status != "aps:deleted")
					{
						phoneNumber.AssignedTo = "";
						phoneNumber.OwnerSip = null;
						phoneNumber.OwnerType = null;
						ApsController.GetApplicationResources(ServiceName)[id].Put(phoneNumber);
					}

					if (!IsDemoMode)
					{
						if (relation == "userLicense")
						{
							var lyncObjManager = new LyncPhonesManagementFacade();
							lyncObjManager.UnassignNumber(ApsContext, phoneNumber);
						}
					}
				}

				return HttpStatusCode.OK;
			}, id, relation, linked_id);
		}

		private HttpStatusCode AssignTo(string id, Task<string> assignedTo, Task<string> ownerSip, string ownerType, Task<UserLicense> userLicenseTask = null)
		{
			var container = NonTransactionalApsController.Resources[id];
			var phoneNumberTask = container.GetAsync<PhoneNumber>();
			// The field update and Put run only after the number is fetched, and wait there on the
			// assignee and SIP tasks.
			var resultTask = phoneNumberTask.ContinueWith(task =>
			{
				var phoneNumber = task.Result;
				phoneNumber.AssignedTo = assignedTo.Result;
				phoneNumber.OwnerSip = ownerSip.Result;
				phoneNumber.OwnerType = ownerType;

				ApsController.GetApplicationResources(ServiceName)[id].Put(phoneNumber);
			});

			if (!IsDemoMode && userLicenseTask != null)
			{
				var lyncObjectManager = new LyncPhonesManagementFacade();

				// Reading phoneNumberTask.Result here blocks until the number is loaded, to pass
				// its block id and number.
				lyncObjectManager.AssignNumber(ApsContext.NonTransactionalContext, userLicenseTask, phoneNumberTask.Result.Block.APS.Id, phoneNumberTask.Result.Number);
			}
			// Waiting makes a failed update surface before OK is returned.
			resultTask.Wait();

			return HttpStatusCode.OK;
		}
	}
}
