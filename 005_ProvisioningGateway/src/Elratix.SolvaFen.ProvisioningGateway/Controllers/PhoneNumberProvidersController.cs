/*
 * Serves the platform callbacks for phone number providers, most of which just return OK, plus
 * custom actions used when creating or updating a provider. GetProviderBlocks gathers the blocks
 * of all of the provider's block types in parallel tasks. It attaches to each block its
 * subscription and account info, and fetches a subscription only when the blocks alone don't
 * supply its account id and PA subscription id. The other actions list a block's numbers, add a
 * range of numbers to a block through a callbacks facade, and delete a single number after
 * checking that its block type belongs to the given provider.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Web.Http;

namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
	using Models;
	using BusinessLogic;
	using APSCommon.WebApi;
	using APSCommon.WebApi.ApsApi;
	using APSCommon.WebApi.Models;

	public class PhoneNumberProvidersController : LyncApsControllerBase
	{
		public HttpResponseMessage Get(string id)
		{
			return NotImplemented("PhoneNumberProvidersController.Get", id);
		}

		public HttpResponseMessage Post(PhoneNumberProvider provider)
		{
			return ExecuteControllerAction("PhoneNumberProvidersController.Post", () =>
			{
				return HttpStatusCode.OK;
			}, provider);
		}

		public HttpResponseMessage Put(string id, PhoneNumberProvider provider)
		{
			return ExecuteControllerAction("PhoneNumberProvidersController.Put", () =>
			{
				return HttpStatusCode.OK;
			}, id, provider);
		}

		public HttpResponseMessage Delete(string id)
		{
			return ExecuteControllerAction("PhoneNumberProvidersController.Delete", () =>
			{
				return HttpStatusCode.OK;
			}, id);
		}

		public HttpResponseMessage Post(string id, string relation)
		{
			return ExecuteControllerAction("PhoneNumberProvidersController.PostLink", () =>
			{
				return HttpStatusCode.OK;
			}, id, relation);
		}

		public HttpResponseMessage Delete(string id, string relation, string linked_id)
		{
			return ExecuteControllerAction("PhoneNumberProvidersController.DeleteLink", () =>
			{
				return HttpStatusCode.OK;
			}, id, relation, linked_id);
		}

		/// <summary>
		/// Method for getting the list of blocks related to specified provider.
		/// It is valid only for new provider creation path (not for update). 
		/// </summary>
		/// <param name="id">Provider id</param>
		/// <returns>Blocks list</returns>
		[ActionName("providerBlocks")]
		public HttpResponseMessage GetProviderBlocks(string id)
		{
			return ExecuteControllerAction("PhoneNumberProvidersController.GetProviderBlocks", () =>
			{
				// All accounts are listed once in the background and indexed by APS id; each
				// block-type continuation waits on this task when it looks up an account.
				Task<Dictionary<string, APSAccount>> accountsTask =
					NonTransactionalApsController.GetResources<APSAccount>(APSAccount.ApsType).ListAsync().ContinueWith(task =>
						task.Result.ToDictionary(account => account.APS.Id));

				// These maps are shared by the continuations of every block type, so ids learned
				// from blocks of one type can spare a fetch for another, and what is present at
				// any moment depends on which tasks have already run. TryAdd keeps the first value
				// seen for a subscription.
				var subscriptionId2AccountIdMap = new ConcurrentDictionary<string, string>();
				var subscriptionId2PASubscriptionIdMap = new ConcurrentDictionary<string, int>();

				var blocks = ApsController.Resources[id].GetRelation<PhoneNumberBlockType>("blockTypes").List().Select(
					blockType => NonTransactionalApsController.Resources[blockType.APS.Id].GetRelation<PhoneNumberBlockEx>("blocks")
					.ListAsync().ContinueWith(task =>
					{
						PhoneNumberBlockEx[] blockTypeBlocksList = task.Result.ToArray();

						// Records the account id and PA subscription id per subscription from
						// whichever blocks carry them, so other blocks of the same subscription
						// can reuse them.
						foreach (var block in blockTypeBlocksList)
						{
							if (!string.IsNullOrEmpty(block.AccountId))
							{
								subscriptionId2AccountIdMap.TryAdd(block.SubscriptionId, block.AccountId);
							}
							if (block.PASubscriptionId != null)
							{
								subscriptionId2PASubscriptionIdMap.TryAdd(block.SubscriptionId, block.PASubscriptionId.Value);
							}
						}

						Task<APSSubscriptionEx> getFromPaContainer(PhoneNumberBlockEx block)
						{
							// Fetches when the account id or the PA subscription id is missing
							// from both the block and the maps, unless the block is unprovisioning
							// or deleted. Example: a block with no AccountId whose subscription s1
							// already maps to a1, and whose PASubscriptionId is set, is not
							// fetched.
							if ((block.AccountId == null && !subscriptionId2AccountIdMap.ContainsKey(block.SubscriptionId) ||
								(block.PASubscriptionId == null && !subscriptionId2PASubscriptionIdMap.ContainsKey(block.SubscriptionId))) &&
								!(block.APS.Status == "aps:unprovisioning" || block.APS.Status == "aps:deleted"))
							{
								return NonTransactionalApsController.Resources.Cache[block.SubscriptionId].GetAsync<APSSubscriptionEx>();
							}
							else
							{
								// Builds the subscription from known values: the account id comes
								// from the block or the map, else null; the PA subscription id
								// comes from the block or the map, else -1.
								return Task.Factory.StartNew(() => new APSSubscriptionEx
								{
									APS = new APSResourceInfo { Id = block.SubscriptionId },
									Account = new APSRelation
									{
										APS = new APSRelationStruct { Id = block.AccountId ?? (subscriptionId2AccountIdMap.ContainsKey(block.SubscriptionId) ? subscriptionId2AccountIdMap[block.SubscriptionId] : null) }
									},
									SubscriptionId = block.PASubscriptionId ?? (subscriptionId2PASubscriptionIdMap.ContainsKey(block.SubscriptionId) ? subscriptionId2PASubscriptionIdMap[block.SubscriptionId] : -1)
								});
							}
						}

						// Starts one subscription task per block, keyed by the block object
						// itself.
						var subscriptionsTasks = blockTypeBlocksList.ToDictionary(block => block, getFromPaContainer);

						foreach (var blockSubscription in subscriptionsTasks)
						{
							// Result blocks until this block's subscription is available.
							blockSubscription.Key.Subscription = blockSubscription.Value.Result;
							APSAccount account;

							// A null account id, or one absent from the account list, yields an
							// empty APSAccount rather than null.
							blockSubscription.Key.Subscription.AccountInfo = blockSubscription.Key.Subscription.Account.APS.Id != null && accountsTask.Result.TryGetValue(blockSubscription.Key.Subscription.Account.APS.Id, out account)
								? account
								: new APSAccount();
						}

						return blockTypeBlocksList;
					})).ToArray();


				// Waits on each block-type task in turn and flattens their blocks into one array.
				PhoneNumberBlockEx[] all = blocks.Select(blockTypeBlocksListTask => blockTypeBlocksListTask.Result).SelectMany(blocksPerBlockType => blocksPerBlockType).ToArray();
				return new ControllerActionResult { Code = HttpStatusCode.OK, ResponseContent = all };
			}, id);
		}

		/// <summary>
		/// Method for getting the list of phone numbers of the specified block.
		/// It is valid only for update provider path (not for creation). 
		/// </summary>
		/// <param name="blockId">Block id</param>
		/// <returns>Block Numbers list</returns>
		[ActionName("blockNumbers")]
		public HttpResponseMessage GetBlockNumbers(string blockId)
		{
			return ExecuteControllerAction("PhoneNumberProvidersController.GetBlockNumbers", () =>
			{
				// Returns every number currently linked to the block, without filtering.
				return new ControllerActionResult
				{
					Code = HttpStatusCode.OK,
					ResponseContent = ApsController.Resources[blockId].GetRelation<PhoneNumber>("phoneNumbers").List()
				};
			}, blockId);
		}


		/// <summary>
		/// Adds range of phone numbers according to request parameters
		/// </summary>
		/// <param name="request">Range data</param>
		/// <returns>Status code</returns>
		[HttpPost]
		[ActionName("addNumbersRangeToBlock")]
		public HttpResponseMessage AddNumbersRangeToBlock(string id, [FromBody] AddNumbersRangeRequest request)
		{
			return ExecuteControllerAction("PhoneNumberProvidersController.AddNumbersRangeToBlock", () =>
			{
				// The facade is built with a file-based certificate store; the target block and
				// the range bounds come from the request body, not the route id.
				var facade = new YYYCallbacksFacade(new FileCertificatesStore());
				facade.AddRangeOfNumbers(ApsContext, request.blockId, request.fromNumber, request.toNumber);

				return HttpStatusCode.OK;
			}, id, request);
		}


		/// <summary>
		/// Delete phone number object
		/// </summary>
		/// <param name="id">Phone number identifier</param>
		/// <returns>Status code</returns>
		[ActionName("providerNumbers")]
		[System.Web.Http.AcceptVerbs("DELETE")]
		public HttpResponseMessage DeletePhoneNumber(string id, string phoneNumberId)
		{
			return ExecuteControllerAction("PhoneNumberProvidersController.DeletePhoneNumber", () =>
			{
				// Reads through the application context rather than the request's context.
				var controllerContainer = new ApsControllerService(ApsContext.ApplicationContext);
				ApsResourceContainer phoneNumberContainer = controllerContainer.Resources[phoneNumberId];

				PhoneNumber phoneNumber = phoneNumberContainer.Get<PhoneNumber>();
				// When Get yields null, nothing is removed and the call still returns OK.
				if (phoneNumber != null)
				{
					// Walks from the number to its block and then its block type to reach the
					// owning provider.
					PhoneNumberBlock block = controllerContainer.Resources[phoneNumber.Block.APS.Id].Get<PhoneNumberBlock>();
					PhoneNumberBlockType blockType = controllerContainer.Resources[block.BlockType.APS.Id].Get<PhoneNumberBlockType>();

					if (blockType.Provider.APS.Id != id)
					{
						// Refuses with 403 when the number's block type belongs to another
						// provider, before anything is removed.
						throw new ApsException(HttpStatusCode.Forbidden, "Selected phone number does not belong to the specified provider");
					}

					phoneNumberContainer.Remove();
				}

				return HttpStatusCode.OK;
			}, id, phoneNumberId);
		}
	}
}
