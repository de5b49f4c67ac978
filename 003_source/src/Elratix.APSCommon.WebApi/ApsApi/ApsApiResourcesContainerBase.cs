/*
 * Builds resource containers on top of ApsContainerBase, each bound to a base href that ends in a
 * slash. The filtered container lists resources under that href with its stored filter. Filter
 * returns a new container whose filter is merged with the given one. ApsResourcesContainer adds
 * per-id access, creation by POST and a lazily created cache. The application container points the
 * href at a named service's application path.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Elratix.APSCommon.WebApi.ApsApi
{
    #region Resources

    #region Resources base container

    public abstract class ApsResourcesBaseContainer : ApsContainerBase
    {
        internal const string APS_RESOURCES_HREF = "/aps/2/resources/";

        private readonly string _href;

        protected ApsResourcesBaseContainer(ApsApiContext context, string href)
            : base(context)
        {
            _href = href;
        }

        protected ApsResourcesBaseContainer(ApsApiContext context)
            : base(context)
        {
            _href = APS_RESOURCES_HREF;
        }

        public string Href
        {
            get { return _href; }
        }

        /// <summary>
        /// Plain concatenation with no separator, so Href must already end in "/".
        /// </summary>
        protected string GetResourceHref(string id)
        {
            return _href + id;
        }
    }

    #endregion

    #region Filtered resources container

    public class ApsFilteredResourcesContainer : ApsResourcesBaseContainer, IApsResourcesContainer
    {
        private readonly ApsResourceFilter _filter;
        public ApsFilteredResourcesContainer(ApsApiContext context, ApsResourceFilter filter, string href)
            : base(context, href)
        {
            _filter = filter;
        }

        public ApsFilteredResourcesContainer(ApsApiContext context, ApsResourceFilter filter)
            : base(context)
        {
            _filter = filter;
        }

        #region Implementation of IApsResourcesContainer

        public IEnumerable<T> List<T>()
        {
            return List<T>(Href, _filter);
        }

        public Task<IEnumerable<T>> ListAsync<T>()
        {
            return ListAsync<T>(Href, _filter);
        }

        /// <summary>
        /// Returns a new container and leaves this one's filter field unchanged. Chained calls
        /// therefore build up conditions without affecting earlier containers.
        /// </summary>
        public IApsResourcesContainer Filter(ApsResourceFilter filter)
        {
            return new ApsFilteredResourcesContainer(Context, ApsResourceFilter.Merge(_filter, filter), Href);
        }

        #endregion
    }

    #endregion

    #region Container for aps resources

    public class ApsResourcesContainer : ApsFilteredResourcesContainer
    {
        #region Private fields

        /// <summary>
        /// Created on first access to Cache and reused afterwards.
        /// </summary>
        private ApsResourcesCacheContainer _cache;

        #endregion

        #region Constructors

        internal ApsResourcesContainer(ApsApiContext context, string href)
            : base(context, null, href)
        {
        }

        internal ApsResourcesContainer(ApsApiContext context)
            : base(context, null)
        {
        }

        #endregion

        #region Indexers

        /// <summary>
        /// Each access builds a new container for Href plus id; nothing is cached.
        /// </summary>
        public virtual ApsResourceContainer this[string id]
        {
            get
            {
                return new ApsResourceContainer(Context, GetResourceHref(id));
            }
        }

        #endregion

        #region Additional methods

        public T Create<T>(T resource)
        {
            return Set(Href, resource, true);
        }

        public Task<T> CreateAsync<T>(T resource)
        {
            return SetAsync(Href, resource, true);
        }

        #endregion

        #region Cache


        public ApsResourcesCacheContainer Cache
        {
            // LazyInitializer publishes a single instance even if concurrent first accesses race
            // to create one.
            get { return LazyInitializer.EnsureInitialized(ref _cache, () => new ApsResourcesCacheContainer(Context, Href)); }
        }

        #endregion
    }

    #endregion

    #region Container for aps application resource

    public class ApsApplicationResourcesContainer : ApsResourcesContainer
    {
        #region Private fields

        private const string APS_APPLICATION_HREF = "/aps/2/application/";

        #endregion

        /// <summary>
        /// AppendTrailingSlash keeps GetResourceHref producing "/aps/2/application/name/id" rather
        /// than joining name and id.
        /// </summary>
        public ApsApplicationResourcesContainer(ApsApiContext context, string serviceName)
            : base(context, VirtualPathUtility.AppendTrailingSlash(APS_APPLICATION_HREF + serviceName))
        {
        }
    }

    #endregion

    #endregion
}
