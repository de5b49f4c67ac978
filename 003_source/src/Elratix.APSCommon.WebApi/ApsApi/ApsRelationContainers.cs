/*
 * Specializations of the APS resource containers, each built from an ApsApiContext and an href.
 * The relation container reads the first listed resource and unlinks a resource by id. The typed
 * variants fix the resource type. The cache container hands out one container per id, created on
 * first request and reused afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.APSCommon.WebApi.ApsApi
{
	public class ApsResourceRelationContainer : ApsResourcesContainer
	{
		internal ApsResourceRelationContainer(ApsApiContext context, string href) : base(context, href)
		{
		}

		public T Get<T>()
		{
			return List<T>().FirstOrDefault();
		}

		public void Unlink(string id)
		{
			Remove(Href, id);
		}
	}

	public class ApsTypedResourceRelationContainer<T> : ApsTypedResourcesContainer<T> where T : IAPSResource
	{
		internal ApsTypedResourceRelationContainer(ApsApiContext context, string href) : base(context, null, href)
		{
		}
	}

	public class ApsTypedResourceContainer<T> : ApsResourceContainer
	{
		internal ApsTypedResourceContainer(ApsApiContext context, string href) : base(context, href)
		{
		}

		public T Get()
		{
			return Get<T>();
		}
	}

	public class ApsResourcesCacheContainer : ApsResourcesBaseContainer
	{
		private readonly Dictionary<string, ApsResourceCacheContainer> _resources = new Dictionary<string, ApsResourceCacheContainer>();

		internal ApsResourcesCacheContainer(ApsApiContext context, string href) : base(context, href)
		{
		}

		public ApsResourceCacheContainer this[string id]
		{
			get
			{
				// Because the lookup and insert share this lock, concurrent requests for the same
				// id get one shared container rather than each creating its own.
				lock (_resources)
				{
					ApsResourceCacheContainer resource;
					if (!_resources.TryGetValue(id, out resource))
					{
						resource = new ApsResourceCacheContainer(Context, GetResourceHref(id));
						_resources[id] = resource;
					}
					return resource;
				}
			}
		}
	}
}
