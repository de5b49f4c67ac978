/*
 * Sends phone-number provisioning requests to a provider API: assigning and unassigning single
 * numbers, and requesting and releasing number blocks. Each public method loads the relevant APS
 * resource through an ApsControllerService and resolves the provider URL through GetAccessPoint.
 * Only when that URL is non-empty does it build a YYYApiClient and send a request. Every request
 * carries the block's PASubscriptionId, or -1 when that is null. The class keeps no state of its
 * own, so its methods can be called in any order.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic
{
    using System;
    using System.Configuration;
    using System.Threading.Tasks;

    using Elratix.APSCommon.WebApi.ApsApi;

    using Elratix.SolvaFen.ProvisioningGateway.Models;
    using Elratix.SolvaFen.ProvisioningGateway.Resources;
    using System.Net.Http;

    public class LyncPhonesManagementFacade
    {
        /// <summary>
        /// Get access point for Provider API
        /// </summary>
        /// <param name="block">Phone Number Block for whihc access point is requested</param>
        /// <returns>Provider API Access Point</returns>
        private string GetAccessPoint(ApsApiContext apsContext, PhoneNumberBlock block)
        {
            // The same configured URL is returned for every block. A missing ProviderApiUrl key
            // yields null, and each caller then skips the provider call entirely.
            return ConfigurationManager.AppSettings["ProviderApiUrl"];
        }

        /// <summary>
        /// Returns UserProfile name
        /// </summary>
        /// <param name="apsService">Context for operation</param>
        /// <param name="userLicense">License</param>
        private string GetUserProfileName(ApsControllerService apsService, UserLicense userLicense)
        {
            // Fails only when neither a profile object nor a profile id is present on the license.
            if (userLicense.UserProfile == null && string.IsNullOrEmpty(userLicense.LyncUserProfileId))
            {
                throw new ApplicationException(LocalizableMessages.UndefinedUserProfile);
            }

            // The profile is always loaded from APS by LyncUserProfileId, and only its Name is
            // passed on to the provider.
            UserProfile profile = apsService.Resources[userLicense.LyncUserProfileId].Get<UserProfile>();
            return profile.Name;
        }

        /// <summary>
        /// Assigns number provided to the user
        /// </summary>
        /// <param name="context">Current context applied</param>
        /// <param name="userLicenseTask">Task which returns user license</param>
        /// <param name="blockApsResourceId">Phone number block</param>
        /// <param name="phoneNumber">Phone to be placed in the phone block</param>
        public void AssignNumber(ApsApiContext context, Task<UserLicense> userLicenseTask, string blockApsResourceId, string phoneNumber)
        {
            // Uses the incoming context directly, whereas UnassignNumber and RequestNumbersBlock
            // first switch to the resource context of the block or block type.
            ApsControllerService controllerService = new ApsControllerService(context);
            PhoneNumberBlock block = controllerService.Resources[blockApsResourceId].Get<PhoneNumberBlock>();
            string accessPoint = GetAccessPoint(context, block);

            if (!string.IsNullOrEmpty(accessPoint))
            {
                var providerApiClient = new YYYApiClient(accessPoint);

                // The initializer runs only inside this branch, so userLicenseTask.Result is
                // waited on only when a provider URL exists. A faulted task rethrows here wrapped
                // in an AggregateException. If GetUserProfileName throws, nothing is sent.
                providerApiClient.AssignNumber(new AssignNumberRequest
                {
                    subscriptionId = block.PASubscriptionId ?? -1,
                    profileName = GetUserProfileName(controllerService, userLicenseTask.Result),
                    phoneNumber = phoneNumber
                });
            }
        }

        public void UnassignNumber(ApsApiContext context, PhoneNumber number)
        {
            string blockId = number.Block.APS.Id;
            // The block id comes from the number's Block relation, and the service is scoped to
            // that block's resource context before the block is read.
            ApsControllerService controllerService = new ApsControllerService(context.GetResourceContext(blockId));
            PhoneNumberBlock block = controllerService.Resources[blockId].Get<PhoneNumberBlock>();
            string accessPoint = GetAccessPoint(context, block);

            if (!string.IsNullOrEmpty(accessPoint))
            {
                var providerApiClient = new YYYApiClient(accessPoint);
                providerApiClient.UnassignNumber(new UnassignNumberRequest
                {
                    subscriptionId = block.PASubscriptionId ?? -1,
                    phoneNumber = number.Number
                });
            }
        }

        /// <summary>
        /// Requests a phone number block from the provider API and returns the size of the block.
        /// </summary>
        /// <param name="context">Current context applied</param>
        /// <param name="block">The phone number block being requested.</param>
        public int RequestNumbersBlock(ApsApiContext context, PhoneNumberBlock block)
        {
            string blockTypeId = block.BlockType.APS.Id;
            ApsControllerService controllerService = new ApsControllerService(context.GetResourceContext(blockTypeId));
            // The block type is needed for its BlockType code in the request and for its BlockSize
            // as the fallback result.
            PhoneNumberBlockType blockType = controllerService.Resources[blockTypeId].Get<PhoneNumberBlockType>();

            string accessPoint = GetAccessPoint(context, block);

            if (!string.IsNullOrEmpty(accessPoint))
            {
                var providerApiClient = new YYYApiClient(accessPoint);

                var request = new RequestBlockRequest
                {
                    blockId = block.APS.Id,
                    subscriptionId = block.PASubscriptionId ?? -1,
                    blockType = blockType.BlockType
                };
                var requestBlockResponse = providerApiClient.RequestBlock(request);

                // The provider's answer takes precedence when present. For example, a response
                // with blockSize 50 returns 50, while a null response falls back to the block
                // type's configured BlockSize.
                return requestBlockResponse != null ? requestBlockResponse.blockSize : blockType.BlockSize;
            }
            // With no provider URL configured, the provider is never contacted and the block
            // type's configured size is returned.
            return blockType.BlockSize;

        }

        public void ReleaseNumbersBlock(ApsApiContext context, string id)
        {
            ApsControllerService controllerService = new ApsControllerService(context);
            PhoneNumberBlock block = controllerService.Resources[id].Get<PhoneNumberBlock>();

            string accessPoint = GetAccessPoint(context, block);

            if (!string.IsNullOrEmpty(accessPoint))
            {
                var providerApiClient = new YYYApiClient(accessPoint);
                // The id passed in serves both to load the block and as the blockId sent to the
                // provider.
                providerApiClient.ReleaseBlock(new ReleaseBlockRequest { blockId = id, subscriptionId = block.PASubscriptionId ?? -1 });
            }
        }
    }
}
