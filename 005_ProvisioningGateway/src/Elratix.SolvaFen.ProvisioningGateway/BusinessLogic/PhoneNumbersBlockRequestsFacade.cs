/*
 * Provisions phone number blocks, service users, user licenses and phone number assignments, each
 * scoped by a numeric subscription id. Every public method first checks its required strings, then
 * resolves the subscription to its organization. It does this through the certificate store and a
 * paged search over the subscription's links, and then builds an ApsControllerService on the
 * organization's context for all further reads and writes. Errors the caller can correct surface
 * as YYYRequestValidationException, including APS 404 responses. Extensions are allocated under a
 * per-organization lock held in a static LockHelper, so reading the highest assigned extension and
 * writing the next one happen together within this process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using System.Net;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic.Exceptions;
using System.Security;
using Newtonsoft.Json;

namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic
{
	public class YYYPhoneNumbersBlockRequestsFacade{

        #region Classes

        /// <summary>
        /// Carries what the public methods need once a subscription is resolved: an
        /// organization-scoped context, the organization's APS id, its initial extension and the
        /// subscription itself.
        /// </summary>
        private class OrganizationBySubscriptionSearchResult
        {
            public ApsApiContext OrganizationContext { get; private set; }
            public String OrganizationId { get; private set; }
            public Int32? InitialExtension { get; private set; }
            public APSSubscription Subscription { get; private set; }
            public OrganizationBySubscriptionSearchResult(FileCertificatesStore.ApplicationInstanceBySubscriptionSearchResult subscriptionSearchResult, Organization organization)
            {
                // Asks the subscription's context for a resource context keyed by the
                // organization's APS id; every public method builds its ApsControllerService from
                // this context.
                this.OrganizationContext = subscriptionSearchResult.Context.GetResourceContext(organization.APS.Id);
                this.OrganizationId = organization.APS.Id;
                this.InitialExtension = organization.InitialExtension;
                this.Subscription = subscriptionSearchResult.Subscription;
            }
        }

        /// <summary>
        /// JSON shape of the entries read from the subscription's "aps/links" relation in
        /// GetOrganization, where only Id is used; a null Link is left out when serializing.
        /// </summary>
        public class APSResourceLink
        {
            [JsonProperty("name")]
            public String Name { get; set; }

            [JsonProperty("link", NullValueHandling = NullValueHandling.Ignore)]
            public String Link { get; set; }

            [JsonProperty("href")]
            public String Href { get; set; }

            [JsonProperty("id")]
            public String Id { get; set; }

            public override String ToString()
            {
                return String.Format("APSResourceLink: [name: {0}, link: {1}, href: {2}, id: {3}]", Name, Link, Href, Id);
            }
        }
        #endregion

        #region Private static fields

        /// <summary>
        /// Static, so every facade instance shares one lock object per organization id, and
        /// concurrent extension allocation for the same organization is serialized within the
        /// process.
        /// </summary>
        private static readonly LockHelper<String> OrganizationLockHelper = new LockHelper<String>();

        #endregion
        
        #region Private read-only fields

        /// <summary>
        /// Resolves a numeric subscription id to its context and APS subscription; the constructor
        /// rejects null.
        /// </summary>
        private readonly FileCertificatesStore certificateStore;

        #endregion

		public YYYPhoneNumbersBlockRequestsFacade(FileCertificatesStore store)
        {
		    if (store == null) throw new ArgumentNullException("store", "Certificates store can't be null");
            this.certificateStore = store;
		}

        #region Private static methods

        /// <summary>
        /// Two-step lookup: it filters resources of the given type by fieldName equal to
        /// fieldValue, takes the first match and re-reads that match by its APS id. It returns null
        /// when nothing matches; when several match, the first in listing order wins.
        /// </summary>
        private T Get<T>(ApsControllerService apsService, String fieldName, String fieldValue, String type)
            where T : APSResource
        {
            var resources = apsService.GetResources<T>(type);
            var resource = resources.Filter(
                    new ApsResourceFilter(new[] {
                        ApsResourceFilter.ByValue(fieldName, fieldValue, ApsResourceFilterConditionRelationalOperation.Equal)
                    }))
                .List()
                .FirstOrDefault();
            return resource != null ?
                apsService.Resources[resource.APS.Id].Get<T>()
                : null;
        }

        /// <summary>
        /// Reads a resource by id. An APS 404 becomes a validation error built from msg, so "The
        /// specified user" gives "The specified user isn't found". Any other ApsException is
        /// rethrown with `throw;`, which keeps the original stack trace.
        /// </summary>
        private T Get<T>(ApsControllerService apsService, String guid, String msg)
        {
            try
            {
                return apsService.Resources[guid].Get<T>();
            }
            catch (ApsException e)
            {
                if (e.Code == HttpStatusCode.NotFound)
                    throw new YYYRequestValidationException($"{msg} isn't found");

                throw;
            }
        }

        /// <summary>
        /// Lists the subscription's links and splits their ids into groups of 100 by index. Indexes
        /// 0–99 go to group 0, and 100–199 go to group 1. Each group is sent as one filtered query
        /// for organization resources whose aps.id is in the group. The first organization found in
        /// any group is returned.
        /// </summary>
        private OrganizationBySubscriptionSearchResult GetOrganization(Int32 subscriptionId)
        {
			var subscriptionSearchResult = this.certificateStore.FindSubscription(subscriptionId);
			var apsService = new ApsControllerService(subscriptionSearchResult.Context);
			var organizationsStore = apsService.Resources[subscriptionSearchResult.Subscription.APS.Id];
			var organizationByIdsCollection = organizationsStore.GetRelation("aps/links")
				.List<APSResourceLink>()
				.Select((link, i) => new {Group = i / 100, Value = link.Id})
				.GroupBy(item => item.Group, item => item.Value);

			//Here we use a paging api. We create a collection of organizations stores. Every store contains 100 ids.
			foreach (var organizationByIds in organizationByIdsCollection)
			{
			    // The type URI together with ByValueIn limits this query to organization resources
			    // among the group's ids, so links of other types drop out.
			    var stores = apsService.Resources.Filter(
                        new ApsResourceFilter("http://www.elratix.com/LyncHPv2/organization/1.8",
                            ApsResourceFilter.ByValueIn("aps.id", organizationByIds.ToArray())));
			    var organizations = stores.List<Organization>();
			    
			    // Returns on the first organization of the first non-empty group; any further
			    // organizations are not considered.
			    foreach (var organization in organizations)
				    return new OrganizationBySubscriptionSearchResult(subscriptionSearchResult, organization);
			}
			// Reached when the subscription has no links or none of them is an organization. This
			// is a plain Exception, not a validation error, and its message carries the
			// subscription's APS id rather than the numeric id.
			throw new Exception("Organization is not found for subscription with id = " + subscriptionSearchResult.Subscription.APS.Id);
		}

        /// <summary>
        /// Finds a block type by its blockType field and turns a missing match into a validation
        /// error naming the requested type.
        /// </summary>
        private PhoneNumberBlockType GetBlockType(ApsControllerService apsService, String blockTypeName)
        {
            PhoneNumberBlockType blockType = Get<PhoneNumberBlockType>(apsService, "blockType", blockTypeName,
                "http://www.elratix.com/LyncHPv2/phoneNumberBlockType/1.0");

            if (blockType == null)
                throw new YYYRequestValidationException($"Can't find block type '{blockTypeName}'");

            return blockType;
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only values, using msg as the subject of the error
        /// text.
        /// </summary>
        private void ValidateString(String value, String msg)
        {
            if (String.IsNullOrWhiteSpace(value))
                throw new YYYRequestValidationException($"{msg} isn't specified or contains only whitespaces");
        }

        #endregion

        /// <summary>
        /// Creates block
        /// </summary>
        /// <param name="blockName"></param>
        /// <param name="blockTypeName"></param>
        /// <param name="subscriptionId"></param>
        /// <returns>Guid of the created block</returns>
        public String CreatePhoneNumbersBlock(String blockName, String blockTypeName, Int32 subscriptionId)
        {
            // Both names are checked before any store or APS lookup, so bad input fails without
            // touching the subscription.
            ValidateString(blockName, "Name of the block");
            ValidateString(blockTypeName, "Type of the block");

            OrganizationBySubscriptionSearchResult organizationInfo = GetOrganization(subscriptionId);
            var apsService = new ApsControllerService(organizationInfo.OrganizationContext);

            APSSubscription subscription = organizationInfo.Subscription;

            String organizationId = organizationInfo.OrganizationId;
            PhoneNumberBlockType blockType = GetBlockType(apsService, blockTypeName);
            // The block records both the subscription's APS id and its numeric SubscriptionId. The
            // subscription-wide number search filters blocks by the first, and the block and
            // number checks compare PASubscriptionId against the second.
            var block = new PhoneNumberBlock(blockName, blockType.APS.Id, organizationId)
            {
                SubscriptionId =  subscription.APS.Id ,
                PASubscriptionId = subscription.SubscriptionId
            };

            // Created through the organization's "blocks" relation, so the new block is linked to
            // that organization; its APS id is returned.
            var createdBlock = apsService.Resources[organizationId]
                .GetRelation("blocks")
                .Create(block);

            return createdBlock.APS.Id;
        }       

        /// <summary>
        /// Creates the service user
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="displayName"></param>
        /// <param name="subscriptionId"></param>
        /// <returns>Guid of the created user</returns>
        public String CreateServiceUser(String login, String password, String displayName, Int32 subscriptionId)
        {
            // All three values are required; each failure names the missing field.
            ValidateString(login, "Login");
            ValidateString(password, "Password");
            ValidateString(displayName, "Display name");

            OrganizationBySubscriptionSearchResult info = GetOrganization(subscriptionId);
            var apsService = new ApsControllerService(info.OrganizationContext);
            
            // SubscriptionId is the numeric id passed in; AssignLicense later compares a user's
            // SubscriptionId against its own subscriptionId argument.
            var serviceUser = new APSServiceUser
                {
                    Login = login,
                    Password = password,
                    DisplayName = displayName,
                    SubscriptionId =  subscriptionId
                };

            // Created at the top level of Resources, not through an organization relation. The
            // organization lookup above still makes the call fail when the subscription has no
            // organization.
            var createdUser = apsService.Resources.Create(serviceUser);
            return createdUser.APS.Id;            
        }
        
        #region User. Private Static Methods
        private APSServiceUser GetServiceUser(ApsControllerService apsService, String userGuid)
        {
            return Get<APSServiceUser>(apsService, userGuid, "The specified user");
        }

        /// <summary>
        /// Matches a profile by its "name" field under UserProfile.ApsType; a missing profile
        /// becomes a validation error.
        /// </summary>
        private UserProfile GetUserProfile(ApsControllerService apsService, String profileName)
        {
            UserProfile profile = Get<UserProfile>(apsService, "name", profileName,
                UserProfile.ApsType);

            if (profile == null)
                throw new YYYRequestValidationException($"Can't find profile '{profileName}'");
            return profile;
        }

        /// <summary>
        /// A user counts as licensed when any entry in the organization's userLicenses has a login
        /// equal to the user's login; the match is by login, not by user id.
        /// </summary>
        private void ValidateUserHasNoLicense(ApsControllerService apsService, String organizationId, APSServiceUser user)
        {
            var filter = new ApsResourceFilter(new[]
                {
                    ApsResourceFilter.ByValue("login", user.Login, ApsResourceFilterConditionRelationalOperation.Equal),
                });
            Boolean hasLicense = apsService.Resources[organizationId].GetRelation<UserLicense>("userLicenses")
                .Filter(filter).List().Any();
            if (hasLicense)
                throw new YYYRequestValidationException(
                    $"User '{user.APS.Id}' already has a license assigned");
        }

        #endregion

        #region User. Public methods
        /// <summary>
        /// Resolves the user, confirms its subscription and that it holds no license, then builds a
        /// license from the named profile. It optionally attaches a phone number and an extension,
        /// creates the license under the organization's userLicenses and returns the new license's
        /// APS id.
        /// </summary>
        public String AssignLicense(String userId, String profileName, Int32 subscriptionId, Boolean assignPhoneNumber,
            String blockId, String phoneNumber)
        {            
            ValidateString(userId, "Id of the user");
            ValidateString(profileName, "Name of the profile");


            OrganizationBySubscriptionSearchResult info = GetOrganization(subscriptionId);
            var apsService = new ApsControllerService(info.OrganizationContext);
            String organizationId = info.OrganizationId;

        	APSServiceUser user;
			Guid userGuid;

			// userId is accepted in two forms. A GUID string is read directly as a resource id,
			// where a 404 becomes a validation error. Any other string is matched against the
			// userId field of service users.
			if (Guid.TryParse(userId, out userGuid))
				user = GetServiceUser(apsService, userId);
			else
			{
				user = apsService.GetResources<APSServiceUser>("http://elratix.com/aps/types/pa/service-user").Filter(
					new ApsResourceFilter(new[]
					{
						ApsResourceFilter.ByValue("userId", userId, ApsResourceFilterConditionRelationalOperation.Equal)
					})).List().FirstOrDefault();
				if (user == null)
					throw new YYYRequestValidationException(
						$"Can't find service user with ID={userId}");
			}

            // Neither lookup path is limited to this subscription, so this comparison keeps users
            // of other subscriptions out.
            if (user.SubscriptionId != subscriptionId)
                throw new YYYRequestValidationException($"Can't find user '{userId}' in the subscription '{subscriptionId}'");

            ValidateUserHasNoLicense(apsService, organizationId, user);

            UserProfile profile = GetUserProfile(apsService, profileName);

            var license = new UserLicense(user)
            {
                UserProfile = new APSRelation(profile.APS.Id),
                LyncUserProfileId = profile.APS.Id,
                EnterpriseVoiceEnabled = profile.EnterpriseVoiceEnabled,
                Organization = new APSRelation(organizationId),
                Extension = null
            };
            license.APS.Status = null;

            // When assignPhoneNumber is false, blockId and phoneNumber are ignored and the license
            // is created with no number and no extension.
            if (assignPhoneNumber)
            {
                if (!profile.EnterpriseVoiceEnabled)
                    throw new YYYRequestValidationException(
                        $"Enterprise Voice is not allowed for profile '{profileName}'");

                // Takes the explicit number if given, otherwise the lowest free number in the
                // given block, otherwise a free number anywhere in the subscription.
                PhoneNumber number = GetPhoneNumber(apsService, blockId, phoneNumber, info.Subscription);
                license.PhoneNumber = new APSRelation(number.APS.Id);

                // First() throws if the organization's lyncIntegration relation is empty; its
                // single entry supplies the global settings read below.
                var lyncIntegration = apsService.Resources[organizationId].GetRelation<LyncIntegration>("lyncIntegration")
                .List().First();
                GlobalSettings globalSettings = GlobalSettings.GetInstance(lyncIntegration);


                if (globalSettings.EnableExtensionsConfiguration)
                {
                    // Extension was set to null in the initializer above, so this branch runs
                    // whenever extension configuration is enabled.
                    if (!license.Extension.HasValue)
                    {
                        // The using disposes the lock object after the lock is released. Reading
                        // the highest extension and creating the license share one critical
                        // section, so two requests for the same organization in this process can't
                        // receive the same extension.
                        using (var lockObject = OrganizationLockHelper.GetLockObject(organizationId))
                        lock (lockObject)
                        {
                            license.Extension = GetNextExtension(apsService, globalSettings, organizationId,
                                                            info.InitialExtension);


                            // Creating the license inside the lock makes its extension visible to
                            // the next GetLastAssignedExtension before another request can
                            // allocate one.
                            var createAndAssignExtensionLicense = apsService.Resources[organizationId].GetRelation("userLicenses").Create(license);

                            return createAndAssignExtensionLicense.APS.Id;
                        }
                    }
                }
            }

            // Path for licenses without a number, or with a number when extension configuration is
            // disabled.
            var createdLicense = apsService.Resources[organizationId].GetRelation("userLicenses").Create(license);
            return createdLicense.APS.Id;
        }
        #endregion

        #region Phone Number. Private methods

        private PhoneNumberBlock GetBlock(ApsControllerService apsService, String blockGuid)
        {
            return Get<PhoneNumberBlock>(apsService, blockGuid, "The specified block");
        }

        /// <summary>
        /// The block must carry the subscription's numeric id. Among its numbers with null
        /// ownerSip, the lowest by number is chosen, then re-read by its APS id.
        /// </summary>
        private PhoneNumber GetUnusedPhoneNumberInBlock(ApsControllerService apsService, String blockGuid,
            APSSubscription subscription)
        {
            var block = GetBlock(apsService, blockGuid);
            if (block.PASubscriptionId != subscription.SubscriptionId)
                throw new YYYRequestValidationException(
                    $"Can't find block '{blockGuid}' in subscription '{subscription.SubscriptionId}'");

            var number = apsService.Resources[blockGuid].GetRelation<PhoneNumber>("phoneNumbers").Filter(
                new ApsResourceFilter(new[]
                    {
                        ApsResourceFilter.ByIsNullValue("ownerSip"),
                        ApsResourceFilter.OrderByValue("number")
                    })).List()
                .FirstOrDefault();
            if (number != null)
            {
                return apsService.Resources[number.APS.Id].Get<PhoneNumber>();
            }

            throw new YYYRequestValidationException(
                $"There are no available numbers in the block '{blockGuid}'");
        }

        /// <summary>
        /// Scans the subscription's blocks ordered by name and returns the lowest free number of
        /// the first block that has one. For example, if block "A" is full and block "B" has free
        /// numbers 1001 and 1002, the result is 1001 from "B". The listed item is returned without
        /// a second read.
        /// </summary>
        private PhoneNumber GetUnusedPhoneNumberInSubscription(ApsControllerService apsService,
           APSSubscription subscription)
        {
            var blocks = apsService.GetResources<PhoneNumberBlock>("http://www.elratix.com/LyncHPv2/phoneNumberBlock/1.1")
                .Filter(new ApsResourceFilter(new[]
                {
                    ApsResourceFilter.ByValue("subscriptionId",
                        subscription.APS.Id,
                        ApsResourceFilterConditionRelationalOperation.Equal),
                    ApsResourceFilter.OrderByValue("name"),
                }))
                .List();

            foreach (PhoneNumberBlock block in blocks)
            {
                var number = apsService.Resources[block.APS.Id].GetRelation<PhoneNumber>("phoneNumbers").Filter(
                    new ApsResourceFilter(new[]
                    {
                        ApsResourceFilter.ByIsNullValue("ownerSip"),
                        ApsResourceFilter.OrderByValue("number"),
                    })).List()
                .FirstOrDefault();
                if (number != null)
                {
                    return number;
                }
            }

            throw new YYYRequestValidationException(
                $"There are no available numbers in the subscription '{subscription.SubscriptionId}'");
        }

        /// <summary>
        /// Exact match on the number field; a missing number becomes a validation error.
        /// </summary>
        private PhoneNumber GetPhoneNumber(ApsControllerService apsService, String phoneNumber)
        {
            PhoneNumber number = Get<PhoneNumber>(apsService, "number", phoneNumber, "http://www.elratix.com/LyncHPv2/phoneNumber/1.0");

            if (number == null)
                throw new YYYRequestValidationException(
                    $"Can't find requested phone number '{phoneNumber}'");
            return number;
        }

        /// <summary>
        /// Precedence: a non-empty phoneNumber wins, and blockGuid then serves only as a
        /// consistency check. Without a phoneNumber, a non-empty blockGuid selects the block.
        /// Without either, the whole subscription is searched. Empty strings count as absent.
        /// </summary>
        private PhoneNumber GetPhoneNumber(ApsControllerService apsService, String blockGuid, String phoneNumber, APSSubscription subscription)
        {
            if (!String.IsNullOrEmpty(phoneNumber))
            {
                PhoneNumber number = GetPhoneNumber(apsService, phoneNumber);
                // The number's owning block is read so both its identity and its subscription can
                // be checked.
                var block = apsService.Resources[number.Block.APS.Id].Get<PhoneNumberBlock>();
                if (!String.IsNullOrEmpty(blockGuid)
                && !String.Equals(block.APS.Id, blockGuid))
                    throw new YYYRequestValidationException(
                        $"The phone number '{phoneNumber}' doesn't belong to the block '{blockGuid}");

                if (block.PASubscriptionId != subscription.SubscriptionId)
                    throw new YYYRequestValidationException(
                        $"Can't find requested phone number '{phoneNumber}' in subscription '{subscription.SubscriptionId}'");
                // A non-null ownerSip marks the number as in use; the free-number searches filter
                // on this same field.
                if (number.OwnerSip != null)
                {
                    throw new YYYRequestValidationException(
                        $"Phone number '{phoneNumber}' is already used by {number.OwnerType} '{number.AssignedTo}' ({number.OwnerSip})");
                }
                return number;
            }

            if (!String.IsNullOrEmpty(blockGuid))
            {
                return GetUnusedPhoneNumberInBlock(apsService, blockGuid, subscription);
            }

            return GetUnusedPhoneNumberInSubscription(apsService, subscription);
        }
        #endregion

        #region License. Private Static Methods
        private UserLicense GetLicense(ApsControllerService apsService, String licenseGuid)
        {
            return Get<UserLicense>(apsService, licenseGuid, "The specified license");
        }
        #endregion

        #region License. Public methods
        /// <summary>
        /// Attaches a number to an existing license. The license must be Ready, belong to the
        /// subscription's organization, use a profile with Enterprise Voice, and hold no number
        /// yet. It then allocates an extension if configuration requires one and the license has
        /// none.
        /// </summary>
        public void AssignPhoneNumber(String licenseId, String blockId, String phoneNumber, Int32 subscriptionId)
        {            
            ValidateString(licenseId, "Id of the license");

            OrganizationBySubscriptionSearchResult info = GetOrganization(subscriptionId);
            var apsService = new ApsControllerService(info.OrganizationContext);
            APSSubscription subscription = info.Subscription;
            String organizationId = info.OrganizationId;
          
            UserLicense license = GetLicense(apsService, licenseId);
            if (license.APS.Status != APSResourceStatuses.Ready)
                throw new YYYRequestValidationException(
                    $"User license '{licenseId}' in subscription '{subscriptionId}' has incorrect status '{license.APS.Status}'");
            // Scopes the license to the subscription, because GetLicense reads any license by id.
            if (license.Organization.APS.Id != organizationId)
                throw new YYYRequestValidationException($"Can't find license '{licenseId}' in subscription '{subscriptionId}'");

            UserProfile profile = apsService.Resources[license.UserProfile.APS.Id].Get<UserProfile>();
            if (!profile.EnterpriseVoiceEnabled)
                throw new YYYRequestValidationException($"Enterprise Voice is not allowed for license '{licenseId}'");

            if (license.PhoneNumber != null)
                throw new YYYRequestValidationException(
                    $"The license '{licenseId}' already has a number assigned: '{license.Phone}'");

            PhoneNumber number = GetPhoneNumber(apsService, blockId, phoneNumber, subscription);

            var numberRelation = apsService.Resources[licenseId].GetRelation<PhoneNumber>("phoneNumber");
            // The number is linked before any extension work, so a failure in extension allocation
            // below leaves the link in place.
            numberRelation.Create(number);
			var lyncIntegration = apsService.Resources[organizationId].GetRelation<LyncIntegration>("lyncIntegration")
				.List().First();
			GlobalSettings globalSettings = GlobalSettings.GetInstance(lyncIntegration);

			if (globalSettings.EnableExtensionsConfiguration && !license.Extension.HasValue)
			{
				using (var lockObject = OrganizationLockHelper.GetLockObject(organizationId))
				lock (lockObject)
				{
					// Sends an object holding only the extension field; the next extension is
					// computed inside the lock, so it can't collide with a parallel allocation in
					// this process.
					apsService.Resources[license.APS.Id]
						.Put(new
						{
							extension =
								GetNextExtension(apsService, globalSettings, organizationId, info.InitialExtension)
						});
				}
			}
        }

        #endregion

        #region Common. Private Static Methods
        /// <summary>
        /// Starts from the highest extension already in use or the initial one, and lets
        /// ExtensionRange pick the next value. When no value comes back, it throws a validation
        /// error.
        /// </summary>
        private Int32 GetNextExtension(ApsControllerService apsService,
            GlobalSettings globalSettings, String organizationId, Int32? initialExtension)
        {
            Int32? maxAssignedExtension = GetLastAssignedExtension(apsService, organizationId, initialExtension);

            Int32? extension = ExtensionRange.GetNextExtension(globalSettings, maxAssignedExtension);
            if (!extension.HasValue)
                throw new YYYRequestValidationException("Failed to allocate extension for user");

            return extension.Value;
        }

        /// <summary>
        /// Reads the organization's licenses that have an extension, ordered descending, so the
        /// first is the highest, and returns the larger of it and initialExtension. For example,
        /// highest 205 and initial 200 gives 205; highest 150 and initial 200 gives 200. With no
        /// such license it returns initialExtension, which may be null.
        /// </summary>
        public static Int32? GetLastAssignedExtension(ApsControllerService apsService,
            String organizationId, Int32? initialExtension)
        {
            var license = apsService.Resources[organizationId].GetRelation<UserLicense>("userLicenses")
                .Filter(new ApsResourceFilter(new[]{
                        ApsResourceFilter.ByNegativeCondition(ApsResourceFilter.ByIsNullValue("extension")),
                        ApsResourceFilter.OrderByValue("extension", withDescOrder: true),
                    }))
                .List().FirstOrDefault();

            return (license!=null && (initialExtension == null || license.Extension > initialExtension))
                ? license.Extension
                : initialExtension;
        }
        #endregion
    }
}
