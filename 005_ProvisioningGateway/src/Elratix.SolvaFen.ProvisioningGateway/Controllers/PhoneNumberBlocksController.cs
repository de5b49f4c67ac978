/*
 * Handles the platform's create, update, delete and link callbacks for phone number blocks, plus a
 * count of a block's numbers. Creating or renaming a block first checks that no other block in the
 * organization has the same name. Creation then fills in the block type id, the PA subscription id
 * and the block size. The size comes from the block type in demo mode, or otherwise from a request
 * for numbers through the phones facade. Linking a phone number checks, under a lock keyed by
 * block id, that the block's size would not be exceeded; the same check is exposed internally as a
 * static method that takes several numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Resources;

namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
	public class PhoneNumberBlocksController : LyncApsControllerBase
	{
		internal const string ServiceName = "phoneNumberBlock";
		/// <summary>
		/// Static, so one helper is shared by every instance of this controller;
		/// ValidateBlockSizeExceed takes its lock object from it keyed by the block's APS id.
		/// </summary>
		private static readonly LockHelper<string> ValidationLockHelper = new LockHelper<string>();

		/// <summary>
		/// Get collection of resources
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public HttpResponseMessage Get(string id)
		{
			return NotImplemented("PhoneNumberBlocksController.Get", id);
		}

		/// <summary>
		/// Create new resource
		/// </summary>
		/// <param name="block"></param>
		/// <returns></returns>
		public HttpResponseMessage Post(PhoneNumberBlock block)
		{
			return ExecuteControllerAction("PhoneNumberBlocksController.Post", () =>
			{
				// Passing the block's own id excludes it from the name match, so only a different
				// block with this name makes the call fail.
				ValidateUniqueBlockName(block.Organization.APS.Id, block.APS.Id, block.Name);
				APSSubscription subscription = GetSubscriptionByBlock(block);
				block.BlockTypeId = block.BlockType.APS.Id;
				block.PASubscriptionId = subscription.SubscriptionId;
				// Demo mode takes the size from the block type's BlockSize; otherwise the size is
				// whatever the facade returns after requesting the numbers.
				if (IsDemoMode)
				{
					var blockTypeId = block.BlockType.APS.Id;
					// Reads the block type through a resource context obtained for that type's id
					// rather than through the request's own context.
					var controllerContainer = new ApsControllerService(ApsContext.GetResourceContext(blockTypeId));
					var blockType = controllerContainer.Resources[blockTypeId].Get<PhoneNumberBlockType>();
					block.Size = blockType.BlockSize;
				}
				else
				{
					var facade = new LyncPhonesManagementFacade();
					block.Size = facade.RequestNumbersBlock(ApsContext, block);
				}
				// The block, with its filled-in type id, PA subscription id and size, is returned
				// as the response content.
				return new ControllerActionResult { Code = HttpStatusCode.OK, ResponseContent = block };
			}, block);
		}

		/// <summary>
		/// Update resource
		/// </summary>
		/// <param name="id"></param>
		/// <param name="block"></param>
		/// <returns></returns>
		public HttpResponseMessage Put(string id, PhoneNumberBlock block)
		{
			return ExecuteControllerAction("PhoneNumberBlocksController.Put", () =>
			{
				// Uses the route id, not block.APS.Id, to exclude the block being updated from the
				// duplicate check.
				ValidateUniqueBlockName(block.Organization.APS.Id, id, block.Name);
				return HttpStatusCode.OK;
			}, id, block);
		}

		/// <summary>
		/// Delete resource
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public HttpResponseMessage Delete(string id)
		{
			return ExecuteControllerAction("PhoneNumberBlocksController.Delete", () =>
				{
					// In demo mode nothing is released, and the delete still reports OK.
					if (!IsDemoMode)
					{
						var facade = new LyncPhonesManagementFacade();
						facade.ReleaseNumbersBlock(ApsContext, id);
					}
					return HttpStatusCode.OK;
				}, id);
		}

		/// <summary>
		/// Link resources
		/// </summary>
		/// <param name="id"></param>
		/// <param name="relation"></param>
		/// <param name="phoneNumber"></param>
		/// <returns></returns>
		public HttpResponseMessage Post(string id, string relation, PhoneNumber phoneNumber)
		{
			return ExecuteControllerAction("PhoneNumberBlocksController.Post", () =>
			{
				// Only this number is treated as incoming; the link is refused if the block would
				// then hold more numbers than its size.
				ValidateBlockSizeExceed(id, phoneNumber);
				return HttpStatusCode.OK;
			}, id, relation);
		}

		/// <summary>
		/// Unlink resources resource
		/// </summary>
		/// <param name="id"></param>
		/// <param name="relation"></param>
		/// <param name="linked_id"></param>
		/// <returns></returns>
		public HttpResponseMessage Delete(string id, string relation, string linked_id)
		{
			return ExecuteControllerAction("PhoneNumberBlocksController.Delete", () =>
			{
				return HttpStatusCode.OK;
			}, id, relation, linked_id);
		}

		/// <summary>
		/// Method for getting phone numbers count in block.
		/// It is valid only for new provider creation path (not for update). 
		/// </summary>
		/// <param name="id">Block id</param>
		/// <returns>Count of phone numbers in block</returns>
		[ActionName("numbersCount")]
		public HttpResponseMessage GetNumbersCount(string id)
		{
			return ExecuteControllerAction("PhoneNumberBlocksController.GetNumbersCount", () =>
			{
				// Lists the block's whole phoneNumbers relation and counts the entries.
				var controllerContainer = new ApsControllerService(ApsContext);
				return new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = controllerContainer.Resources[id].GetRelation("phoneNumbers").List<PhoneNumber>().Count(),
				};
			}, id);
		}

		/// <summary>
		/// Follows block → organization → the organization's subscription, reading each resource in
		/// turn.
		/// </summary>
		private APSSubscription GetSubscriptionByBlock(PhoneNumberBlock block)
		{
			var controllerContainer = new ApsControllerService(ApsContext);
			Organization organization = controllerContainer.Resources[block.Organization.APS.Id].Get<Organization>();
			return controllerContainer.Resources[organization.Subscription.APS.Id].Get<APSSubscription>();
		}

		private void ValidateBlockSizeExceed(string id, PhoneNumber phoneNumber)
		{
			var block = ApsController.Resources[id].Get<PhoneNumberBlock>();
			ValidateBlockSizeExceed(ApsContext, block, phoneNumber);
		}

		internal static void ValidateBlockSizeExceed(ApsApiContext apsContext, PhoneNumberBlock block, params PhoneNumber[] phoneNumbers)
		{
			// A set, so a number passed twice counts only once.
			HashSet<string> numbers = new HashSet<string>();
			foreach (var phoneNumber in phoneNumbers)
			{
				numbers.Add(phoneNumber.Number);
			}

			using (var lockObject = ValidationLockHelper.GetLockObject(block.APS.Id))
			lock (lockObject)
			{
				var controllerContainer = new ApsControllerService(apsContext);
				var blockResource = controllerContainer.Resources[block.APS.Id];
				// A size of zero or below skips the check entirely.
				if (block.Size > 0)
				{
					// Incoming numbers plus the stored numbers not among them, so a number already
					// in the block is not counted twice. Example: size 10 with 9 stored and one
					// new number gives 10 and passes; an 11th distinct number gives 11 and throws.
					// If the incoming number is already stored, the total is 1 + 8 = 9.
					int blockSize = numbers.Count + blockResource.GetRelation<PhoneNumber>("phoneNumbers").List().Count(phoneNumber => !numbers.Contains(phoneNumber.Number));
					if (blockSize > block.Size)
					{
						throw new ParametrizedException(LocalizableMessages.PhoneNumberBlockExceededSize, new Dictionary<string, string>
							{
								{ "blockName", block.Name },
							});
					}
				}
			}
		}

		private void ValidateUniqueBlockName(string organizationId, string blockId, string blockName)
		{
			// Matches blocks whose name equals blockName and whose id differs from blockId.
			var filter = new ApsResourceFilter(ApsResourceFilter.ByAllConditions(
				ApsResourceFilter.ByValue("name", blockName),
				ApsResourceFilter.ByValue("aps.id", blockId, ApsResourceFilterConditionRelationalOperation.NotEqual)));

			var controllerContainer = new ApsControllerService(ApsContext.NonTransactionalContext);
			// Searches only this organization's blocks relation, so the same name may still exist
			// in another organization.
			int count = controllerContainer.Resources[organizationId].GetRelation<PhoneNumberBlock>("blocks").Filter(filter).List().Count();
			if (count > 0)
			{
				throw new ParametrizedException(LocalizableMessages.PhoneNumberBlockDuplicatedName, new Dictionary<string, string>
							{
								{ "blockName", blockName },
							});
			}
		}
	}
}
