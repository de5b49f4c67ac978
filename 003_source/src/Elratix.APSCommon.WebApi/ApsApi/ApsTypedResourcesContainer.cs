/*
 * Resource list container limited to one APS type, with an indexer for single resources and
 * methods that create new resources by posting to the list href. An empty or null type means no
 * type filter at all.
 */
using System.Threading.Tasks;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.APSCommon.WebApi.ApsApi
{
	public class ApsTypedResourcesContainer<T> : ApsFilteredTypedResourcesContainer<T> where T: IAPSResource
	{
		internal ApsTypedResourcesContainer(ApsApiContext context, string apsType, string href)
			: base(context, string.IsNullOrEmpty(apsType) ? null : new ApsResourceFilter(apsType), href)
		{
		}

		internal ApsTypedResourcesContainer(ApsApiContext context, string apsType)
			: base(context, string.IsNullOrEmpty(apsType) ? null : new ApsResourceFilter(apsType))
		{
		}

		public ApsTypedResourceContainer<T> this[string id]
		{
			get
			{
				// Each access builds a new container; nothing is fetched until Get or GetAsync is
				// called on it.
				return new ApsTypedResourceContainer<T>(Context, GetResourceHref(id));
			}
		}

		public void Create(T resource)
		{
			// Sends the resource with the post flag set, which makes it a create on the collection
			// rather than a replace.
			Set(Href, resource, true);
		}

		public Task<T> CreateAsync(T resource)
		{
			return SetAsync(Href, resource, true);
		}
	}
}
