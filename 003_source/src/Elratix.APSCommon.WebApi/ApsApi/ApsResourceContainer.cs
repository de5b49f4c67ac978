/*
 * Single-resource container that reads, replaces and removes the resource and manages its event
 * subscriptions and raised events. Its internal constructor means instances come from the service
 * or other containers in this assembly. Get and GetAsync are virtual so a caching subclass can
 * reuse one request per type.
 */
using System.Collections.Generic;
using System.Linq;
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.APSCommon.WebApi.ApsApi
{
	public class ApsResourceContainer : ApsResourceBaseContainer
	{
		internal ApsResourceContainer(ApsApiContext context, string href) : base(context, href)
		{
		}

		public virtual T Get<T>()
		{
			return Get<T>(Href, null);
		}

		public virtual System.Threading.Tasks.Task<T> GetAsync<T>()
		{
			return GetAsync<T>(Href, null);
		}

		public void Put<T>(T resource)
		{
			// Passes false for the post flag, unlike Subscribe and RaiseEvent, which pass true.
			Set(Href, resource, false);
		}

		public void Remove()
		{
			Remove(Href);
		}

		public void Subscribe<T>(T @event) where T : Event
		{
			Set(GetSubscriptionHref(Href), @event, true);
		}

		public void UnsubscribeById<T>(string handler, string id) where T: Event
		{
			// The handler is matched on the server; the source id is then matched locally, and
			// each matching subscription is deleted one at a time.
			IEnumerable<T> subscriptions = GetSubscriptions<T>(new ApsResourceFilter(new []
			{
				ApsResourceFilter.ByValue("handler", handler, ApsResourceFilterConditionRelationalOperation.eq),
			}));
			foreach ( T subscription in subscriptions.Where(subscription => subscription.Source.Id == id) )
			{
				Remove(GetSubscriptionHref(Href), subscription.Id);
			}
		}

		public void UnsubscribeByType<T>(string handler, string type) where T : Event
		{
			IEnumerable<T> subscriptions = GetSubscriptions<T>(new ApsResourceFilter(new[]
			{
				ApsResourceFilter.ByValue("handler", handler, ApsResourceFilterConditionRelationalOperation.eq),
			}));
			// Same flow as UnsubscribeById, but matches on the source type instead of the source
			// id.
			foreach (T subscription in subscriptions.Where(subscription => subscription.Source.Type == type))
			{
				Remove(GetSubscriptionHref(Href), subscription.Id);
			}
		}

		public IEnumerable<T> GetSubscriptions<T>(ApsResourceFilter filter = null) where T : Event
		{
			return List<T>(GetSubscriptionHref(Href), filter);
		}

		public void RaiseEvent<T>(T @event) where T : Event
		{
			Set(GetEventHref(Href), @event, true);
		}
	}
}
