/*
 * Builds a resource carrying only another resource's identifier, nothing else.
 */
namespace Elratix.APSCommon.WebApi.Models
{
    internal class APSRelationResource : APSResource
    {
        public APSRelationResource(IAPSResource resource)
        {
            APS = new APSResourceInfo { Id = resource.APS.Id };
        }
    }
}
