/*
 * Base for containers that address one resource by href. Besides holding the href, it sends status
 * updates as PUT requests, builds relation containers under the resource, and runs named
 * operations on it through the shared request helpers. The synchronous methods wait on the
 * asynchronous ones or on the base helpers, and the subscription and event hrefs are built by
 * appending fixed suffixes.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Elratix.APSCommon.WebApi.Models;
using Newtonsoft.Json;

namespace Elratix.APSCommon.WebApi.ApsApi
{
	public abstract class ApsResourceBaseContainer : ApsContainerBase
	{
		private readonly string _href;

		private const string APS_SUBSCRIPTIONS_HREF = "/aps/subscriptions";
		private const string APS_EVENTS_HREF = "/aps/events";

		protected ApsResourceBaseContainer(ApsApiContext context, string href) : base(context)
		{
			_href = href;
		}

		/// <summary>
		/// Without an href, the container addresses the general resources collection.
		/// </summary>
		protected ApsResourceBaseContainer(ApsApiContext context) : this(context, "/aps/2/resources/")
		{
		}

		public string Href
		{
			get
			{
				return _href;
			}
		}

		public void UpdateStatus(string status)
		{
			UpdateStatusAsync(status).Wait();
		}

		public async Task UpdateStatusAsync(string status)
		{
			// The status is placed inside the JSON as given, e.g. "ready" gives
			// {"aps":{"status":"ready"}}.
			HttpWebRequest request = Context.CreateRequest(Href, "PUT", "{\"aps\":{\"status\":\"" + status + "\"}}");
			await WaitResponseAsync(request).ConfigureAwait(false);
		}

		public ApsResourceRelationContainer GetRelation(string relation)
		{
			// AppendTrailingSlash ensures exactly one separator: "/aps/2/resources/abc" plus
			// "users" gives "/aps/2/resources/abc/users".
			return new ApsResourceRelationContainer(Context, VirtualPathUtility.AppendTrailingSlash(Href) + relation);
		}

		public ApsTypedResourceRelationContainer<T> GetRelation<T>(string relation) where T: IAPSResource
		{
			return new ApsTypedResourceRelationContainer<T>(Context, VirtualPathUtility.AppendTrailingSlash(Href) + relation);
		}

		private HttpWebRequest CreateExecuteOperationRequest<In>(string name, In arg, bool post)
		{
			// The operation is addressed as a child path of the resource; the post flag is passed
			// on to CreateSetRequest to choose how the request is sent.
			return CreateSetRequest(VirtualPathUtility.AppendTrailingSlash(Href) + name, arg, post);
		}

		public void ExecuteOperation<In>(string name, In arg, bool post = true)
		{
			WaitResponse(CreateExecuteOperationRequest(name, arg, post));
		}

		public Out ExecuteOperation<In, Out>(string name, In arg, bool post = true)
		{
			return GetResponse<Out>(CreateExecuteOperationRequest(name, arg, post));
		}
		
		protected string GetSubscriptionHref(string href)
		{
			// Appends with no separator, so "/aps/2/resources/abc" becomes
			// "/aps/2/resources/abc/aps/subscriptions".
			return href + APS_SUBSCRIPTIONS_HREF;
		}

		protected string GetEventHref(string href)
		{
			return href + APS_EVENTS_HREF;
		}
	}
}
