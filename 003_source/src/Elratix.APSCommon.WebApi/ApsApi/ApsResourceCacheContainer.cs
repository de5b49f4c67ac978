using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Elratix.APSCommon.WebApi.ApsApi
{
	public class ApsResourceCacheContainer : ApsResourceContainer
	{
		private readonly Dictionary<Type, object> _cache = new Dictionary<Type, object>();

		public ApsResourceCacheContainer(ApsApiContext context, string href) : base(context, href)
		{
		}

		public override T Get<T>()
		{
			return GetAsync<T>().Result;
		}

		/// <summary>
		/// This cache is used to store per request results of getting
		/// resource. This is beneficial action in cases of multiple accesses
		/// to the resource or when we need to get several resource fields.
		/// 
		/// Public methods of class should be created according to maximal code fastness.
		/// When it is possible, invoke one REST call instead of two or more, respect
		/// the cache of resources.
		/// </summary>
		public override Task<T> GetAsync<T>()
		{
			object result;
			// The check and insert happen under one lock, so two threads can't start separate
			// requests for the same type.
			lock (_cache)
			{
				if (!_cache.TryGetValue(typeof(T), out result))
				{
					// The Task is cached, not its result, so callers arriving before it completes
					// share one request. A failed task stays cached too.
					result = base.GetAsync<T>();
					_cache[typeof(T)] = result;
				}
			}

			return (Task<T>) result;
		}
	}
}
