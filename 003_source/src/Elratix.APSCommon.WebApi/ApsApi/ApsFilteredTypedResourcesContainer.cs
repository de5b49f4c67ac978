/*
 * Resource list container that keeps one filter and applies it to every List and ListAsync call on
 * its href. Filter returns a new container with the merged filter and leaves this one unchanged,
 * so filters can be chained safely.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Elratix.APSCommon.WebApi.ApsApi
{
	public class ApsFilteredTypedResourcesContainer<T> : ApsResourcesBaseContainer, IApsTypedResourcesContainer<T>
	{
		/// <summary>
		/// May be null; a null filter is passed on to the base list calls and merged as it stands.
		/// </summary>
		private readonly ApsResourceFilter _filter;

		public ApsFilteredTypedResourcesContainer(ApsApiContext context, ApsResourceFilter filter, string href) : base(context, href)
		{
			_filter = filter;
		}

		public ApsFilteredTypedResourcesContainer(ApsApiContext context, ApsResourceFilter filter) : base(context)
		{
			_filter = filter;
		}

		public IEnumerable<T> List()
		{
			return List<T>(Href, _filter);
		}

		public Task<IEnumerable<T>> ListAsync()
		{
			return ListAsync<T>(Href, _filter);
		}

		public IApsTypedResourcesContainer<T> Filter(ApsResourceFilter filter)
		{
			return new ApsFilteredTypedResourcesContainer<T>(Context, ApsResourceFilter.Merge(_filter, filter), Href);
		}
	}
}
