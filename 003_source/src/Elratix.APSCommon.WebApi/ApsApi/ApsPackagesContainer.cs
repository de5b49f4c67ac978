/*
 * Typed container for APS packages at a fixed href, with no APS type filter because the type is
 * null.
 */
using Elratix.APSCommon.WebApi.Models;

namespace Elratix.APSCommon.WebApi.ApsApi
{
	public class ApsPackagesContainer : ApsTypedResourcesContainer<APSPackage>
	{
		private const string APS_PACKAGES_HREF = "/aps/2/packages/";

		public ApsPackagesContainer(ApsApiContext context) : base(context, null, APS_PACKAGES_HREF)
		{
		}
	}
}
