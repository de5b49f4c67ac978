/*
 * Wraps an ApsApiContext and hands out container objects that address resources, packages,
 * relations and typed resource lists on the APS endpoint, and builds higher-level queries from
 * them. GetServiceUsers pairs each service user with its application user. The subscription-limit
 * methods join a subscription's "resources" relation to resources of one type and merge their
 * usage and limits. Every container gets the same context, and several methods block on task
 * results, so they run synchronously for the caller. The Resources and Packages containers are
 * created on first use and then reused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.APSCommon.WebApi.ApsApi
{
	public class ApsControllerService
	{
		/// <summary>
		/// Shared by every container this service creates; GetServiceUsers requires its ResourceId
		/// to be non-empty.
		/// </summary>
		private readonly ApsApiContext _context;

		private ApsResourcesContainer _resources;
		private ApsPackagesContainer _packages;

		public ApsControllerService(ApsApiContext context)
		{
			_context = context;
		}

		public ApsTypedResourcesContainer<T> GetResources<T>(string apsType) where T: IAPSResource
		{
			return new ApsTypedResourcesContainer<T>(_context, apsType);
		}

		public ApsResourcesContainer Resources
		{
			get
			{
				// LazyInitializer may run the factory more than once under a race, but only one
				// instance is stored and returned afterwards.
				return LazyInitializer.EnsureInitialized(ref _resources,
					() => new ApsResourcesContainer(_context)
				);
			}
		}

		public ApsPackagesContainer Packages
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _packages,
					() => new ApsPackagesContainer(_context)
				);
			}
		}

		public ApsTypedResourceContainer<T> GetResourceByHref<T>(string href)
		{
			return new ApsTypedResourceContainer<T>(_context, href);
		}

		public ApsResourceContainer GetResourceByHref(string href)
		{
			return new ApsResourceContainer(_context, href);
		}

		public ApsTypedResourcesContainer<T> GetResourcesByHref<T>(string href) where T : IAPSResource
		{
			return new ApsTypedResourcesContainer<T>(_context, href);
		}

		public ApsTypedResourcesContainer<T> GetResourcesByHref<T>(string href, string apsType) where T : IAPSResource
		{
			return new ApsTypedResourcesContainer<T>(_context, apsType, href);
		}

		public ApsResourcesContainer GetResourcesByHref(string href)
		{
			return new ApsResourcesContainer(_context, href);
		}

		public ApsApplicationResourcesContainer GetApplicationResources(string serviceName)
		{
			return new ApsApplicationResourcesContainer(_context, serviceName);
		}

		public IDictionary<APSServiceUser, TApplicationUser> GetServiceUsers<TApplicationUser>(string applicationUsersApsType)
			where TApplicationUser : IAPSApplicationUserResource
		{
			// Passes no extra filter, so only the status filter applies to service users.
			return GetServiceUsers(GetResources<TApplicationUser>(applicationUsersApsType));
		}

		public IDictionary<APSServiceUser, TApplicationUser> GetServiceUsers<TApplicationUser>(
			IApsTypedResourcesContainer<TApplicationUser> applicationUsersContainer, int subscriptionId)
			where TApplicationUser : IAPSApplicationUserResource
		{
			// Keeps service users whose subscriptionId equals the given id or is null; the id is
			// formatted with the invariant culture so the filter text does not depend on the
			// thread culture.
			var filter = new ApsResourceFilter(new[]
			{
				ApsResourceFilter.ByAnyCondition(
					ApsResourceFilter.ByValue("subscriptionId", subscriptionId.ToString(CultureInfo.InvariantCulture), ApsResourceFilterConditionRelationalOperation.eq),
					ApsResourceFilter.ByIsNullValue("subscriptionId")
				)
			});

			return GetServiceUsers(applicationUsersContainer, filter);
		}

		public IDictionary<APSServiceUser, TApplicationUser> GetServiceUsers<TApplicationUser>(
			IApsTypedResourcesContainer<TApplicationUser> applicationUsersContainer, ApsResourceFilter filter = null)
			where TApplicationUser : IAPSApplicationUserResource
		{
			if (string.IsNullOrEmpty(_context.ResourceId))
			{
				throw new InvalidOperationException("Required ApsApiContext with ResourceId");
			}

			// Only service users in the Ready or Provisioning status are listed.
			var serviceUsersFilter = new ApsResourceFilter(
				new ApsResourceFilterCondition[]
				{
					ApsResourceFilter.ByValueIn( "aps.status", new[]
					{
						APSResourceStatuses.Ready,
						APSResourceStatuses.Provisioning,
					} ),
				});

			// Started asynchronously so the service-user request runs while the application users
			// are being listed and resolved below.
			var serviceUsersTask = GetResources<APSServiceUser>("http://elratix.com/aps/types/pa/service-user/1.0")
				.Filter(ApsResourceFilter.Merge(serviceUsersFilter, filter))
				.ListAsync();

			// Each application user becomes a task that yields its service-user id, either read
			// directly or fetched from the server.
			var applicationUsers = (
					from applicationUser in applicationUsersContainer.List() select GetAppUserTask( applicationUser )
				).ToArray();

			// Blocks on every task, and throws if two application users resolve to the same
			// service-user id.
			var applicationUsersDict = applicationUsers.ToDictionary(
				task => task.Result.Item1,
				task => task.Result.Item2);
			
			// Every listed service user becomes a key; when neither lookup succeeds, its value is
			// the default of TApplicationUser.
			return serviceUsersTask.Result.ToDictionary(
				user => user,
				user =>
				{
					TApplicationUser applicationUser;
					// first, trying to match by id
					if (!applicationUsersDict.TryGetValue(user.APS.Id, out applicationUser))
					{
						// if no, by login
						applicationUsersDict.TryGetValue(user.Login, out applicationUser);
					}

					return applicationUser;
				});
		}

		public IEnumerable<APSSubscriptionResourceData<T>> GetReferencesLimitsBySubscriptionId<T>(string apsType, string subscriptionId)
			where T : IAPSResource
		{
			return GetReferencesLimitsBySubscriptionId<T>(apsType, this, subscriptionId);
		}

		public IEnumerable<APSSubscriptionResource> GetServiceLimitsBySubscriptionId(string apsType, string subscriptionId)
		{
			return GetServiceLimitsBySubscriptionId(apsType, this, subscriptionId);
		}

		private IEnumerable<APSSubscriptionResource> GetServiceLimitsBySubscriptionId(string apsType, ApsControllerService apsController,
			string subscriptionId)
		{
			// Comparing versionless types lets "…/type/1.0" and "…/type/1.1" count as the same
			// type.
			string normalizedApsType = GetApsTypeWithoutVersion(apsType);
			// The relation list is fetched when this method is called; only the type filter is
			// deferred until the result is enumerated.
			var subscriptionResources = apsController.Resources[subscriptionId].GetRelation("resources").List<APSSubscriptionResource>();

			return subscriptionResources.Where(resource => GetApsTypeWithoutVersion(resource.ApsType) == normalizedApsType);
		}

		/// <summary>
		/// As an iterator, nothing here runs, including the resource request, until the caller
		/// starts enumerating.
		/// </summary>
		private static IEnumerable<APSSubscriptionResourceData<T>> GetReferencesLimitsBySubscriptionId<T>(string apsType, ApsControllerService apsController,
			string subscriptionId) where T : IAPSResource
		{
			Task<IEnumerable<T>> getResourcesTask = apsController.GetResources<T>(apsType).ListAsync();

			string normalizedApsType = GetApsTypeWithoutVersion(apsType);
			// Groups the subscription's entries for this type by the id of the resource they refer
			// to.
			ILookup<string, APSSubscriptionResource> subscriptionResourcesLookup =
				apsController.Resources[subscriptionId]
					.GetRelation("resources")
					.List<APSSubscriptionResource>()
					.Where(resource => GetApsTypeWithoutVersion(resource.ApsType) == normalizedApsType)
					.ToLookup(resource => resource.ApsId);

			foreach (T apsResource in getResourcesTask.Result)
			{
				// A lookup returns an empty sequence for an unknown key, so resources with no
				// entry go to case 0 instead of throwing.
				List<APSSubscriptionResource> referenceUsageAndLimits = subscriptionResourcesLookup[apsResource.APS.Id].ToList();
				
				switch (referenceUsageAndLimits.Count)
				{
					case 0:
						continue;
					case 1:
						yield return new APSSubscriptionResourceData<T>(apsResource, referenceUsageAndLimits[0]);
						break;
					default:
						// just union. may be merging rules will be more complicated.
						APSSubscriptionResource merged = referenceUsageAndLimits[0];
						for (int i = 1; i < referenceUsageAndLimits.Count; ++i)
						{
							// Example: usages 3 and 4 with limits 10 and 5 give usage 7 and limit
							// 15; limits 10 and null give null.
							merged.Usage += referenceUsageAndLimits[i].Usage;
							// Once the limit is null it stays null, so later limits are no longer
							// added.
							if (merged.Limit.HasValue)
							{
								if (referenceUsageAndLimits[i].Limit == null)
								{	// any unlimited is unlimited
									merged.Limit = null;
								}
								else
								{
									merged.Limit += referenceUsageAndLimits[i].Limit.Value;
								}
							}
						}
						yield return new APSSubscriptionResourceData<T>(apsResource, merged);
						break;
				}
			}
		}

		public static string GetApsTypeWithoutVersion(string apsType)
		{
			// Strips trailing slashes, dots and digits, so "…/service-user/1.0" becomes
			// "…/service-user"; trailing digits in the type name itself are stripped as well.
			return apsType.TrimEnd('/', '.', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
		}

		private Task<Tuple<string, TApplicationUser>> GetAppUserTask<TApplicationUser>(TApplicationUser user)
			where TApplicationUser : IAPSApplicationUserResource
		{
			// With a known ServiceUserId, no request is made and the pair is returned through an
			// already-scheduled task.
			if (!string.IsNullOrEmpty(user.ServiceUserId))
			{
				return Task.Factory.StartNew(() => new Tuple<string, TApplicationUser>(user.ServiceUserId, user));
			}

			// Otherwise the application user's own resource is fetched and its ServiceUser link
			// supplies the id; a failed fetch surfaces when the task result is read.
			return Resources[user.APS.Id].GetAsync<TApplicationUser>()
				.ContinueWith<Tuple<string, TApplicationUser>>(task =>
							new Tuple<string, TApplicationUser>(task.Result.ServiceUser.APS.Id, user)
				);
		}
	}
}
